/*
 * License details returned for a license check. It covers client name and email, and the issue,
 * expiry and grace-period dates kept as strings. It also carries the instance type, feature flags,
 * add-on identifiers, the license name and a purchase link. Public fields and auto-properties are
 * mixed, and both serialize because each carries DataMember.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    [DataContract]
    public class GetLicenseResponseModel
    {
        [DataMember(Name = "clientName")]
        public string ClientName;

        [DataMember(Name = "clientEmail")]
        public string ClientEmail;

        /// <summary>
        /// The dates stay as strings, so deserialization checks no date format.
        /// </summary>
        [DataMember(Name = "issuedOn")] 
        public string IssuedOn
        {
            get; set;
        }

        [DataMember(Name = "expiresOn")]
        public string ExpiresOn
        {
            get; set;
        }

        [DataMember(Name = "gracePeriodExpiresOn")]
        public string GracePeriodExpiresOn
        {
            get; set;
        }

        [DataMember(Name = "instanceType")]
        public string InstanceType
        {
            get; set;
        }

        /// <summary>
        /// This is nullable, so a response without this key leaves it null rather than false.
        /// </summary>
        [DataMember(Name = "isEnabledVirtualRequest")]
        public bool? IsEnabledVirtualRequest
        {
            get; set;
        }
        /// <summary>
        /// With EmitDefaultValue off, a null Features list is left out of serialized output instead
        /// of being written as null.
        /// </summary>
        [DataMember(Name = "features", EmitDefaultValue = false)]
        public List<FeatureModel> Features
        {
            get; set;
        }

        [DataMember(Name = "addons")]
        public List<string> Addons
        {
            get; set;
        }

        [DataMember(Name = "licenseName")]
        public string LicenseName
        {
            get; set;
        }
        [DataMember(Name = "linkForPurchase")]
        public string LinkForPurchase
        {
            get; set;
        }
    }
}

/*
 * Wraps the outcome of a license operation: a response code, the license details and a purchase
 * link.
 */
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents license process response model.
    /// </summary>
    [DataContract]
    public class LicenseProcessResponse
    {
        /// <summary>
        /// This is nullable, so a missing responseCode stays null instead of taking the enum's zero
        /// value.
        /// </summary>
        [DataMember(Name = "responseCode")]
        public LicenseResponseCode? ResponseCode
        {
            get; set;
        }

        [DataMember(Name = "licenseResponse")]
        public GetLicenseResponseModel LicenseResponse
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

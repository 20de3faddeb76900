using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents license request model.
    /// </summary>
    [DataContract]
    public class LicenseRequestModel
    {
        /// <summary>
        /// Public CRM URL.
        /// </summary>
        [DataMember]
        public string InstanceType { get; set; }

        /// <summary>
        /// Name of WordPress Site API Connection.
        /// </summary>
        [DataMember]
        public string WebApplication { get; set; }

        /// <summary>
        /// CRM Organization ID.
        /// </summary>
        [DataMember]
        public string EnvironmentId { get; set; }

        /// <summary>
        /// CRM Organization name
        /// </summary>
        [DataMember]
        public string EnvironmentFriendlyName { get; set; }

        /// <summary>
        /// CRM version
        /// </summary>
        [DataMember]
        public string OrgVersion { get; set; }

        /// <summary>
        /// Office 365 Tenant ID.
        /// </summary>
        [DataMember]
        public string TenantId { get; set; }

        /// <summary>
        /// CRM Organization unique name.
        /// </summary>
        [DataMember]
        public string UniqueName { get; set; }

        /// <summary>
        /// State of organization ("enabled", "disable").
        /// </summary>
        [DataMember]
        public string State { get; set; }

        /// <summary>
        /// Secondary URL for CRM Organization.
        /// </summary>
        [DataMember]
        public string UrlName { get; set; }

        /// <summary>
        /// Organization geo location.
        /// </summary>
        [DataMember]
        public string Geo { get; set; }

        /// <summary>
        /// Number of active users.
        /// </summary>
        [DataMember]
        public int? ActiveUsers { get; set; }

        /// <summary>
        /// Number of active sites.
        /// </summary>
        [DataMember]
        public int? ActiveWpSites { get; set; }

        /// <summary>
        /// List of solutions, imported to CRM organization.
        /// </summary>
        [DataMember]
        public List<LicenseSolutionModel> Solutions { get; set; }
    }
}

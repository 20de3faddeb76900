using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents remove license request model.
    /// </summary>
    [DataContract]
    public class RemoveLicenseRequestModel
    {
        /// <summary>
        /// Public CRM URL.
        /// </summary>
        [DataMember]
        public string InstanceType { get; set; }

        /// <summary>
        /// CRM Organization ID.
        /// </summary>
        [DataMember]
        public string EnvironmentId { get; set; }

        /// <summary>
        /// Office 365 Tenant ID.
        /// </summary>
        [DataMember]
        public string TenantId { get; set; }

        /// <summary>
        /// License key.
        /// </summary>
        [DataMember]
        public string LicenseKey { get; set; }
    }
}

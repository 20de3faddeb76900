using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents apply license request model.
    /// </summary>
    [DataContract]
    public class ApplyLicenseRequestModel
    {
        /// <summary>
        /// License request data.
        /// </summary>
        [DataMember]
        public LicenseRequestModel LicenseRequest { get; set; }

        /// <summary>
        /// License key.
        /// </summary>
        [DataMember]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Company name
        /// </summary>
        [DataMember]
        public string Company { get; set; }

        /// <summary>
        /// First Name.
        /// </summary>
        [DataMember]
        public string FirstName { get; set; }

        /// <summary>
        /// Last Name.
        /// </summary>
        [DataMember]
        public string LastName { get; set; }
        
        /// <summary>
        /// User's email address.
        /// </summary>
        [DataMember]
        public string Email { get; set; }
    }
}

using System;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Connection settings for one site, including login and password, as serialized members.
    /// </summary>
    [DataContract]
    public class UserVirtualEntitySecureConfig
    {
        /// <summary>
        /// Base address of the site.
        /// </summary>
        [DataMember]
        public string SiteUrl{ get; set; }

        /// <summary>
        /// Account the site is reached with, used together with Password.
        /// </summary>
        [DataMember]
        public string Login {get;set;}

        /// <summary>
        /// Password for Login, kept and serialized as plain text.
        /// </summary>
        [DataMember]
        public string Password {get;set;}

        // Other Options
        [DataMember]
        public Guid SiteId { get; set; }

        /// <summary>
        /// Identifiers and name used to pick out this site's record.
        /// </summary>
        [DataMember]
        public string SiteRecordPartId { get; set; }

        /// <summary>
        /// Display name of the site record.
        /// </summary>
        [DataMember]
        public string SiteName { get; set; }

        /// <summary>
        /// This flag activate reconnect routine. The retrieve operation becomes post request. This was fixed an issue with load Associated User from link from Site. Contact link two WP User via Get Method and reconnect request need to come via POST request.
        /// </summary>
        [DataMember]
        public bool UsePostInRetrieveRequest { get; set; }

        /// <summary>
        /// Marks the site chosen when no site is given.
        /// </summary>
        [DataMember]
        public bool IsDefaultSite { get; set; }
    }
}

/*
 * Reads WordPress user lists for configured instances. GetClients loads quavilix_wordpressinstance
 * records and builds one WordpressClient per record, each holding its base URL and credentials.
 * GetUsers calls the site's /wp-json/wp/v2/users endpoint with Basic authentication and
 * deserializes the JSON into WordpressUser objects. It then converts each one into a
 * quavilix_wordpressuser entity linked back to its instance. The DataContract classes mirror the
 * JSON members the code reads, with meta and _links as nested objects, and the client class is
 * marked Obsolete, so its callers are flagged as using a deprecated type.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace QuaviLix.WordPressPlugins
{
    [Obsolete("Deprecated Class")]
    public class WordpressClient
    {
        private readonly EntityReference InstanceId;
        private readonly string BaseUrl;
        private readonly string User;
        private readonly string Pwd;

        /// <summary>
        /// Private and throwing, so a client can only be built from an instance record.
        /// </summary>
        private WordpressClient()
        {
            throw new Exception("Don't use default CTOR");
        }
        /// <summary>
        /// Keeps the record's name on the EntityReference so ToEntity can expose it as the
        /// formatted lookup value. A blank base URL, user or password throws here, at construction,
        /// rather than at the first request.
        /// </summary>
        public WordpressClient(Entity record)
        {
            InstanceId = record.ToEntityReference();
            InstanceId.Name = record.GetAttributeValue<string>("quavilix_name");
            BaseUrl = record.GetAttributeValue<string>("quavilix_baseurl");
            User = record.GetAttributeValue<string>("quavilix_user");
            Pwd = record.GetAttributeValue<string>("quavilix_password");
            if (string.IsNullOrEmpty(BaseUrl) || string.IsNullOrEmpty(User) || string.IsNullOrEmpty(Pwd))
                throw new ArgumentNullException("One/few configurations is blank");
        }
        public Entity[] GetUsers()
        {
            // BaseUrl is concatenated directly, so a base ending in a slash yields "//wp-json" in
            // the path.
            var request = WebRequest.Create(BaseUrl + "/wp-json/wp/v2/users");

            // UTF-8, as in WebUtilities, so non-ASCII credentials encode the same on every machine.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Pwd));

            var res = String.Empty;
            // GetResponse throws a WebException for error statuses, so a failing site ends the
            // call before any parsing.
            using (var sr = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                res = sr.ReadToEnd();
            }

            // A single user whose meta lacks icds_guid throws inside ToEntity and aborts the whole
            // conversion, so no partial array is returned.
            var wpUsers = Helper.FromJson<WordpressUser[]>(res);
            return wpUsers.Select(u => u.ToEntity(InstanceId)).ToArray();
        }

        /// <summary>
        /// A null clientId loads every instance; otherwise the query is limited to that id, giving
        /// at most one client. An instance record with blank settings throws in the constructor and
        /// stops the whole list.
        /// </summary>
        public static WordpressClient[] GetClients(IOrganizationService service,  Guid? clientId)
        {
            var query = new QueryExpression("quavilix_wordpressinstance")
            {
                ColumnSet = new ColumnSet("quavilix_baseurl", "quavilix_user", "quavilix_password", "quavilix_name")
            };
            if (clientId != null)
                query.Criteria.AddCondition("quavilix_wordpressinstanceid", ConditionOperator.Equal, clientId.Value);
            var records = service.RetrieveMultiple(query);

            return records.Entities.Select(r => new WordpressClient(r)).ToArray();
        }
    }

    [DataContract]
    public class WordpressUser
    {
        [DataMember(Name = "id")]
        public Int32 Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "link")]
        public string Link { get; set; }

        [DataMember(Name = "slug")]
        public string Slug { get; set; }

        [DataMember(Name = "meta")]
        public WordpressMeta Meta { get; set; }

        [DataMember(Name = "_links")]
        public WordpressLinks Links { get; set; }

        /// <summary>
        /// The record id and quavilix_wordpressuserid both come from meta.icds_guid, so each
        /// WordPress user maps to a fixed record id, while the numeric WordPress id goes to
        /// quavilix_id. A user without a meta object fails on the Meta access with a
        /// NullReferenceException.
        /// </summary>
        public Entity ToEntity(EntityReference wordpressInstanceId)
        {

            if (Meta.IcdsGuid == null)
                throw new Exception("Guid is blank, can't convert to entity");
            var crmUser = new Entity("quavilix_wordpressuser", Meta.IcdsGuid.Value)
            {
                ["quavilix_wordpressuserid"] = Meta.IcdsGuid.Value,
                ["quavilix_id"] = Id,
                ["quavilix_username"] = Name,
                ["quavilix_description"] = Description,
                ["quavilix_url"] = Url,
                ["quavilix_wordpressinstanceid"] = wordpressInstanceId,
                ["quavilix_link"] = Link
            };
            // The instance name set in the WordpressClient constructor becomes the lookup's
            // display text.
            crmUser.FormattedValues.Add(new KeyValuePair<string, string>("quavilix_wordpressinstanceid", wordpressInstanceId.Name));
            return crmUser;
        }
    }
    [DataContract]
    public class WordpressMeta
    {
        [DataMember(Name = "icds_binding")]
        public int IcdsBinding { get; set; }

        /// <summary>
        /// Nullable, so a missing icds_guid deserializes as null and reaches the check in ToEntity.
        /// </summary>
        [DataMember(Name = "icds_guid")]
        public Guid? IcdsGuid { get; set; }

        [DataMember(Name = "icds_roles")]
        public Guid[] IcdsRoles { get; set; }
    }
    /// <summary>
    /// Each link relation is an array of objects that carry only href.
    /// </summary>
    [DataContract]
    public class WordpressLinks
    {
        [DataMember(Name = "self")]
        public WordpressLink[] Self { get; set; }

        [DataMember(Name = "collection")]
        public WordpressLink[] Collection { get; set; }
    }

    [DataContract]
    public class WordpressLink
    {
        [DataMember(Name = "href")]
        public string Href { get; set; }
    }
}

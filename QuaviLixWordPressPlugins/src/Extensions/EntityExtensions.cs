/*
 * Converts WordPress user data to and from quavilix_wordpressuser records and a Web API model, and
 * pages through query results. The two UserModel methods write the same user either as an Entity
 * or as a WordPressUserApiModel. ToWordPressUserModel reads an Entity back into a UserModel. All
 * three route time zones and locales through Helper conversions that are given the organization
 * service. RetrieveMultipleAll calls RetrieveMultiple repeatedly until the server reports no more
 * records.
 */
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviLix.WordPressPlugins.Extensions
{
    public static class EntityExtensions
    {
        /// <summary>
        /// Builds the record in memory only; nothing is created or updated here. recordId becomes
        /// the record's own id attribute and siteId a site lookup.
        /// </summary>
        public static Entity ToVirtualEntityUser(this UserModel data, Guid recordId, Guid siteId, IOrganizationService service)
        {
            Entity entity = new Entity("quavilix_wordpressuser");
            entity["quavilix_userid"] = data.Id.ToString();
            entity["quavilix_name"] = data.Name;
            entity["quavilix_username"] = data.UserName;
            entity["quavilix_email"] = data.Email;
            entity["quavilix_firstname"] = data.FirstName;
            entity["quavilix_lastname"] = data.LastName;
            entity["quavilix_password"] = data.Password;
            entity["quavilix_wordpressuserid"] = recordId;
            entity["quavilix_roles"] = Helper.ToJson(data.Roles);
            entity["quavilix_binding"] = data.UserMetadata?.Binding != null
                ? new OptionSetValue(data.UserMetadata.Binding.Value) : null;

            // Binding is allowed only when a contact reference exists. A missing metadata object
            // or reference sets this flag true and the contact lookup to null.
            entity["quavilix_donotallowbinding"] = data.UserMetadata?.BindingRef == null;
            entity["quavilix_contact"] = data.UserMetadata?.BindingRef;
            entity["quavilix_site"] = new EntityReference("quavilix_wordpresssite", siteId);
            entity["quavilix_timezone"] = Helper.IAnaTimeZoneToCrm(data.UserMetadata?.TimeZone, service);
            entity["quavilix_metadata"] = data.UserMetadata?.Metadata;
            // Only an IsDisabled of exactly 1 locks login; null, 0 or any other number gives
            // false.
            entity["quavilix_loginlocked"] = data.UserMetadata?.IsDisabled == 1;

            // A missing or unparsable last-login string leaves the attribute unset rather than
            // writing a default date.
            if (DateTime.TryParse(data.UserMetadata?.LastLoginDate, out DateTime lastLogin))
            {
                entity["quavilix_lastlogindate"] = lastLogin;
            }

            // Without a locale the attribute is left out and no locale conversion runs.
            if (data.UserMetadata?.Locale != null)
            {
                entity["quavilix_locale"] = Helper.WordPressLocaleToCrm(data.UserMetadata?.Locale, "quavilix_locale",
                    "quavilix_wordpressuser", service);
            }

            return entity;
        }

        /// <summary>
        /// Same mapping as ToVirtualEntityUser, but lookups become relative Web API paths: a
        /// contact id g gives "/contacts(g)". The locale is the plain option value, or null when
        /// conversion yields none.
        /// </summary>
        public static WordPressUserApiModel ToWebApiModel(this UserModel data, Guid recordId, Guid siteId, IOrganizationService service)
        {
            var user = new WordPressUserApiModel();
            user.UserId = data.Id.ToString();
            user.UserName = data.UserName;
            user.Name = data.Name;
            user.Email = data.Email;
            user.FirstName = data.FirstName;
            user.LastName = data.LastName;
            user.Id = recordId;
            user.Roles = Helper.ToJson(data.Roles);
            user.Binding = data.UserMetadata?.Binding;
            user.Contact = data.UserMetadata?.BindingRef == null
                ? null
                : $"/contacts({data.UserMetadata.BindingRef.Id})";

            user.Locale = Helper.WordPressLocaleToCrm(data.UserMetadata?.Locale, "quavilix_locale", "quavilix_wordpressuser",
                service)?.Value;
            user.Site = $"/quavilix_wordpresssites({siteId})";
            user.TimeZone = Helper.IAnaTimeZoneToCrm(data.UserMetadata?.TimeZone, service);
            user.LastLoginDate = data.UserMetadata?.LastLoginDate;

            return user;
        }

        /// <summary>
        /// An empty or missing roles string gives null roles rather than an empty list. A stored
        /// lock flag becomes 1 or 0, and an absent one becomes null.
        /// </summary>
        public static UserModel ToWordPressUserModel(this Entity entity, IOrganizationService service)
        {
            var roles = entity.GetAttributeValue<string>("quavilix_roles");
            var binding = entity.GetAttributeValue<OptionSetValue>("quavilix_binding");
            var contact = entity.GetAttributeValue<EntityReference>("quavilix_contact");
            var locale = entity.GetAttributeValue<OptionSetValue>("quavilix_locale");
            var isLoginLocked = entity.Contains("quavilix_loginlocked") ? entity.GetAttributeValue<bool>("quavilix_loginlocked") : null as bool?;

            // Costs one extra Retrieve per call when a contact is linked, to fill the reference's
            // Name from the contact's fullname.
            if (contact != null)
            {
                var contactRecord = service.Retrieve(contact.LogicalName, contact.Id, new ColumnSet("fullname"));
                contact.Name = contactRecord.GetAttributeValue<string>("fullname");
            }

            var user = new UserModel
            {
                UserName = entity.GetAttributeValue<string>("quavilix_username"),
                Email = entity.GetAttributeValue<string>("quavilix_email"),
                FirstName = entity.GetAttributeValue<string>("quavilix_firstname"),
                LastName = entity.GetAttributeValue<string>("quavilix_lastname"),
                Password = entity.GetAttributeValue<string>("quavilix_password"),
                Roles = string.IsNullOrEmpty(roles) ? null : Helper.FromJson<List<string>>(roles),
                UserMetadata = new UserMetadata
                {
                    Binding = binding?.Value,
                    TimeZone = Helper.WindowsTimeZoneToIAna(entity.GetAttributeValue<int?>("quavilix_timezone"), service),
                    Locale = Helper.CrmLocaleToWordPress(locale, "quavilix_locale", "quavilix_wordpressuser", service),
                    BindingRef = contact,
                    IsDisabled = isLoginLocked.HasValue ? (int?)Convert.ToInt32(isLoginLocked) : null
                }
            };

            return user;
        }

        /// <summary>
        /// Overwrites any PageInfo on the caller's query and leaves it at the last page afterward.
        /// With 12000 matching rows, the loop fetches pages 1, 2 and 3 of 5000, 5000 and 2000 rows
        /// and returns them in one collection.
        /// </summary>
        public static EntityCollection RetrieveMultipleAll(this IOrganizationService service, QueryExpression query)
        {
            query.PageInfo = new PagingInfo
            {
                Count = 5000,
                PageNumber = 1
            };

            var entities = new List<Entity>();
            while (true)
            {
                var data = service.RetrieveMultiple(query);
                entities.AddRange(data.Entities);
                if (!data.MoreRecords)
                    break;

                query.PageInfo.PageNumber++;
                // The paging cookie from the previous page goes with the next page number so the
                // server continues where it stopped.
                query.PageInfo.PagingCookie = data.PagingCookie;
            }

            return new EntityCollection(entities);
        }
    }
}

/*
 * Converts WordPress user data between the UserModel shape and quavilix_wordpressuser records, and
 * pages through query results. ToVirtualEntityUser and ToWebApiModel build a record or a Web API
 * model from site data, with time zone and locale mapped through Helper. ToWordPressUserModel goes
 * the other way, building a UserModel from a record. RetrieveMultipleAll is a general paging
 * helper over IOrganizationService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace QuaviLix.WordPressPlugins.Extensions
{
	public static class EntityExtensions
	{
		/// <summary>
		/// recordId becomes the record's id column and siteId its site lookup, while data.Roles is
		/// stored as JSON text.
		/// </summary>
		public static Entity ToVirtualEntityUser(this UserModel data, Guid recordId, Guid siteId, IOrganizationService service)
        {
            // A null UserMetadata leaves the metadata columns null, donotallowbinding true and
            // loginlocked false, since a null IsDisabled is not equal to 1.
            Entity entity = new("quavilix_wordpressuser")
            {
                ["quavilix_userid"] = data.Id.ToString(),
                ["quavilix_name"] = data.Name,
                ["quavilix_username"] = data.UserName,
                ["quavilix_email"] = data.Email,
                ["quavilix_firstname"] = data.FirstName,
                ["quavilix_lastname"] = data.LastName,
                ["quavilix_password"] = data.Password,
                ["quavilix_wordpressuserid"] = recordId,
                ["quavilix_roles"] = data.Roles.ToJson(),
                ["quavilix_binding"] = data.UserMetadata?.Binding.HasValue == true ? new OptionSetValue(data.UserMetadata.Binding.Value) : null,
                ["quavilix_donotallowbinding"] = data.UserMetadata?.BindingRef == null,
                ["quavilix_contact"] = data.UserMetadata?.BindingRef,
                ["quavilix_site"] = new EntityReference("quavilix_wordpresssite", siteId),
                ["quavilix_timezone"] = Helper.IAnaTimeZoneToCrm(data.UserMetadata?.TimeZone, service),
                ["quavilix_metadata"] = data.UserMetadata?.Metadata,
                ["quavilix_loginlocked"] = data.UserMetadata?.IsDisabled == 1
            };
            // A missing or unparseable date leaves the column unset rather than null, and parsing
            // uses the current culture.
            if (DateTime.TryParse(data.UserMetadata?.LastLoginDate, out DateTime lastLoginDate))
            {
                entity["quavilix_lastlogindate"] = lastLoginDate;
            }
            // Locale is added only when present, so a user without one gets no locale column at
            // all.
            if (data.UserMetadata?.Locale != null)
            {
                entity["quavilix_locale"] = Helper.WordPressLocaleToCrm(data.UserMetadata?.Locale, "quavilix_locale", "quavilix_wordpressuser", service);
            }
            return entity;
        }

        public static WordPressUserApiModel ToWebApiModel(this UserModel data, Guid recordId, Guid siteId, IOrganizationService service)
        {
            // Lookups are written as OData-style paths such as /contacts(id) and
            // /quavilix_wordpresssites(id). Locale is reduced to its numeric value, or null when
            // Helper returns no match.
            return new WordPressUserApiModel
            {
                UserId = data.Id.ToString(),
                UserName = data.UserName,
                Name = data.Name,
                Email = data.Email,
                FirstName = data.FirstName,
                LastName = data.LastName,
                Id = recordId,
                Roles = data.Roles.ToJson(),
                Binding = data.UserMetadata?.Binding,
                Contact = data.UserMetadata?.BindingRef == null ? null : $"/contacts({data.UserMetadata.BindingRef.Id})",
                Locale = Helper.WordPressLocaleToCrm(data.UserMetadata?.Locale, "quavilix_locale", "quavilix_wordpressuser", service)?.Value,
                Site = $"/quavilix_wordpresssites({siteId})",
                TimeZone = Helper.IAnaTimeZoneToCrm(data.UserMetadata?.TimeZone, service),
                LastLoginDate = data.UserMetadata?.LastLoginDate,
            };
        }

        public static UserModel ToWordPressUserModel(this Entity entity, IOrganizationService service)
        {
            string roles = entity.GetAttributeValue<string>("quavilix_roles");
            OptionSetValue binding = entity.GetAttributeValue<OptionSetValue>("quavilix_binding");
            EntityReference contactReference = entity.GetAttributeValue<EntityReference>("quavilix_contact");
            OptionSetValue localeOption = entity.GetAttributeValue<OptionSetValue>("quavilix_locale");
            // The nullable flag separates a missing column, which gives a null IsDisabled, from an
            // explicit false (0) or true (1).
            bool? loginLocked = entity.Contains("quavilix_loginlocked") ? entity.GetAttributeValue<bool>("quavilix_loginlocked") : new bool?();
            // The contact's full name is read with one extra Retrieve, so the reference carries a
            // display name.
            if (contactReference != null)
            {
                Entity contact = service.Retrieve(contactReference.LogicalName, contactReference.Id, new ColumnSet("fullname"));
                contactReference.Name = contact.GetAttributeValue<string>("fullname");
            }
            // An empty or null roles column gives null Roles rather than an empty list; time zone
            // and locale go through the reverse mappings.
            return new UserModel
            {
                UserName = entity.GetAttributeValue<string>("quavilix_username"),
                Email = entity.GetAttributeValue<string>("quavilix_email"),
                FirstName = entity.GetAttributeValue<string>("quavilix_firstname"),
                LastName = entity.GetAttributeValue<string>("quavilix_lastname"),
                Password = entity.GetAttributeValue<string>("quavilix_password"),
                Roles = string.IsNullOrEmpty(roles) ? null : roles.FromJson<List<string>>(),
                UserMetadata = new UserMetadata
                {
                    Binding = binding?.Value,
                    TimeZone = entity.GetAttributeValue<int?>("quavilix_timezone").WindowsTimeZoneToIAna(service),
                    Locale = localeOption.CrmLocaleToWordPress("quavilix_locale", "quavilix_wordpressuser", service),
                    BindingRef = contactReference,
                    IsDisabled = loginLocked.HasValue ? Convert.ToInt32(loginLocked) : new int?()
                }
            };
        }

        /// <summary>
        /// Pages of 5000 records are requested until MoreRecords is false, with the paging cookie
        /// passed forward. The caller's query is changed: its PageInfo is replaced and is left
        /// pointing at the last page.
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
				var queryResult = service.RetrieveMultiple(query);
				entities.AddRange(queryResult.Entities);

				if (!queryResult.MoreRecords) break;

				query.PageInfo.PageNumber++;
				query.PageInfo.PagingCookie = queryResult.PagingCookie;
			}

			return new EntityCollection(entities);
		}
	}
}

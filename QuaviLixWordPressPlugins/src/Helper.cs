/*
 * Wraps Dataverse organization-service calls used by the plugins: JSON conversion, entity metadata
 * lookups, record retrieval that tolerates missing records, environment variables, WordPress site
 * settings, time-zone and option-set translation, and builders for JSON-bodied
 * InvalidPluginExecutionException messages. The site lookups read the quavilix_wordpresssite table
 * and copy its columns into UserVirtualEntitySecureConfig. GetSiteConfigById falls back to
 * GetDefaultSiteConfig, which relies on the sort order set in FindDefaultOrFirstSomeWordPressSite.
 * Time-zone definitions, option-set metadata and positive connected-site checks are kept in
 * CachingWrapper, the only state shared between calls, and each cached value is read back by
 * casting to the type stored under its key.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using QuaviLix.WordPressPlugins.CachingProvider;
using QuaviLix.WordPressPlugins.Extensions;
using QuaviLix.WordPressPlugins.Model;
using TimeZoneConverter;

namespace QuaviLix.WordPressPlugins {

	/// <summary>
	/// Provides utility methods for CRM manipulations.
	/// </summary>
	internal static class Helper {

		/// <summary>
		/// Compared with OrganizationServiceFault.ErrorCode in both SafeRetrieve overloads, where a
		/// fault with this code becomes a null result instead of an exception.
		/// </summary>
		internal const int RecordNotFoundErrorCode = -2147088239;
		internal const int CouldNotFindEntity = -2146233087;

		/// <summary>
		/// Deserializes a JSON-encoded string to an object.
		/// </summary>
		/// <typeparam name="T">Target entity type.</typeparam>
		/// <param name="json">JSON-encoded string with the serialized entity.</param>
		/// <returns>Deserialized entity.</returns>
		internal static T FromJson<T>(this string json) {
			var serializer = new DataContractJsonSerializer(typeof(T));
			// A null json is read as an empty string, so Encoding.GetBytes never receives null;
			// the stream holds the UTF-8 bytes and is disposed once ReadObject returns.
			using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(json ?? ""))) {
				// ReadObject returns object, so the result is cast back to T.
				return (T) serializer.ReadObject(mem);
			}
		}

		/// <summary>
		/// Serializes an entity to a JSON-encoded string.
		/// </summary>
		/// <typeparam name="T">Type of the object.</typeparam>
		/// <param name="data">Entity to serialize.</param>
		/// <returns>JSON-encoded string with serialized entity.</returns>
		internal static string ToJson<T>(this T data) {
			// Null data gives a null string rather than the JSON literal null.
			if (data == null) {
				return null;
			}
			// The serializer is built for the compile-time type T, and UseSimpleDictionaryFormat
			// writes dictionaries as plain JSON objects such as {"a":1} instead of arrays of
			// Key/Value pairs.
			var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
			using (var mem = new MemoryStream()) {
				serializer.WriteObject(mem, data);
				// The whole buffer is decoded as UTF-8, the same encoding FromJson uses when
				// reading it back.
				return Encoding.UTF8.GetString(mem.ToArray());
			}
		}

		/// <summary>
		/// Queries the ObjectTypeCode for an entity from metadata.
		/// </summary>
		/// <param name="crmService">Organization service</param>
		/// <param name="entityName">Entity logical name</param>
		/// <returns>Entity ObjectTypeCode on null if none is found</returns>
		internal static int? GetEntityTypeCode(IOrganizationService crmService, string entityName) {
			// The query matches a single logical name and asks only for ObjectTypeCode, so just
			// that one property comes back.
			var entityFilter = new MetadataFilterExpression(LogicalOperator.And);

			entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityName));

			var entityProperties = new MetadataPropertiesExpression {
				AllProperties = false
			};
			entityProperties.PropertyNames.Add("ObjectTypeCode");

			var query = new EntityQueryExpression() {Criteria = entityFilter, Properties = entityProperties};

			var request = new RetrieveMetadataChangesRequest() { Query = query };

			var response = crmService.Execute(request) as RetrieveMetadataChangesResponse;

			// Only an exact single match yields a code. Zero matches (an unknown name) or a
			// response that is not a RetrieveMetadataChangesResponse give null, and so does
			// metadata whose ObjectTypeCode is itself null.
			if (response != null && response.EntityMetadata.Count == 1) {
				return response.EntityMetadata[0].ObjectTypeCode;
			}

			return null;
		}

		/// <summary>
		/// Queries the ObjectTypeCode for an entity's ObjectTypeCode from metadata.
		/// </summary>
		/// <param name="crmService">Organization service</param>
		/// <param name="entityTypeCode">Entity's ObjectTypeCode</param>
		/// <returns>List of entity metadata with only the ObjectTypeCode, DisplayName and LogicalName</returns>
		internal static EntityMetadataCollection GetEntityTypeCodes(IOrganizationService crmService, int? entityTypeCode) {
			var entityFilter = new MetadataFilterExpression(LogicalOperator.And);

			// With a null code no condition is added, so the query returns metadata for every
			// entity; with a code it returns at most that one entity.
			if (entityTypeCode != null) {
				entityFilter.Conditions.Add(new MetadataConditionExpression("ObjectTypeCode", MetadataConditionOperator.Equals, entityTypeCode));
			}

			var entityProperties = new MetadataPropertiesExpression {
				AllProperties = false
			};
			entityProperties.PropertyNames.Add("ObjectTypeCode");
			entityProperties.PropertyNames.Add("DisplayName");
			entityProperties.PropertyNames.Add("LogicalName");

			var query = new EntityQueryExpression() {Criteria = entityFilter, Properties = entityProperties};

			var request = new RetrieveMetadataChangesRequest() {Query = query};

			var response = crmService.Execute(request) as RetrieveMetadataChangesResponse;

			// Null when the response is not a RetrieveMetadataChangesResponse.
			return response?.EntityMetadata;
		}

		/// <summary>
		/// Checks whether the record exists and retrieve it if yes.
		/// </summary>
		/// <param name="crmService">Instance of <see cref="IOrganizationService"/>.</param>
		/// <param name="entityName">Logical name of the entity type.</param>
		/// <param name="keyName">Name of the attribute that determines the primary key.</param>
		/// <param name="keyValue">Value of the primary key of the record to retrieve.</param>
		/// <param name="columns">Columns to retrieve.</param>
		/// <returns>Entity instance if the record exists, or <c>null</c> if not.</returns>
		internal static Entity SafeRetrieve(this IOrganizationService crmService, string entityName, string keyName, object keyValue, ColumnSet columns) {
			try {
				// An EntityReference built from a key name and value addresses the record by that
				// attribute, so keyName must be the primary key or an alternate key defined on the
				// entity.
				var request = new RetrieveRequest() {ColumnSet = columns, Target = new EntityReference(entityName, keyName, keyValue)};
				var response = crmService.Execute(request) as RetrieveResponse;
				return response?.Entity;
			}
			catch (System.ServiceModel.FaultException<OrganizationServiceFault> ofsEx) {
				// Only the not-found error code is swallowed. Any other organization fault is
				// rethrown with throw; so its original stack trace is kept, and exceptions of
				// other types are not caught at all.
				if (ofsEx.Detail.ErrorCode == RecordNotFoundErrorCode) {
					return null;
				}
				throw;
			}
		}

		/// <summary>
		/// Checks whether the record exists and retrieve it if yes.
		/// </summary>
		/// <param name="crmService">Instance of <see cref="IOrganizationService"/>.</param>
		/// <param name="entityName">Logical name of the entity type.</param>
		/// <param name="id">Primary key of the record to retrieve.</param>
		/// <param name="columns">Columns to retrieve.</param>
		/// <returns>Entity instance if the record exists, or <c>null</c> if not.</returns>
		internal static Entity SafeRetrieve(this IOrganizationService crmService, string entityName, Guid id, ColumnSet columns) {
			try {
				// Same not-found handling as the key-based overload, but the record is looked up
				// by its primary id through IOrganizationService.Retrieve.
				return crmService.Retrieve(entityName, id, columns);
			}
			catch (System.ServiceModel.FaultException<OrganizationServiceFault> ofsEx) {
				if (ofsEx.Detail.ErrorCode == RecordNotFoundErrorCode) {
					return null;
				}
				throw;
			}
		}

		/// <summary>
		/// Resolves the entity's metadata by its ObjectTypeCode and adds its information to the entity collection
		/// </summary>
		/// <param name="formsOrViews">Entity collection to get the ObjectTypeCode, update with the new information</param>
		/// <param name="crmService">Organization service</param>
		/// <param name="entityTypeCode">Entity's ObjectTypeCode</param>
		internal static void ResolveObjectTypeCodes(IOrganizationService crmService, EntityCollection formsOrViews, int? entityTypeCode) {
			// The type code narrows the metadata query: null loads all entities and a value loads
			// just one, so records of any other type end up with null labels.
			var entityTypeCodes = GetEntityTypeCodes(crmService, entityTypeCode);
			foreach (var formOrView in formsOrViews.Entities) {
				// Forms hold their entity name in objecttypecode and every other record in
				// returnedtypecode, and both are read as strings holding the logical name. The
				// table-name comparison ignores case, so "SystemForm" also counts as a form.
				var entityName = formOrView.GetAttributeValue<string>(string.Compare(formOrView.LogicalName, "systemform", true) == 0 ? "objecttypecode" : "returnedtypecode");
				// Logical names are unique across entity metadata, so SingleOrDefault yields the
				// one entry or null.
				var entityTypeCodeFound = entityTypeCodes.SingleOrDefault(o => o.LogicalName == entityName);
				// Both added attributes are set to null when no metadata matched, so an unresolved
				// record shows a null entityLogicalName.
				formOrView["entityLogicalName"] = entityTypeCodeFound?.LogicalName;
				formOrView["entityDisplayName"] = entityTypeCodeFound?.DisplayName.UserLocalizedLabel.Label;
			}
		}

		/// <summary>
		/// Throws a <seealso cref="ExceptionCode"/> with message if the record name does not exists.
		/// </summary>
		/// <param name="formsOrViews">Entity collection to get the ObjectTypeCode, update with the new information</param>
		/// <param name="crmService">Organization service</param>
		/// <param name="logicalName">Entity's full logical name</param>
		internal static void ResolveObjectTypeCodes(IOrganizationService crmService, EntityCollection formsOrViews, string logicalName) {
			// Resolving the name first lets an unknown entity fail with a RecordNotFoundException
			// plugin error instead of quietly producing null labels.
			var objTypeCode = GetEntityTypeCode(crmService, logicalName);
			if (objTypeCode == null) {
				// PluginException returns the exception rather than throwing it, so it is thrown
				// here; "Entity {logicalName}" is formatted into Messages.RecordNotFound.
				throw PluginException(OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound, $"Entity {logicalName}");
			}
			// With the resolved code, the metadata query fetches just this entity. For example,
			// "account" resolves to its code and only account metadata is loaded.
			ResolveObjectTypeCodes(crmService, formsOrViews, objTypeCode);
		}

		/// <summary>
		/// Builds, but does not throw, an InvalidPluginExecutionException whose message is a JSON
		/// object, so callers write throw PluginException(...). The message is first run through
		/// string.Format with the parameters, then code and status are written as their enum
		/// integer values, e.g. {"code":3,"status":1,"message":"..."} for enum values 3 and 1.
		/// </summary>
		internal static InvalidPluginExecutionException PluginException(OperationStatus status, ExceptionCode code, string message, params object[] parameters) {
			var messageResult = string.Format(message, parameters);
			var jsonMessage = $"{{\"code\":{(int) code},\"status\":{(int) status},\"message\":\"{messageResult}\"}}";
			// The status is passed to the exception as well as embedded in the JSON text.
			return new InvalidPluginExecutionException(status, jsonMessage);
		}

		/// <summary>
		/// Builds the same JSON shape as PluginException plus a purchaseLink field, and likewise
		/// returns the exception for the caller to throw.
		/// </summary>
		internal static InvalidPluginExecutionException PluginExceptionWitPurchaseLink(OperationStatus status, ExceptionCode code, string message, string purchaseLink = null) {
			var messageResult = string.Format(message);
			// A null purchaseLink is interpolated as an empty string, giving "purchaseLink":"" in
			// the message.
			var jsonMessage = $"{{\"code\":{(int) code},\"status\":{(int) status},\"message\":\"{messageResult}\",\"purchaseLink\":\"{purchaseLink}\"}}";
			return new InvalidPluginExecutionException(status, jsonMessage);
		}

		/// <summary>
		/// Reads an environment variable's current value: environmentvariablevalue rows are
		/// inner-joined to their definition, and only rows whose definition has the given schema
		/// name are kept.
		/// </summary>
		internal static string GetCurrentVariable(IOrganizationService crmService, string schemaName) {
			var queryDefVal = new QueryExpression("environmentvariablevalue") {
				ColumnSet = new ColumnSet("value"),
				LinkEntities = {
					new LinkEntity("environmentvariablevalue", "environmentvariabledefinition", "environmentvariabledefinitionid", "environmentvariabledefinitionid", JoinOperator.Inner) {
						LinkCriteria = new FilterExpression {
							Conditions = {
								new ConditionExpression("schemaname", ConditionOperator.Equal, schemaName)
							}
						}
					}
				}
			};

			// Null when the variable has no value record, because the query starts from value
			// rows. If several values exist, the first one returned is used.
			return crmService.RetrieveMultiple(queryDefVal).Entities.FirstOrDefault()?.GetAttributeValue<string>("value");
		}

		/// <summary>
		/// Reads the definition's own defaultvalue for the schema name, whatever value records
		/// exist; null when no definition matches or it has no default.
		/// </summary>
		internal static string GetDefaultVariable(IOrganizationService crmService, string schemaName) {
			var queryDefVal = new QueryExpression("environmentvariabledefinition") {
				ColumnSet = new ColumnSet("defaultvalue")
			};
			queryDefVal.Criteria.Conditions.Add(new ConditionExpression("schemaname", ConditionOperator.Equal, schemaName));

			return crmService.RetrieveMultiple(queryDefVal).Entities.FirstOrDefault()?.GetAttributeValue<string>("defaultvalue");
		}
		
        /// <summary>
        /// Loads site settings by the quavilix_siterecordid alternate key. A config already held in
        /// CachingWrapper under the id is returned first.
        /// </summary>
        internal static UserVirtualEntitySecureConfig GetSiteConfigById(string webSitePartId, IOrganizationService service) {
            UserVirtualEntitySecureConfig siteConfig;
            try {
                var cachedSiteConfig = CachingWrapper.Get(webSitePartId);
                if (cachedSiteConfig != null) {
                    return (UserVirtualEntitySecureConfig)cachedSiteConfig;
                }
                var wordpressConfigRequest = new RetrieveRequest {
                    ColumnSet = new ColumnSet("quavilix_name", "quavilix_siterecordid", "quavilix_siteurl", "quavilix_login",
                        "quavilix_isdefault", "quavilix_password", "quavilix_usepostinretrieverequest"),
                    Target = new EntityReference("quavilix_wordpresssite", "quavilix_siterecordid", webSitePartId)
                };
                // The direct cast expects a RetrieveResponse, and an absent record makes Execute
                // fault, which the catch below handles.
                var siteConfigEntity = ((RetrieveResponse)service.Execute(wordpressConfigRequest)).Entity;
                // Missing boolean attributes read as false through GetAttributeValue<bool>.
                siteConfig = new UserVirtualEntitySecureConfig {
                    Login = siteConfigEntity.GetAttributeValue<string>("quavilix_login"),
                    Password = siteConfigEntity.GetAttributeValue<string>("quavilix_password"),
                    SiteId = siteConfigEntity.Id,
                    SiteName = siteConfigEntity.GetAttributeValue<string>("quavilix_name"),
                    SiteUrl = siteConfigEntity.GetAttributeValue<string>("quavilix_siteurl"),
                    SiteRecordPartId = siteConfigEntity.GetAttributeValue<string>("quavilix_siterecordid"),
                    UsePostInRetrieveRequest = siteConfigEntity.GetAttributeValue<bool>("quavilix_usepostinretrieverequest"),
                    IsDefaultSite = siteConfigEntity.GetAttributeValue<bool>("quavilix_isdefault")
                };
            } catch (Exception) {
                // Any failure inside the try, including a missing record, falls back to the
                // default site. The result can therefore be a different site than the one asked
                // for, or null when no site exists at all.
                siteConfig = GetDefaultSiteConfig(service);
            }
            return siteConfig;
        }
        
        internal static int GetWpSitesCount(IOrganizationService service) {
            // Asks the platform for the total row count of quavilix_wordpresssite instead of
            // retrieving the rows.
            var aggregateQuery = new RetrieveTotalRecordCountRequest {
                EntityNames = new[] {"quavilix_wordpresssite"}
            };
            var response = (RetrieveTotalRecordCountResponse)service.Execute(aggregateQuery);
            var recordCount = response.EntityRecordCountCollection;
            // The count comes back as a long in a collection keyed by entity name; Convert.ToInt32
            // throws OverflowException above int.MaxValue.
            return Convert.ToInt32(recordCount["quavilix_wordpresssite"]);
        }
        
        internal static int GetUsersCount(IOrganizationService service) {
            // Counts system users whose accessmode is 0 or 1 and whose domainname is set.
            // ColumnSet(false) fetches no attribute columns, only the rows.
            var usersCountQuery = new QueryExpression("systemuser");
            usersCountQuery.ColumnSet = new ColumnSet(false);
            usersCountQuery.Criteria.Conditions.Add(new ConditionExpression("accessmode", 
                ConditionOperator.In, 0, 1));
            usersCountQuery.Criteria.Conditions.Add(new ConditionExpression("domainname", 
                ConditionOperator.NotNull));
            // The count is the number of entities RetrieveMultipleAll returns for the query.
            var recordsCount = service.RetrieveMultipleAll(usersCountQuery).Entities.Count;
            return recordsCount;
        }
        
        internal static UserVirtualEntitySecureConfig GetSiteConfigByUrl(string webSiteUrl, IOrganizationService service) {
            var query = new QueryExpression("quavilix_wordpresssite");
            query.ColumnSet = new ColumnSet("quavilix_name", "quavilix_siterecordid", "quavilix_siteurl", "quavilix_login",
                "quavilix_password", "quavilix_usepostinretrieverequest");
            // Only one row is needed, so TopCount stops at the first match even if two sites share
            // a URL.
            query.TopCount = 1;
            // The URL must match a site's URL whole, with or without its trailing slash.
            query.Criteria.Conditions.Add(new ConditionExpression("quavilix_siteurl", ConditionOperator.In, webSiteUrl.TrimEnd('/'), webSiteUrl.TrimEnd('/') + "/"));
            var sites = service.RetrieveMultiple(query).Entities;
            if (sites.Any()) {
                var siteConfigEntity = sites.FirstOrDefault();
                if (siteConfigEntity != null) {
                    // quavilix_isdefault is not in the column set here, so IsDefaultSite keeps its
                    // default of false in this result.
                    return new UserVirtualEntitySecureConfig {
                        Login = siteConfigEntity.GetAttributeValue<string>("quavilix_login"),
                        Password = siteConfigEntity.GetAttributeValue<string>("quavilix_password"),
                        SiteId = siteConfigEntity.Id,
                        SiteName = siteConfigEntity.GetAttributeValue<string>("quavilix_name"),
                        SiteUrl = siteConfigEntity.GetAttributeValue<string>("quavilix_siteurl"),
                        SiteRecordPartId = siteConfigEntity.GetAttributeValue<string>("quavilix_siterecordid"),
                        UsePostInRetrieveRequest = siteConfigEntity.GetAttributeValue<bool>("quavilix_usepostinretrieverequest"),
                    };
                }
            }
            // Reached when no site URL matches the given one. A null webSiteUrl throws earlier,
            // inside TrimEnd.
            throw new Exception("No connected sites found");
        }
        
        internal static UserVirtualEntitySecureConfig GetDefaultSiteConfig(IOrganizationService service) {
            // Picks the site to use when no specific one is requested.
            var sites = FindDefaultOrFirstSomeWordPressSite(service);
            // FindDefaultOrFirstSomeWordPressSite sorts flagged sites first, so a default site, if
            // any, is the first row; otherwise the newest site is used. For example, rows [B
            // default, A] give B, and rows [C newer, A] with no default give C.
            var defaultSite = sites.FirstOrDefault(x => x.GetAttributeValue<bool>("quavilix_isdefault"));
            var nonDefaultSite = sites.FirstOrDefault(x => x.GetAttributeValue<bool>("quavilix_isdefault") == false);
            var siteConfigEntity = defaultSite ?? nonDefaultSite;
            if (siteConfigEntity != null) {
                return new UserVirtualEntitySecureConfig {
                    Login = siteConfigEntity.GetAttributeValue<string>("quavilix_login"),
                    Password = siteConfigEntity.GetAttributeValue<string>("quavilix_password"),
                    SiteId = siteConfigEntity.Id,
                    SiteName = siteConfigEntity.GetAttributeValue<string>("quavilix_name"),
                    SiteUrl = siteConfigEntity.GetAttributeValue<string>("quavilix_siteurl"),
                    SiteRecordPartId = siteConfigEntity.GetAttributeValue<string>("quavilix_siterecordid"),
                    UsePostInRetrieveRequest = siteConfigEntity.GetAttributeValue<bool>("quavilix_usepostinretrieverequest"),
                    IsDefaultSite = siteConfigEntity.GetAttributeValue<bool>("quavilix_isdefault")
                };
            }
            // Null when the table has no rows.
            return null;
        }

        internal static List<UserVirtualEntitySecureConfig> GetAllWebSitesConfig(IOrganizationService service) {
            var query = new QueryExpression("quavilix_wordpresssite");
            query.ColumnSet = new ColumnSet("quavilix_name", "quavilix_siterecordid", "quavilix_siteurl", "quavilix_login",
                "quavilix_password", "quavilix_usepostinretrieverequest");
            // A single RetrieveMultiple call is made, and every site it returns is mapped.
            // isdefault is not fetched, so IsDefaultSite is false on each config.
            var sites = service.RetrieveMultiple(query).Entities;
            if (!sites.Any()) {
                // An empty table is an error here, whereas GetDefaultSiteConfig returns null in
                // the same case.
                throw new Exception("No connected sites found");
            }

            return sites.Select(site =>
                new UserVirtualEntitySecureConfig {
                    Login = site.GetAttributeValue<string>("quavilix_login"),
                    Password = site.GetAttributeValue<string>("quavilix_password"),
                    SiteId = site.Id,
                    SiteName = site.GetAttributeValue<string>("quavilix_name"),
                    SiteUrl = site.GetAttributeValue<string>("quavilix_siteurl"),
                    SiteRecordPartId = site.GetAttributeValue<string>("quavilix_siterecordid"),
                    UsePostInRetrieveRequest = site.GetAttributeValue<bool>("quavilix_usepostinretrieverequest")
                }).ToList();
        }

        internal static bool CheckConnectedSite(string site, IOrganizationService service) {
            site = site.TrimEnd('/');
            // Any non-null value cached under the URL counts as connected.
            if (CachingWrapper.Get(site) != null) {
                return true;
            }
            var currentSites = new QueryExpression("quavilix_wordpresssite");
            currentSites.ColumnSet = new ColumnSet("quavilix_name", "quavilix_siterecordid", "quavilix_siteurl", "quavilix_login",
                "quavilix_password", "quavilix_usepostinretrieverequest");
            // Sites without a URL are excluded, so the string cast and TrimEnd below never see
            // null.
            currentSites.Criteria.Conditions.Add(new ConditionExpression("quavilix_siteurl", ConditionOperator.NotNull));
            var sites = service.RetrieveMultiple(currentSites).Entities;

            var result = false;
            foreach (var crmSite in sites) {
                if (((string)crmSite["quavilix_siteurl"]).TrimEnd('/').Equals(site, StringComparison.OrdinalIgnoreCase)) {
                    result = true;
                    break;
                }
            }

            if (result) {
                // Only positive results are cached, so a site added later is found on the next
                // call. Set is called here without the 7200 argument used elsewhere.
                CachingWrapper.Set(site, true);
            }
            return result;
        }

        internal static List<Entity> FindDefaultOrFirstSomeWordPressSite(IOrganizationService service) {
            var query = new QueryExpression("quavilix_wordpresssite");
            query.ColumnSet = new ColumnSet("quavilix_name", "quavilix_siterecordid", "quavilix_siteurl", "quavilix_login",
                "quavilix_password", "quavilix_isdefault", "quavilix_usepostinretrieverequest");
            // At most two rows are needed, which is enough for GetDefaultSiteConfig to choose
            // between a default site and a non-default one.
            query.TopCount = 2;
            // true sorts before false, so a default site comes first. Ties, including several
            // defaults, go to the most recently created record.
            query.Orders.Add(new OrderExpression("quavilix_isdefault", OrderType.Descending));
            query.Orders.Add(new OrderExpression("createdon", OrderType.Descending));
            return service.RetrieveMultiple(query).Entities.ToList();
        }

        /// <summary>
        /// Clears the default flag from a site other than currentRecordId, so that the current
        /// record can hold the flag alone.
        /// </summary>
        internal static void FindAnotherDefaultWordPressSite(Guid currentRecordId, IOrganizationService service, bool? removeDefaultFromOtherRecords = true) {
            var query = new QueryExpression("quavilix_wordpresssite");
            query.ColumnSet = new ColumnSet("quavilix_name", "quavilix_siterecordid", "quavilix_siteurl", "quavilix_login",
                "quavilix_password");
            // With TopCount set to 1, each call clears the flag on at most one other default site.
            query.TopCount = 1;
            query.Criteria.Conditions.Add(new ConditionExpression("quavilix_isdefault", ConditionOperator.Equal, true));
            query.Criteria.Conditions.Add(new ConditionExpression("quavilix_wordpresssiteid", ConditionOperator.NotEqual, currentRecordId));
            var otherDefaultSites = service.RetrieveMultiple(query).Entities;
            if (otherDefaultSites.Any()) {
                foreach (var entity in otherDefaultSites) {
                    entity["quavilix_isdefault"] = false;
                    // Update sends the retrieved columns back along with the changed flag, so
                    // their current values are written again as they are.
                    service.Update(entity);
                }
            }
        }

        internal static Entity FindSomeWordPressSite(IOrganizationService service) {
            var query = new QueryExpression("quavilix_wordpresssite");
            query.ColumnSet = new ColumnSet("quavilix_name", "quavilix_siterecordid", "quavilix_siteurl", "quavilix_login",
                "quavilix_password", "quavilix_usepostinretrieverequest");
            // Returns any single site in no particular order, or null when none exist.
            query.TopCount = 1;
            return service.RetrieveMultiple(query).Entities.FirstOrDefault();
        }

        internal static List<Entity> GetTimeZoneNameInCrm(IOrganizationService service) {

            // Definitions are stored under one fixed cache key: the first call loads them and
            // later calls reuse the cached list.
            var objectCache = CachingWrapper.Get("TimezoneDefinition");
            if (objectCache != null) {
                return (List<Entity>)objectCache;
            }

            var query = new QueryExpression("timezonedefinition");
            // Only standardname and timezonecode are needed, for the conversions in both
            // directions.
            query.ColumnSet.AddColumns("standardname", "timezonecode");
            var timeZoneDefinitions = service.RetrieveMultiple(query).Entities.ToList();
            // Cached with 7200 as the third argument, the same value used for option-set data.
            CachingWrapper.Set("TimezoneDefinition", timeZoneDefinitions, 7200);
            return timeZoneDefinitions;
        }

        internal static int? IAnaTimeZoneToCrm(string iAnaTimeZone, IOrganizationService service) {
            if (string.IsNullOrEmpty(iAnaTimeZone)) {
                return null;
            }

            // The TimeZoneIAnaToWindowsTimeZone extension maps the incoming id to a Windows
            // time-zone name, and an empty result ends the lookup with null.
            var windowsTimeZone = iAnaTimeZone.TimeZoneIAnaToWindowsTimeZone();
            if (string.IsNullOrEmpty(windowsTimeZone)) {
                return null;
            }

            var timeZoneDefinitions = GetTimeZoneNameInCrm(service);
            if (timeZoneDefinitions == null) {
                return null;
            }

            // Names are compared after lower-casing both sides, so "Pacific Standard Time" matches
            // "pacific standard time". No match gives null.
            return timeZoneDefinitions.FirstOrDefault(x => x.GetAttributeValue<string>("standardname").ToLower() == windowsTimeZone.ToLower())?.GetAttributeValue<int>("timezonecode");
        }

        internal static string WindowsTimeZoneToIAna(this int? crmTimeZoneCode, IOrganizationService service) {
            if (crmTimeZoneCode == null) {
                return null;
            }

            var timeZoneDefinitions = GetTimeZoneNameInCrm(service);
            // The code is matched against timezonecode to find its standardname. When nothing
            // matches, windowsTimeZone is null.
            var windowsTimeZone = timeZoneDefinitions?.FirstOrDefault(x => x.GetAttributeValue<int>("timezonecode") == crmTimeZoneCode)?.GetAttributeValue<string>("standardname");
            // TZConvert.TryWindowsToIana maps the Windows name, e.g. "Pacific Standard Time" to
            // "America/Los_Angeles"; a failed conversion returns null.
            return !TZConvert.TryWindowsToIana(windowsTimeZone, out var iAnaTimeZone) ? null : iAnaTimeZone;
        }

        internal static List<OptionMetadata> GetOptionSetsData(string field, string entityName, IOrganizationService service) {

            // The cache key joins field and entity, so field languagecode on contact is stored
            // under "languagecode_contact".
            var objectCache = CachingWrapper.Get(field + "_" + entityName);
            if (objectCache != null) {
                return (List<OptionMetadata>)objectCache;
            }

            // RetrieveAsIfPublished returns the attribute's latest definition, including changes
            // that are not yet published.
            var retrieveRequest = new RetrieveAttributeRequest {
                EntityLogicalName = entityName,
                LogicalName = field,
                RetrieveAsIfPublished = true
            };

            // The cast to EnumAttributeMetadata means field must be a choice-type attribute; any
            // other attribute type throws InvalidCastException.
            var attribute = (EnumAttributeMetadata)((RetrieveAttributeResponse)service.Execute(retrieveRequest)).AttributeMetadata;

            var optionSets = attribute.OptionSet.Options.ToList();
            CachingWrapper.Set(field + "_" + entityName, optionSets, 7200);
            return optionSets;
        }

        internal static OptionSetValue WordPressLocaleToCrm(string wpLocale, string field, string entityLogicalName, IOrganizationService service) {
            if (string.IsNullOrEmpty(wpLocale)) {
                return null;
            }

            // Finds the option whose ExternalValue equals the WordPress locale, ignoring case
            // through ToLower, so "en_US" matches "EN_us". Options without an ExternalValue never
            // match.
            var optionSetValue = GetOptionSetsData(field, entityLogicalName, service).FirstOrDefault(x => x.ExternalValue?.ToLower() == wpLocale.ToLower());

            // OptionMetadata.Value is nullable, so a matched option with no value also yields
            // null.
            return optionSetValue?.Value == null
                ? null
                : new OptionSetValue(optionSetValue.Value.Value);
        }

        internal static string CrmLocaleToWordPress(this OptionSetValue currentOptionSet, string field, string entityLogicalName, IOrganizationService service) {
            if (currentOptionSet == null) {
                return null;
            }

            // Reverse lookup by option value. It returns the option's ExternalValue, which may
            // itself be null.
            var optionSetValue = GetOptionSetsData(field, entityLogicalName, service)?.FirstOrDefault(x => x.Value == currentOptionSet.Value);
            return optionSetValue?.ExternalValue;
        }
		
	}
}

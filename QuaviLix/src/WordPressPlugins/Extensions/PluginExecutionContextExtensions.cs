/*
 * Turns the Query input of a plugin context into a FilterModel for the WordPress site.
 * GetQueryExpression returns the query as a QueryExpression, converting FetchXML through the
 * platform when needed. CreateFilters then maps the selected columns and turns conditions on
 * quavilix_wordpressuserid into include and exclude lists of numeric ids. It walks all other
 * conditions into CustomFilters, with names translated by MappingEntityUserFieldToWpUser and
 * MappingOperatorToWpOperator.
 */
using System.Collections.Generic;
using System.Linq;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace QuaviLix.WordPressPlugins.Extensions
{
    public static class PluginExecutionContextExtensions
	{
		public static QueryExpression GetQueryExpression(this IPluginExecutionContext context, IOrganizationService service, ITracingService tracingService)
		{
            // The context must carry a Query input parameter, or the indexer throws; any query
            // type other than these two yields null.
            if (context.InputParameters["Query"] is QueryExpression queryExpression)
            {
				tracingService.Trace("QueryExpression");
				tracingService.Trace("Query: " + queryExpression.ToJson());
				return queryExpression;
            }
            else if (context.InputParameters["Query"] is FetchExpression fetchExpression)
            {
                tracingService.Trace("FetchExpression");
				var request = new FetchXmlToQueryExpressionRequest
				{
					FetchXml = fetchExpression.Query
				};
				tracingService.Trace("Query: " + fetchExpression.Query);
				var responseQueryExpression = (FetchXmlToQueryExpressionResponse)service.Execute(request);
				return responseQueryExpression.Query;
			}
			return null;
		}

		public static FilterModel CreateFilters(this QueryExpression query, IOrganizationService service)
		{
			// Columns with no site mapping are dropped from SelectFields.
			var filters = new FilterModel
			{
				CustomFilters = new List<CustomFilterModel>(),
				SelectFields = query.ColumnSet.Columns.Select(x => x.MappingEntityUserFieldToWpUser()).Where(x => !string.IsNullOrEmpty(x)).ToList(),
			};
			// Record ids are pseudo-guids, so they are turned back into numeric user ids for the
			// site's include parameter, for example "&include=258,259", and for its exclude
			// parameter where the condition is not-equal or not-in.
			var userIdGuidFilters = GetFilterById(query);

			if (userIdGuidFilters != null && userIdGuidFilters.Any())
			{
				string userIdIntFilters = string.Join(",", userIdGuidFilters.Select(x => x.FromPseudoGuid().ToString()).ToArray());
				// DefaultFilter is appended to, so the include part always comes before the
				// exclude part.
				filters.DefaultFilter += "&include=" + userIdIntFilters;
			}
			var excludedUserIds = GetFilterById(query, true);
			if (excludedUserIds.Any())
			{
				filters.DefaultFilter += "&exclude=" + string.Join(",", excludedUserIds.Select(x => x.FromPseudoGuid().ToString()).ToArray());
			}

			CreateFilterForFields(query, service, ref filters);

			return filters;
		}

		/// <summary>
		/// Only top-level conditions and those one filter level down are searched. With excluded
		/// false, every operator other than NotEqual and NotIn counts as an include, for example
		/// Equal or In. A value whose text is not a guid makes the Guid constructor throw.
		/// </summary>
		public static List<System.Guid> GetFilterById(this QueryExpression query, bool excluded = false)
		{
			List<System.Guid> guids = new();

			void AddFilterForConditions(ConditionExpression condition)
			{
				if (condition.AttributeName == "quavilix_wordpressuserid"
					&& excluded == (condition.Operator == ConditionOperator.NotEqual || condition.Operator == ConditionOperator.NotIn))
				{
					var valuesList = condition.Values?.ToList().Select(x => new System.Guid(x.ToString())).ToList();
					if (valuesList != null && valuesList.Any())
					{
						guids.AddRange(valuesList);
					}
				}
			}

			foreach (var condition in query.Criteria.Conditions)
			{
				AddFilterForConditions(condition);
			}

			foreach (var filter in query.Criteria.Filters)
			{
				foreach (var condition in filter.Conditions)
				{
					AddFilterForConditions(condition);
				}
			}
			return guids;
		}		

		private static void CreateFilterForFields(this QueryExpression query, IOrganizationService service, ref FilterModel filters)
		{
			// Nested filters are visited depth first, before the top-level conditions. Each
			// filter's And/Or operator is not carried over, so every condition ends up in one flat
			// CustomFilters list.
			foreach (FilterExpression filter in query.Criteria.Filters)
			{
				filter.CreateFilterFromFilter(service, ref filters);
			}
			query.Criteria.Conditions.CreateFilterFromConditions(service, ref filters);
		}

		private static void CreateFilterFromFilter(this FilterExpression filter, IOrganizationService service, ref FilterModel filters)
		{
			if (filter.Filters.Any())
			{
				foreach (FilterExpression f in filter.Filters)
				{
					f.CreateFilterFromFilter(service, ref filters);
				}
			}
			filter.Conditions.CreateFilterFromConditions(service, ref filters);
		}

		private static void CreateFilterFromConditions(this DataCollection<ConditionExpression> conditions, IOrganizationService service, ref FilterModel filters)
		{
			foreach (var condition in conditions)
			{
				var attributeName = condition.AttributeName;
				var attributeValue = attributeName.MappingEntityUserFieldToWpUser();
				var attributeOperator = condition.Operator.MappingOperatorToWpOperator();
				// Fields or operators that have no site mapping are skipped.
				if (string.IsNullOrEmpty(attributeValue) || string.IsNullOrEmpty(attributeOperator)) continue;

				// Contact ids are sent comma-joined, and a NotNull check sends a null value.
				if (attributeName == "quavilix_contact")
				{
					var guids = condition.Values?.ToList().Select(x => new System.Guid(x.ToString())).ToList();
					filters.CustomFilters.Add(new CustomFilterModel { Field = attributeValue, Operator = attributeOperator, Value = condition.Operator == ConditionOperator.NotNull ? null : string.Join(",", guids.Select(x => x.ToString()).ToArray()) });
				}
				else if (attributeName == "quavilix_timezone")
				{
					// Only the first value is used, so an In over several zones keeps just the
					// first.
					var crmTimeZone = (int?)condition.Values?.FirstOrDefault();
					string timeZone = Helper.WindowsTimeZoneToIAna(crmTimeZone, service);

					// A time zone with no site equivalent drops the whole condition; a condition
					// without a value, such as a null check, is sent with a null value.
					if (string.IsNullOrEmpty(timeZone) && crmTimeZone.HasValue) continue;

					filters.CustomFilters.Add(new CustomFilterModel { Field = attributeValue, Operator = attributeOperator, Value = condition.Operator == ConditionOperator.NotNull ? null : timeZone });
				}
				else if (attributeName == "quavilix_locale")
				{
					var localeOption = (int?)condition.Values?.FirstOrDefault();
					// No value, as in a null or not-null check, sends the filter with a null
					// value.
					if (!localeOption.HasValue)
					{
						filters.CustomFilters.Add(new CustomFilterModel { Field = attributeValue, Operator = attributeOperator, Value = null });
						continue;
					}

					string locale = Helper.CrmLocaleToWordPress(new OptionSetValue(localeOption.Value), "quavilix_locale", "quavilix_wordpressuser", service);
					// An option with no site locale drops the condition.
					if (string.IsNullOrEmpty(locale)) continue;

					filters.CustomFilters.Add(new CustomFilterModel { Field = attributeValue, Operator = attributeOperator, Value = locale });
				}
				else
				{
					// Other fields send their values comma-joined, for example In over "a" and "b"
					// gives "a,b"; NotNull sends null.
					var values = condition.Values.ToList();
					filters.CustomFilters.Add(new CustomFilterModel { Field = attributeValue, Operator = attributeOperator, Value = condition.Operator == ConditionOperator.NotNull ? null : string.Join(",", values.Select(x => x.ToString()).ToArray()) });
				}
			}
		}
	}
}

/*
 * Turns the plugin context's Query input parameter into a FilterModel for WordPress user lookups.
 * GetQueryExpression first normalizes the incoming query, converting FetchXML through the service.
 * CreateFilters then maps selected columns to WordPress fields and turns quavilix_wordpressuserid
 * conditions into include and exclude id lists via GetFilterById. It then walks every condition
 * group recursively to add custom field filters. Conditions whose attribute or operator has no
 * WordPress mapping are dropped.
 */
using System.Linq;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace QuaviLix.WordPressPlugins.Extensions
{
    public static class PluginExecutionContextExtensions
    {
        /// <summary>
        /// Returns null when the Query parameter is neither a QueryExpression nor a
        /// FetchExpression, so callers must check the result before using it.
        /// </summary>
        public static QueryExpression GetQueryExpression(this IPluginExecutionContext context, IOrganizationService service, ITracingService tracingService)
        {
            var query = context.InputParameters["Query"];

            if (query is QueryExpression queryExpression)
            {
                tracingService.Trace("QueryExpression");
                tracingService.Trace("Query: " + Helper.ToJson(queryExpression));
                return queryExpression;
            }

            if (query is FetchExpression fetchExpression)
            {
                tracingService.Trace("FetchExpression");
                var requestFetchXmlToQueryExpression = new FetchXmlToQueryExpressionRequest
                {
                    FetchXml = fetchExpression.Query
                };
                tracingService.Trace("Query: " + fetchExpression.Query);
                // FetchXML is converted by a service call, so this path costs a server round trip,
                // and the trace holds the raw XML instead of serialized JSON.
                return ((FetchXmlToQueryExpressionResponse)service.Execute(requestFetchXmlToQueryExpression)).Query;
            }

            return null;
        }

        public static FilterModel CreateFilters(this QueryExpression query, IOrganizationService service)
        {
            // Selected columns with no WordPress counterpart map to an empty name and are removed,
            // so SelectFields may be shorter than the column set.
            var filters = new FilterModel
            {
                CustomFilters = new System.Collections.Generic.List<CustomFilterModel>(),
                SelectFields = query.ColumnSet.Columns
                    .Select(x => x.MappingEntityUserFieldToWpUser())
                    .Where(x => !string.IsNullOrEmpty(x)).ToList()
            };

            var usersId = query.GetFilterById();
            if (usersId != null && usersId.Any())
            {
                // Each pseudo-guid is turned back into its integer user id. For example, ids built
                // for users 5 and 9 append "&include=5,9" to DefaultFilter.
                var filterUsers = string.Join(",", usersId.Select(x => x.FromPseudoGuid().ToString()).ToArray());
                // Id conditions are sent as a single include list, however the filters combine
                // them; not-equal and not-in ones as an exclude list.
                filters.DefaultFilter += $"&include={filterUsers}";
            }
            // A second scan is needed because GetFilterById returns either the positive or the
            // negative id conditions, never both at once.
            var excludedUsersId = query.GetFilterById(true);
            if (excludedUsersId.Any())
            {
                filters.DefaultFilter += $"&exclude={string.Join(",", excludedUsersId.Select(x => x.FromPseudoGuid().ToString()).ToArray())}";
            }

            // Field filters come last and are added to the same FilterModel through the ref
            // parameter.
            query.CreateFilterForFields(service, ref filters);

            return filters;
        }

        /// <summary>
        /// Looks only at the top-level conditions and at one level of nested filters. Deeper id
        /// conditions are not collected here. Excluded asks for the not-equal and not-in ones.
        /// </summary>
        public static System.Collections.Generic.List<System.Guid> GetFilterById(this QueryExpression query, bool excluded = false)
        {
            // The list may hold duplicates if several conditions name the same id; nothing removes
            // them.
            var guids = new System.Collections.Generic.List<System.Guid>();

            foreach (var c in query.Criteria.Conditions)
            {
                // Skips a condition unless it targets the record id and its operator's negativity
                // matches the excluded flag. With excluded false, Equal and In qualify, and so
                // does any other operator that is neither NotEqual nor NotIn.
                if (c.AttributeName != "quavilix_wordpressuserid" || excluded != (c.Operator == ConditionOperator.NotEqual || c.Operator == ConditionOperator.NotIn))
                {
                    continue;
                }
                // Each value is read through its text form, so a value that is not GUID text makes
                // the Guid constructor throw. A Null condition carries no values and adds nothing.
                var guidsValue = c.Values?.ToList().Select(x => new System.Guid(x.ToString())).ToList();
                if (guidsValue != null && guidsValue.Any())
                {
                    guids.AddRange(guidsValue);
                }
            }

            foreach (var filter in query.Criteria.Filters)
            {
                foreach (var c in filter.Conditions)
                {
                    if (c.AttributeName != "quavilix_wordpressuserid" || excluded != (c.Operator == ConditionOperator.NotEqual || c.Operator == ConditionOperator.NotIn))
                    {
                        continue;
                    }
                    var guidsValue = c.Values?.ToList().Select(x => new System.Guid(x.ToString())).ToList();
                    if (guidsValue != null && guidsValue.Any())
                    {
                        guids.AddRange(guidsValue);
                    }
                }
            }

            return guids;
        }

        /// <summary>
        /// Conditions from nested filters are added before top-level ones. No filter's logical
        /// operator is read, so And and Or groups end up as one flat list of custom filters.
        /// </summary>
        private static void CreateFilterForFields(this QueryExpression query, IOrganizationService service, ref FilterModel filters)
        {
            foreach (var filter in query.Criteria.Filters)
            {
                CreateFilterFromFilter(filter, service, ref filters);
            }
            CreateFilterFromConditions(query.Criteria.Conditions, service, ref filters);
        }

        private static void CreateFilterFromFilter(this FilterExpression filter, IOrganizationService service, ref FilterModel filters)
        {
            // Recursion goes depth first: each subfilter's whole tree is handled before this
            // filter's own conditions.
            if (filter.Filters.Any())
            {
                foreach (var subFilter in filter.Filters)
                {
                    CreateFilterFromFilter(subFilter, service, ref filters);
                }
            }
            CreateFilterFromConditions(filter.Conditions, service, ref filters);
        }

        private static void CreateFilterFromConditions(this DataCollection<ConditionExpression> conditions, IOrganizationService service, ref FilterModel filters)
        {
            foreach (var c in conditions)
            {
                var attr = c.AttributeName;
                var wpField = attr.MappingEntityUserFieldToWpUser();
                var wpOperator = c.Operator.MappingOperatorToWpOperator();
                // Both mappings must succeed; a condition on an unmapped attribute or with an
                // unsupported operator is silently skipped.
                if(string.IsNullOrEmpty(wpField) || string.IsNullOrEmpty(wpOperator))
                {
                    continue;
                }
                switch (attr)
                {
                    case "quavilix_contact":
                        // Several contact ids are sent as one comma-joined string. A Null test
                        // sends null whatever the values.
                        var guids = c.Values?.ToList().Select(x => new System.Guid(x.ToString())).ToList();
                        filters.CustomFilters.Add(new CustomFilterModel
                        {
                            Field = wpField,
                            Operator = wpOperator,
                            Value = c.Operator == ConditionOperator.Null ? null : string.Join(",", guids?.Select(x => x.ToString()).ToArray())
                        });
                        break;
                    case "quavilix_timezone":
                        var timezoneObj = c.Values?.FirstOrDefault();
                        // Only the first timezone value is used. Where no IANA zone exists, the
                        // whole condition is dropped; no value at all, as with a Null test, is
                        // sent with a null value.
                        var timezone = Helper.WindowsTimeZoneToIAna((int?)timezoneObj, service);
                        
                        if (string.IsNullOrEmpty(timezone) && timezoneObj != null)
                            continue;

                        filters.CustomFilters.Add(new CustomFilterModel
                        {
                            Field = wpField,
                            Operator = wpOperator,
                            Value = c.Operator == ConditionOperator.Null ? null : timezone
                        });
                        break;
                    case "quavilix_locale":
                        var localeObj = c.Values?.FirstOrDefault();
                        // A condition without values, such as a Null test, still becomes a filter,
                        // with a null value.
                        if (localeObj == null)
                        {
                            filters.CustomFilters.Add(new CustomFilterModel
                            {
                                Field = wpField,
                                Operator = wpOperator,
                                Value = null
                            });
                            continue;
                        }
                        
                        // The stored value is unboxed to int, wrapped as an option value and
                        // mapped to a WordPress locale. A code with no mapping drops the
                        // condition.
                        var locale = Helper.CrmLocaleToWordPress(new OptionSetValue((int) localeObj), "quavilix_locale", "quavilix_wordpressuser", service);
                        if (string.IsNullOrEmpty(locale))
                            continue;

                        filters.CustomFilters.Add(new CustomFilterModel
                        {
                            Field = wpField,
                            Operator = wpOperator,
                            Value = locale
                        });
                        break;
                    default:
                        // All values are joined as text, so an In condition on 3 and 7 gives
                        // "3,7". A Null test sends null instead.
                        var filterValues = c.Values.ToList();
                        filters.CustomFilters.Add(new CustomFilterModel
                        {
                            Field = wpField,
                            Operator = wpOperator,
                            Value = c.Operator == ConditionOperator.Null
                                ? null
                                : string.Join(",", filterValues.Select(x => x.ToString()).ToArray())
                        });
                        break;
                }
            }
        }
    }
}

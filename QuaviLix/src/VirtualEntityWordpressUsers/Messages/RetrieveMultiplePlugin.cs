using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace QuaviLix.VirtualEntityWordpressUsers.Messages
{
    /// <summary>
    /// RetrieveMultiple Message is called any time you retrieve all or multiple instances matching criteria.
    /// This message is the one that is called when we execute advanced find.
    /// </summary>
    public class RetrieveMultiplePlugin : IPlugin
    {
        /// <summary>
        /// Event handler method
        /// </summary>
        /// <param name="serviceProvider">Service provider</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null);

            try
            {
                // The query arrives in the context and is converted here into a QueryExpression.
                var query = context.GetQueryExpression(service, tracer);

                var siteId = GetSiteId(query);

                // With no site condition in the query, the default site is used.
                var config = !string.IsNullOrEmpty(siteId)
                                ? Helper.GetSiteConfigById(new Guid(siteId).GetPartOfGuid(), service)
                                : Helper.GetDefaultSiteConfig(service);

                // No site config was found, so no collection is set and the query returns whatever
                // the platform supplies by default.
                if (config == null)
                    return;

                var filters = query.CreateFilters(service);

                tracer.Trace(filters.ToJson());

                var userManager = new WordPressUtilities(config, tracer, service);
                // The page number and count come from the query's PageInfo and are passed on as
                // they stand.
                var finalCollection = userManager.GetUsersWithFilters(query.PageInfo.PageNumber, query.PageInfo.Count, filters, query);

                context.OutputParameters["BusinessEntityCollection"] = finalCollection;
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException($"{nameof(RetrieveMultiplePlugin)}.{nameof(Execute)};e.Message: {e.Message}", e);
            }
        }

        /// <summary>
        /// Returns the first site id found in an "quavilix_site" condition, top-level conditions
        /// first, or null when none is set.
        /// </summary>
        private string GetSiteId(QueryExpression query)
        {
            var siteId = Guid.Empty;

            foreach (var condition in query.Criteria.Conditions)
            {
                if (condition.AttributeName != "quavilix_site") continue;

                // The first value must be a Guid; a condition with no values, such as a null
                // check, leaves the site empty.
                siteId = (Guid?)condition.Values?.FirstOrDefault() ?? Guid.Empty;

                break;
            }

            // If site id is empty, search the filters' conditions on the "quavilix_site" attribute
            if (Guid.Empty == siteId)
            {
                foreach (var filter in query.Criteria.Filters)
                {
                    foreach (var condition in filter.Conditions)
                    {
                        if (condition.AttributeName != "quavilix_site") continue;

                        siteId = (Guid?)condition.Values?.FirstOrDefault() ?? Guid.Empty;

                        break;
                    }

                    // The first filter that names a site wins over later ones.
                    if (Guid.Empty != siteId) break;
                }
            }

            return (siteId != Guid.Empty)
                        ? siteId.ToString()
                        : null;
        }
    }
}

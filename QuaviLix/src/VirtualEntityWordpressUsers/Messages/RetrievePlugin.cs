/*
 * Serves a single quavilix_wordpressuser record by id. The site config is found from the site part
 * embedded in the requested GUID, and WordPressUtilities fetches that user. The result goes out in
 * BusinessEntity, the output the platform reads for a virtual entity retrieve.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace QuaviLix.VirtualEntityWordpressUsers.Messages
{
    /// <summary>
    /// Plugin development guide: https://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: https://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class RetrievePlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null); // Get service with system user credentials

            try
            {
                var target = (EntityReference)context.InputParameters["Target"];
                var userManager = new WordPressUtilities(Helper.GetSiteConfigById(target.Id.GetPartOfGuid(), service), tracer, service);
                var user = userManager.GetUser(target.Id);

                context.OutputParameters["BusinessEntity"] = user;
            }
            catch (Exception e)
            {
                // The stack trace is logged before rethrowing, so it is kept in the plug-in trace
                // alongside the message shown to the caller.
                tracer.Trace(e.StackTrace);
                throw new InvalidPluginExecutionException(e.Message, e);
            }
        }
    }
}

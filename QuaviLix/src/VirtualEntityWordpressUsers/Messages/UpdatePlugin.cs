/*
 * Pushes changes on a quavilix_wordpressuser record to WordPress, then updates the contact's
 * pseudo lookup using the same target and site config. As in the retrieve and delete plugins, the
 * site config comes from the site part of the record's own GUID. Afterwards each output parameter
 * is written to the trace as JSON.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.Extensions;
using Microsoft.Xrm.Sdk;
using System;

namespace QuaviLix.VirtualEntityWordpressUsers.Messages
{
    /// <summary>
    /// Plugin development guide: https://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: https://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class UpdatePlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null); // Get service with system user credentials

            try
            {
                var target = (Entity)context.InputParameters["Target"];

                // An Update target carries only the changed attributes plus its Id, so the Id is
                // what identifies both the site and the WordPress user.
                var config = Helper.GetSiteConfigById(target.Id.GetPartOfGuid(), service);

                var userManager = new WordPressUtilities(config, tracer, service);

                userManager.UpdateUser(target);

                ContactHelper.UpdateContactPseudoLookup(service, target, config, tracer);

                if (context.OutputParameters != null)
                {
                    foreach (var item in context.OutputParameters)
                    {
                        // Each value is serialized separately, so a parameter that fails to
                        // serialize aborts the update's trace loop and is reported through the
                        // catch.
                        tracer.Trace($"Key: {item.Key} > {item.Value.ToJson()}");
                    }
                }
            }
            catch (Exception e)
            {
                tracer.Trace(e.StackTrace);
                throw new InvalidPluginExecutionException(e.Message, e);
            }
        }
    }
}

/*
 * Deletes the WordPress user behind a quavilix_wordpressuser record. The record's GUID carries the
 * site's part, so GetPartOfGuid on the target id alone is enough to find the site config. The
 * whole GUID is then passed to DeleteUser. Any failure is rethrown as a plug-in error with the
 * original message.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.Extensions;
using Microsoft.Xrm.Sdk;
using System;

namespace QuaviLix.VirtualEntityWordpressUsers.Messages
{
    /// <summary>
    /// Plugin registered on "Delete" event and "quavilix_wordpressuser" entity
    /// </summary>
    public class DeletePlugin : IPlugin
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
            var service = serviceFactory.CreateOrganizationService(null); // Get service with system user credentials

            try
            {
                var target = (EntityReference)context.InputParameters["Target"];
                // The target is an EntityReference rather than an Entity, so its id is the only
                // input available for choosing the site.
                var userManager = new WordPressUtilities(Helper.GetSiteConfigById(target.Id.GetPartOfGuid(), service), tracer, service);

                userManager.DeleteUser(target.Id);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}

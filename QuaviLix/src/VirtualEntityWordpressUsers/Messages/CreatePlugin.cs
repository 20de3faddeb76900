/*
 * Creates a WordPress user from a new quavilix_wordpressuser record and hands the resulting id
 * back to the platform. The record's site lookup selects the site config. WordPressUtilities
 * performs the create and returns the GUID. That GUID is written to both the target and the id
 * output before the contact's pseudo lookup is updated.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace QuaviLix.VirtualEntityWordpressUsers.Messages
{
    /// <summary>
    /// Plugin registered on "Create" event and "quavilix_wordpressuser" entity
    /// </summary>
    public class CreatePlugin : IPlugin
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
                var target = (Entity)context.InputParameters["Target"];

                tracer.Trace(target.ToJson());

                var siteEntity = target.GetAttributeValue<EntityReference>("quavilix_site");

                if (siteEntity == null)
                {
                    // A site is required because the site part of its GUID is the key for the site
                    // config; without it there is no WordPress site to create the user on.
                    throw new Exception("Site can`t be null");
                }

                var siteId = siteEntity.Id.GetPartOfGuid();
                var config = Helper.GetSiteConfigById(siteId, service);

                var userManager = new WordPressUtilities(config, tracer, service);
                var userId = userManager.CreateUser(target);

                // Setting target.Id before the contact update means ContactHelper receives the new
                // record's id together with its attributes.
                target.Id = userId;
                context.OutputParameters["id"] = userId;

                ContactHelper.UpdateContactPseudoLookup(service, target, config, tracer);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}

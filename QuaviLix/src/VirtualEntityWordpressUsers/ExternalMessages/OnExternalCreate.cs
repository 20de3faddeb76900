/*
 * Handles a create reported from the external source by writing the target record to the trace log
 * as JSON, and changes no data. A Target that is not an Entity fails the cast. That failure, like
 * any other error, is rethrown as a plug-in error that keeps the original message.
 */
using QuaviLix.WordPressPlugins;
using Microsoft.Xrm.Sdk;
using System;

namespace QuaviLix.VirtualEntityWordpressUsers.ExternalMessages
{
    /// <summary>
    /// OnExternalMessage Plugin Documentation
    /// https://learn.microsoft.com/ru-ru/power-apps/developer/common-data-service/virtual-entity-data-source-provider#create-and-register-a-plug-in
    /// </summary>
    public class OnExternalCreate : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null); // Get service with system user credentials

            try
            {
                // Obtain the target entity from the input parameters.
                Entity entity = (Entity)context.InputParameters["Target"];

                tracer.Trace(entity.ToJson());
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}

using QuaviLix.WordPressPlugins;
using Microsoft.Xrm.Sdk;
using System;

namespace QuaviLix.VirtualEntityWordpressUsers.ExternalMessages
{
    /// <summary>
    /// Plugin development guide: https://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: https://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class OnExternalUpdate : IPlugin
    {
        /// <summary>
        /// OnExternalUpdate Plugin
        /// 
        /// The plugin fires on an "Update" event and traces the target record.
        /// </summary>
        /// <param name="serviceProvider">Service provider</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            // The service is created but never used; only the target is traced.
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null); // Get service with system user credentials

            try
            {
                // Obtain the target entity from the input parameters.
                Entity entity = (Entity)context.InputParameters["Target"];

                // The JSON trace shows up in the plugin trace log when tracing is turned on.
                tracer.Trace(entity.ToJson());
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}

/*
 * When a site record flagged as default is deleted, another site is found through
 * Helper.FindSomeWordPressSite and marked as the new default. The deleted record's flag is read
 * from the pre-image because the row no longer exists at this stage.
 */
using QuaviLix.WordPressPlugins;
using Microsoft.Xrm.Sdk;
using System;

namespace QuaviLix.VirtualEntityWordpressUsers.WordPressSite
{
    public class WordPressSitePostDelete : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer             = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext executionContext   = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls run as the user who triggered the delete, not as the system user.
            IOrganizationService service = serviceFactory.CreateOrganizationService(executionContext.UserId);

            try
            {
                // Needs a pre-image named "PreImage" registered on the step that includes
                // quavilix_isdefault; otherwise nothing is promoted.
                var preImage = executionContext.PreEntityImages["PreImage"];

                if (preImage.TryGetAttributeValue("quavilix_isdefault", out bool deletedRecordIsDefault))
                {
                    if (deletedRecordIsDefault)
                    {
                        var anotherSite = Helper.FindSomeWordPressSite(service);
                        // With no other site returned, the delete completes and no record is left
                        // as default.
                        if (anotherSite != null)
                        {
                            anotherSite["quavilix_isdefault"] = true;
                            // Update sends every attribute the returned entity holds, not only the
                            // flag.
                            service.Update(anotherSite);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as InvalidPluginExecutionException, with the original
                // kept as the inner exception.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}

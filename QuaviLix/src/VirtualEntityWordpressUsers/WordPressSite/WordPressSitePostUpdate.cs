/*
 * After a site record is updated, its settings are copied from the post-image into a cache entry
 * keyed by part of the site id. The default flag is then kept on a single site. Setting a site as
 * default hands the other records to Helper.FindAnotherDefaultWordPressSite, and clearing it
 * promotes another site when none is left default. The cache refresh runs on every pass, nested
 * ones included, before the depth check stops further work.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.CachingProvider;
using QuaviLix.WordPressPlugins.Extensions;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;

namespace QuaviLix.VirtualEntityWordpressUsers.WordPressSite
{
    public class WordPressSitePostUpdate : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer                   = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext executionContext   = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // A null user id gives a service that runs as the system user, so the default-flag
            // changes do not depend on the caller's privileges.
            IOrganizationService service               = serviceFactory.CreateOrganizationService(null);
            try
            {
                var targetEntity = (Entity)executionContext.InputParameters["Target"];
                // Needs a post-image named PostImage holding the columns read below; a bool column
                // missing from it reads as false.
                var postImage    = executionContext.PostEntityImages["PostImage"];

                var cachingEntry = new UserVirtualEntitySecureConfig()
                {
                    Login = postImage.GetAttributeValue<string>("quavilix_login"),
                    Password = postImage.GetAttributeValue<string>("quavilix_password"),
                    SiteId = postImage.Id,
                    SiteName = postImage.GetAttributeValue<string>("quavilix_name"),
                    SiteUrl = postImage.GetAttributeValue<string>("quavilix_siteurl"),
                    SiteRecordPartId = postImage.GetAttributeValue<string>("quavilix_siterecordid"),
                    UsePostInRetrieveRequest = postImage.GetAttributeValue<bool>("quavilix_usepostinretrieverequest"),
                    IsDefaultSite = postImage.GetAttributeValue<bool>("quavilix_isdefault")
                };
                // The key is the last twelve bytes of the site id as hex, so pseudo-guids built
                // from this id by PseudoGuid map to the same key.
                CachingWrapper.Set(cachingEntry.SiteId.GetPartOfGuid(), cachingEntry);

                // The default-flag updates below fire this plugin again; the nested run refreshes
                // the cache only, since stopping at depth above 1 prevents a loop.
                if (executionContext.Depth > 1)
                {
                    return;
                }

                // Only updates that carry the flag in Target act here; a flag sent as null fails
                // TryGetAttributeValue and is ignored.
                if (targetEntity.Contains("quavilix_isdefault")
                    && targetEntity.TryGetAttributeValue("quavilix_isdefault", out bool updatedRecordIsDefault))
                {
                    if (updatedRecordIsDefault)
                    {
                        Helper.FindAnotherDefaultWordPressSite(targetEntity.Id, service, removeDefaultFromOtherRecords: true);
                    }
                    else
                    {
                        var sites = Helper.FindDefaultOrFirstSomeWordPressSite(service);
                        // Example: clearing site A while B is default stops here, while clearing A
                        // when no site is default makes B, the first other site returned, the
                        // default.
                        if (sites.Any(x => x.GetAttributeValue<bool>("quavilix_isdefault")))
                        {
                            return;
                        }

                        var anotherSite = sites.FirstOrDefault(x => x.Id != targetEntity.Id);
                        if (anotherSite != null)
                        {
                            anotherSite["quavilix_isdefault"] = true;
                            service.Update(anotherSite);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}

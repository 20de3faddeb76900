/*
 * Prepares a new WordPress site record and settles which site is the default. It stores the site
 * part of the record's GUID in quavilix_siterecordid and caches the site's settings under that
 * same part, the kind of part the user plugins pass to GetSiteConfigById. A site sent as default
 * triggers the helper for other default sites. A site sent as non-default is promoted when no
 * existing site is marked default.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.CachingProvider;
using QuaviLix.WordPressPlugins.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace QuaviLix.VirtualEntityWordpressUsers.WordPressSite
{
    /// <summary>
    /// Plugin development guide: https://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
    /// Best practices and guidance: https://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
    /// </summary>
    public class WordPressSitePreCreate : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null); // Get service with system user credentials

            try
            {
                var entity = (Entity)context.InputParameters["Target"];
                // Written onto the target so the part is saved with the record; it is read back
                // below into SiteRecordPartId.
                entity["quavilix_siterecordid"] = entity.Id.GetPartOfGuid();

                // GetAttributeValue returns null for missing strings and false for missing
                // booleans, so absent settings reach the cache as null or false.
                var siteSecure = new WordPressPlugins.Model.UserVirtualEntitySecureConfig
                {
                    Login = entity.GetAttributeValue<string>("quavilix_login"),
                    Password = entity.GetAttributeValue<string>("quavilix_password"),
                    SiteId = entity.Id,
                    SiteName = entity.GetAttributeValue<string>("quavilix_name"),
                    SiteUrl = entity.GetAttributeValue<string>("quavilix_siteurl"),
                    SiteRecordPartId = entity.GetAttributeValue<string>("quavilix_siterecordid"),
                    UsePostInRetrieveRequest = entity.GetAttributeValue<bool>("quavilix_usepostinretrieverequest"),
                    IsDefaultSite = entity.GetAttributeValue<bool>("quavilix_isdefault")
                };

                CachingWrapper.Set(siteSecure.SiteId.GetPartOfGuid(), siteSecure);

                // The whole default check is skipped when the request does not set
                // quavilix_isdefault, so such a site is neither made default nor compared with
                // others.
                if (entity.TryGetAttributeValue<bool>("quavilix_isdefault", out bool isDefault))
                {
                    if (isDefault)
                    {
                        Helper.FindAnotherDefaultWordPressSite(entity.Id, service, true);
                    }
                    else
                    {
                        var defaultOrFirstSites = Helper.FindDefaultOrFirstSomeWordPressSite(service);

                        // Example: an existing default site makes this return, leaving the new
                        // site non-default; when none of the sites found is default, the new site
                        // is saved as the default.
                        if (defaultOrFirstSites.Any(x => x.GetAttributeValue<bool>("quavilix_isdefault")))
                        {
                            return;
                        }
                        else
                            // The cached settings are this same object, so they take the flag too.
                            entity["quavilix_isdefault"] = siteSecure.IsDefaultSite = true;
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

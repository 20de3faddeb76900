/*
 * Translates between WordPress user data and quavilix_wordpressuser records. Each user record's
 * GUID is derived from the owning site's id and the numeric WordPress user id through PseudoGuid.
 * ConvertToUserGUID returns that GUID, ConvertToUser retrieves the record under it, and
 * ConvertToUserIDAndSite takes a user GUID apart again with GetPartOfGuid and FromPseudoGuid.
 * ConvertToEntity turns a WordPress user JSON into the Web API shape for a site given by URL.
 * Every handler reads InputParameters, writes OutputParameters and rewraps any failure as
 * InvalidPluginExecutionException.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.Extensions;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace QuaviLix.VirtualEntityWordpressUsers.CustomApi
{
    /// <summary>
    /// Takes a WordPress user JSON from Data and the site URL from Site, and returns the Web API
    /// model as JSON in Response.
    /// </summary>
    public class ConvertToEntity : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Runs as the calling user, unlike the other handlers here, which pass null and run as
            // the system user, so the site lookup and ToWebApiModel are bound by that user's
            // privileges.
            var service = factory.CreateOrganizationService(context.UserId);

            try
            {
                string request = (string)context.InputParameters["Data"];
                string siteUrl = (string)context.InputParameters["Site"];

                tracer.Trace($"Request: {request}");

                var secureConfig = Helper.GetSiteConfigByUrl(siteUrl, service);

                var wordpressUser = Helper.FromJson<UserModel>(request);

                // The record id is derived rather than stored: it is the site's id combined with
                // the WordPress user's numeric Id, the same pair ConvertToUserGUID passes to
                // PseudoGuid.
                var apiModel = wordpressUser.ToWebApiModel(secureConfig.SiteId.PseudoGuid(wordpressUser.Id), secureConfig.SiteId, service);

                tracer.Trace($"Response: {apiModel.ToJson()}");

                context.OutputParameters["Response"] = apiModel.ToJson();
            }
            catch (Exception ex)
            {
                // Wrapping keeps the original message and inner exception, so the caller gets the
                // underlying error text instead of a generic plug-in failure.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Fetches the user record with all columns for a WordPress user id on the site passed as
    /// Target.
    /// </summary>
    public class ConvertToUser : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null);

            try
            {
                tracer.Trace("ConvertToUser plugin started");

                // Target must be an EntityReference to the site, because its Id seeds the user
                // GUID.
                if (!context.InputParameters.Contains("Target") || context.InputParameters["Target"] as EntityReference == null)
                {
                    throw new InvalidPluginExecutionException("Target WordPress Site entity is missing.");
                }

                EntityReference wordpressSite = context.InputParameters["Target"] as EntityReference;

                if (!context.InputParameters.TryGetValue("UserID", out int userId))
                {
                    throw new InvalidPluginExecutionException("UserID is missing or invalid.");
                }

                tracer.Trace($@"Parameters. Target: {wordpressSite.Id},{wordpressSite.LogicalName},{wordpressSite.Name}; UserID: {userId}");

                var userGUID = wordpressSite.Id.PseudoGuid(userId);

                tracer.Trace($"User GUID: {userGUID}");

                // The retrieve runs as the system user, so the caller's own read rights on the
                // user table do not decide the result.
                context.OutputParameters["User"] = service.Retrieve("quavilix_wordpressuser", userGUID, new ColumnSet(true));
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Returns only the derived user GUID, without reading any record; it uses the same derivation
    /// ConvertToUser applies before its retrieve.
    /// </summary>
    public class ConvertToUserGUID : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null);

            try
            {
                tracer.Trace("ConvertToUserGUID plugin started");

                if (!context.InputParameters.Contains("Target") || context.InputParameters["Target"] as EntityReference == null)
                {
                    throw new InvalidPluginExecutionException("Target WordPress Site entity is missing.");
                }

                EntityReference wordpressSite = context.InputParameters["Target"] as EntityReference;

                if (!context.InputParameters.TryGetValue("UserID", out int userId))
                {
                    throw new InvalidPluginExecutionException("UserID is missing or invalid.");
                }

                tracer.Trace($@"Parameters. Target: {wordpressSite.Id},{wordpressSite.LogicalName},{wordpressSite.Name}; UserID: {userId}");

                context.OutputParameters["UserGUID"] = wordpressSite.Id.PseudoGuid(userId);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Works in the reverse direction: from a user record reference it recovers the numeric
    /// WordPress user id and the full site record.
    /// </summary>
    public class ConvertToUserIDAndSite : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = serviceFactory.CreateOrganizationService(null);

            try
            {
                tracer.Trace("ConvertToUserIDAndSite plugin started");

                if (!context.InputParameters.Contains("Target") || context.InputParameters["Target"] as EntityReference == null)
                {
                    throw new InvalidPluginExecutionException("Target WordPress user entity is missing.");
                }

                EntityReference user = context.InputParameters["Target"] as EntityReference;

                tracer.Trace($@"Parameters. Target: {user.Id},{user.LogicalName},{user.Name};");

                // The site part comes out of the user GUID itself, so the user record is never
                // read; the Delete, Retrieve and Update plugins key their site config lookups on
                // this same part.
                var idPartSite = user.Id.GetPartOfGuid();
                var userId = user.Id.FromPseudoGuid();

                tracer.Trace($@"PartIdSite: {idPartSite}, User id: {userId}");

                var config = Helper.GetSiteConfigById(idPartSite, service);

                // The config only supplies the site's id; the full site row is read so that the
                // Site output is an Entity with every column.
                var siteWordpress = service.Retrieve("quavilix_wordpresssite", config.SiteId, new ColumnSet(true));

                tracer.Trace($"Site settings: {config.SiteName}, {config.SiteUrl}");

                context.OutputParameters["UserID"] = userId;
                context.OutputParameters["Site"] = siteWordpress;
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }
    }
}

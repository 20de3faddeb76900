/*
 * Custom API handler that returns a password reset URL for one WordPress user. It takes the user
 * as an EntityReference Target and an optional SendWordPressEmail flag. The user's Id is used both
 * to find the site configuration, through GetPartOfGuid, and to request the URL from
 * WordPressUtilities. The URL is returned in the PasswordResetURL output parameter.
 */
using QuaviLix.WordPressPlugins;
using QuaviLix.WordPressPlugins.Extensions;
using QuaviLix.WordPressPlugins.Model;
using System;
using Microsoft.Xrm.Sdk;

namespace QuaviLix.VirtualEntityWordpressUsers.CustomApi {
	public class GeneratePasswordReset : IPlugin {
		public void Execute(IServiceProvider serviceProvider) {
			var tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
			var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

			// Passing null as the user id creates a service that runs as the system user rather
			// than the caller.
			var serviceProxy = factory.CreateOrganizationService(null);

			try {
				tracing.Trace("GeneratePasswordReset plugin started");

				// This check fails both when Target is absent and when it is not an
				// EntityReference.
				if (!context.InputParameters.Contains("Target") || !(context.InputParameters["Target"] is EntityReference userEntity))
					throw new InvalidPluginExecutionException("Target WordPress user entity is missing.");

				// An omitted flag counts as false.
				if (!context.InputParameters.TryGetValue("SendWordPressEmail", out bool sendWordPressEmail))
					sendWordPressEmail = false;

				tracing.Trace($"Parameters. Target: {userEntity.Id},{userEntity.LogicalName},{userEntity.Name};" +
				              $"SendWordPressEmail: {sendWordPressEmail}");

				// GetPartOfGuid derives the site lookup key from the user's Id, so the reference
				// must carry a site-specific Id.
				var partIdSite = userEntity.Id.GetPartOfGuid();
				tracing.Trace("PartIdSite: " + partIdSite);

				var siteConfig = Helper.GetSiteConfigById(partIdSite, serviceProxy);
				tracing.Trace($"Settings: {siteConfig.SiteName}, {siteConfig.SiteUrl}");

				var utilities = new WordPressUtilities(siteConfig, tracing, serviceProxy);
				var resetUrl = utilities.GeneratePasswordResetUrl(userEntity.Id, sendWordPressEmail);
				tracing.Trace("Generated password reset url");

				// Any failure before this point leaves the output unset and raises
				// InvalidPluginExecutionException instead.
				context.OutputParameters["PasswordResetURL"] = resetUrl;
			}
			catch (Exception e) {
				throw new InvalidPluginExecutionException(e.Message, e);
			}
		}
	}
}

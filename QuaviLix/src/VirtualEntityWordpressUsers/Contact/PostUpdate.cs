/*
 * After a contact update, this plugin links the WordPress user named in
 * quavilix_wordpress_username to the contact. It follows the same path as the create step: it
 * loads the default site, looks up users by the username, requires exactly one match, sets
 * quavilix_contact and updates that user. Nested runs, an empty username and a missing default
 * site all exit without changes.
 */
using QuaviLix.WordPressPlugins;
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviLix.WordPressPlugins.Model;
using Microsoft.Xrm.Sdk;

namespace QuaviLix.VirtualEntityWordpressUsers.Contact {
	public class PostUpdate : IPlugin {
		public void Execute(IServiceProvider serviceProvider) {
			var tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
			var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
			var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

			var service = factory.CreateOrganizationService(context.UserId);

			if (context.Depth > 1) {
				return;
			}

			try {
				var entity = (Entity)context.InputParameters["Target"];

				// An update Target carries only the changed attributes, so this branch runs only
				// when the username was part of this update.
				if (entity.Contains("quavilix_wordpress_username")) {
					var username = entity.GetAttributeValue<string>("quavilix_wordpress_username");

					if (string.IsNullOrEmpty(username)) {
						return;
					}

					var siteConfig = Helper.GetDefaultSiteConfig(service);

					if (siteConfig == null) {
						return;
					}

					var utilities = new WordPressUtilities(siteConfig, tracing, service);
					List<Entity> userList = utilities.GetUsersByDefaultFilter(username);


					// A null list, no match or several matches all throw below.
					if (userList != null && userList.Any() && userList.Count == 1) {
						var user = userList.FirstOrDefault();

						user["quavilix_contact"] = entity.ToEntityReference();

						utilities.UpdateUser(user);
					}
					else {
						tracing.Trace($"UserList: count = {userList?.Count}");
						throw new KeyNotFoundException($"WordPress user '{username}' not found");
					}
				}
			} catch (Exception e) {
				// The stack trace is not traced here; only the message and the inner exception
				// reach the caller.
				throw new InvalidPluginExecutionException(e.Message, e);
			}
		}
	}
}

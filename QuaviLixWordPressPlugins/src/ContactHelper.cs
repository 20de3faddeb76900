using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using QuaviLix.WordPressPlugins.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviLix.WordPressPlugins
{
	public static class ContactHelper
	{
		/// <summary>
		/// Searches for all records with the given WP user ID in it's quavilix_wordpressuserid field.
		/// </summary>
		/// <param name="wpUserId"></param>
		/// <param name="service"></param>
		/// <returns></returns>
		public static List<Entity> FindContactWithWpUser(Guid wpUserId, IOrganizationService service)
		{
			//Search contact object, since it is always available
			QueryExpression contactQuery = new QueryExpression("contact")
			{
				Criteria = new FilterExpression
				{
					Conditions =
					{
						new ConditionExpression("quavilix_wordpressuserid", ConditionOperator.Equal, wpUserId.ToString("D"))
					}
				}
			};
			// Not limited to one result; every contact carrying the ID is returned, all columns
			// included.
			var resultSet = service.RetrieveMultiple(contactQuery);
			return resultSet.Entities.ToList();
		}

		/// <summary>
		/// Updates the contact with the user ID and user name retrieved from WordPress
		/// </summary>
		/// <param name="service"></param>
		/// <param name="wpUser"></param>
		/// <param name="siteConfig"></param>
		/// <param name="tracingService"></param>
		public static void UpdateContactPseudoLookup(IOrganizationService service, Entity wpUser, UserVirtualEntitySecureConfig siteConfig, ITracingService tracingService)
		{
			// Nothing happens when the attribute is absent; present with a null value, previous
			// links are only cleared.
			if (wpUser.Contains("quavilix_contact"))
			{
				if (wpUser.TryGetAttributeValue<EntityReference>("quavilix_contact", out EntityReference contact))
				{
					// Old links are cleared before the new contact is written, so the user ends up
					// linked to only this contact, even if it was linked before.
					ClearFieldInPreviousContact(wpUser.Id, service);
					//Use the quavilix_name from the response if we have it (such as in a AssociateUser singleton or a create),
					//Otherwise use WordPress to get the quavilix_name of the user.
					string quavilix_name = wpUser.GetAttributeValue<string>("quavilix_name");
					// When the name is absent from the supplied record, an extra call fetches it
					// through WordPressUtilities.
					if (string.IsNullOrEmpty(quavilix_name))
					{
						WordPressUtilities wpUtilities = new WordPressUtilities(siteConfig, tracingService, service);
						var getResult = wpUtilities.GetUser(wpUser.Id);
						quavilix_name = getResult.GetAttributeValue<string>("quavilix_name");
					}
					// The ID is stored in "D" form so it matches the string the lookup query
					// compares against.
					Entity toUpdate = new Entity(contact.LogicalName, contact.Id)
					{
						["quavilix_wordpressuserid"] = wpUser.Id.ToString("D"),
						["quavilix_wordpressusername"] = quavilix_name
					};
					service.Update(toUpdate);
				}
				else
				{
					//No contact is associated - clear the field from previous possible contact
					ClearFieldInPreviousContact(wpUser.Id, service);
				}
			}
		}


		/// <summary>
		/// Clear the user ID and name data from previously associated contact records.
		/// </summary>
		/// <param name="wpUserId"></param>
		/// <param name="service"></param>
		public static void ClearFieldInPreviousContact(Guid wpUserId, IOrganizationService service)
		{
			//To avoid issues with multiple contacts associated to a WordPress user, clear the field
			//from what contacts may have been associated previously
			var previousContacts = FindContactWithWpUser(wpUserId, service);
			// Each returned contact is written back whole with the two fields nulled, one update
			// per contact.
			foreach (Entity c in previousContacts)
			{
				c["quavilix_wordpressuserid"] = null;
				c["quavilix_wordpressusername"] = null;
				//null is needed instead of empty string, since users might visually clear the field
				service.Update(c);
			}
		}
	}
}

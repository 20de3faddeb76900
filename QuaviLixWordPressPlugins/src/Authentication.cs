/*
 * Handles sign-in checks for external site users against contact records through the organization
 * service. The string entry points parse a JSON request with Helper.FromJson, check its required
 * field, call the typed overload and return that result as JSON through Helper.ToJson.
 * AuthorizeUser finds the contact by username or by reference and refuses it unless its status
 * code is 1 and its login-enabled flag is true. RetrieveUser skips the flag check, and
 * AssociateUser creates a contact holding only the username when none matches. Each success
 * returns a contact reference named with the contact's fullname.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins
{
	/// <summary>
	/// Class for object AuthorizeUserRequest.
	/// </summary>
	[DataContract]
	public class AuthorizeUserRequest
	{
		/// <summary>
		/// Serialized as "username"; when it is non-empty, the typed AuthorizeUser looks the
		/// contact up by this value and ignores ContactRef.
		/// </summary>
		[DataMember(Name = "username")]
		public string UserName;
		/// <summary>
		/// Serialized as "reference"; used only when UserName is null or empty, and then its Id
		/// must not be Guid.Empty.
		/// </summary>
		[DataMember(Name = "reference")]
		public EntityReference ContactRef;
		[DataMember(Name = "wpuserid")]
		public Guid? WpUserId { get; set; }
	}

	/// <summary>
	/// Class for object AuthorizeUserResponse.
	/// </summary>
	[DataContract]
	public class AuthorizeUserResponse
	{
		/// <summary>
		/// Contact reference whose Name carries the contact's fullname.
		/// </summary>
		[DataMember(Name = "record")]
		public EntityReference Record;
		/// <summary>
		/// AuthorizeUser sets this to null, so no roles come back from that path.
		/// </summary>
		[DataMember(Name = "roles")]
		public List<string> Roles;
	}

	/// <summary>
	/// Class for AssociateUserRequest.
	/// </summary>
	[DataContract]
	public class AssociateUserRequest
	{
		[DataMember(Name = "username")]
		public string username;
	}

	/// <summary>
	/// Class for AssociateUserResponse.
	/// </summary>
	[DataContract]
	public class AssociateUserResponse
	{
		[DataMember(Name = "record")]
		public EntityReference Record;
		/// <summary>
		/// True only when AssociateUser had to create the contact because no record matched the
		/// username.
		/// </summary>
		[DataMember(Name = "isNewRecord")]
		public bool IsNewRecord;
	}

	/// <summary>
	/// Class for RetrieveUserRequest.
	/// </summary>
	[DataContract]
	public class RetrieveUserRequest
	{
		[DataMember(Name = "username")]
		public String username;
	}

	/// <summary>
	/// Class for RetrieveUserResponse.
	/// </summary>
	[DataContract]
	public class RetrieveUserResponse
	{
		[DataMember(Name = "record")]
		public EntityReference Record;
	}

	/// <summary>
	/// Each string overload parses its JSON and delegates to a typed overload of the same name,
	/// which does the lookup and checks.
	/// </summary>
	internal static class Authentication
	{
		/// <summary>
		/// Requires a non-blank username, so a request holding only a contact reference is refused
		/// here and must go through AuthorizeUserRef.
		/// </summary>
		internal static String AuthorizeUser(IOrganizationService crmService, String request, ITracingService tracingService = null)
		{
			if (tracingService != null) tracingService.Trace("AuthorizeUser request: " + request);

			AuthorizeUserRequest aur = Helper.FromJson<AuthorizeUserRequest>(request);
			if (String.IsNullOrWhiteSpace(aur.UserName))
			{
				if (tracingService != null) tracingService.Trace("Missing username");
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter, "Username");
			}

			return Helper.ToJson(AuthorizeUser(crmService, aur, tracingService));
		}

		/// <summary>
		/// Requires a contact reference with a non-empty Id, yet if the JSON also carries a
		/// username, the typed overload matches on the username instead.
		/// </summary>
		internal static String AuthorizeUserRef(IOrganizationService crmService, String request, ITracingService tracingService = null)
		{
			if (tracingService != null) tracingService.Trace("AuthorizeUserRef request: " + request);

			AuthorizeUserRequest aur = Helper.FromJson<AuthorizeUserRequest>(request);

			if (aur.ContactRef == null || aur.ContactRef.Id == Guid.Empty)
			{
				if (tracingService != null) tracingService.Trace($"Missing required parameter: {(aur.ContactRef == null ? "ContactRef" : (object)aur.ContactRef.Id)}");
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter, "ContactRef");
			}

			return Helper.ToJson(AuthorizeUser(crmService, aur, tracingService));
		}

		/// <summary>
		/// Username takes precedence over ContactRef, and an empty string counts as absent, so a
		/// request with "username":"" and a valid "reference" falls through to the reference
		/// lookup.
		/// </summary>
		internal static AuthorizeUserResponse AuthorizeUser(IOrganizationService crmService, AuthorizeUserRequest aur, ITracingService tracingService = null)
		{
			Entity contact = null;
			if (!String.IsNullOrEmpty(aur.UserName))
			{
				if (tracingService != null) tracingService.Trace("Authorizing by username " + aur.UserName);
				// The null check below treats a null result here as no contact with that username
				// and raises RecordNotFoundException.
				contact = Helper.SafeRetrieve(crmService, Contact.EntityLogicalName, "quavilix_wordpress_username", aur.UserName, new ColumnSet("fullname", "statuscode", "quavilix_wordpress_loginenabled"));
			}
			else if (aur.ContactRef != null && aur.ContactRef.Id != Guid.Empty)
			{
				if (tracingService != null) tracingService.Trace($"Authorizing by contact {aur.ContactRef.Id}");
				// Reads the same columns as the username path, so the checks below apply
				// identically either way.
				contact = Helper.SafeRetrieve(crmService, Contact.EntityLogicalName, aur.ContactRef.Id, new ColumnSet("fullname", "statuscode", "quavilix_wordpress_loginenabled"));
			}
			else
			{
				if (tracingService != null) tracingService.Trace("Binding information (username or contact ref) is missing from the AuthorizeUser request");
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter, "Username and Contact");
			}


			if (contact == null)
			{
				if (tracingService != null) tracingService.Trace("Login failed: contact not found.");
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.LoginNotFound, aur.UserName);
			}

			// Only status code 1 passes; any other value is refused as inactive before the login
			// flag is even read.
			if (contact.GetAttributeValue<OptionSetValue>("statuscode").Value != 1)
			{
				if (tracingService != null) tracingService.Trace("Login failed: contact inactive.");
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InactiveContactException, Messages.LoginInactive, aur.UserName);
			}

			// A missing flag counts as false, so a contact that never had login enabled is
			// refused.
			if (!contact.GetAttributeValue<Boolean?>("quavilix_wordpress_loginenabled").GetValueOrDefault(false))
			{
				if (tracingService != null) tracingService.Trace("Login failed: login disabled.");
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.LoginDisabledException, Messages.LoginDisabled, aur.UserName);
			}

			if (tracingService != null) tracingService.Trace($"Returning contact {contact.Id}, name {contact.GetAttributeValue<String>("fullname")}, roles (none)");

			// Roles is left null rather than set to an empty list.
			return new AuthorizeUserResponse()
			{
				Record = new EntityReference("contact", contact.Id)
				{
					Name = contact.GetAttributeValue<String>("fullname")
				},
				Roles = null
			};
		}

		internal static string RetrieveUser(IOrganizationService crmService, string request, ITracingService tracingService = null)
		{
			if (tracingService != null) tracingService.Trace("Retrieve user: " + request);

			var ret = Helper.FromJson<RetrieveUserRequest>(request);

			var retrieveUserResponse = Helper.ToJson(RetrieveUser(crmService, ret));

			if (tracingService != null) tracingService.Trace("Retrieve user response: " + retrieveUserResponse);

			return retrieveUserResponse;
		}

		/// <summary>
		/// Uses the same lookup and status check as AuthorizeUser by username but skips the
		/// login-enabled flag, and every failure here is raised as InvalidArgumentException.
		/// </summary>
		internal static RetrieveUserResponse RetrieveUser(IOrganizationService crmService, RetrieveUserRequest rur)
		{
			if (String.IsNullOrWhiteSpace(rur.username)) throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter, "Username");

			var contact = Helper.SafeRetrieve(crmService, Contact.EntityLogicalName, "quavilix_wordpress_username", rur.username, new ColumnSet("fullname", "statuscode"));

			if (contact == null)
			{
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.LoginNotFound, rur.username);
			}

			if (contact.GetAttributeValue<OptionSetValue>("statuscode").Value != 1)
			{
				throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.LoginInactive, rur.username);
			}

			return new RetrieveUserResponse()
			{
				Record = new EntityReference("contact", contact.Id)
				{
					Name = contact.GetAttributeValue<String>("fullname")
				}
			};
		}

		/// <summary>
		/// Unlike the other entry points, this one takes no tracing service and writes no trace.
		/// </summary>
		internal static String AssociateUser(IOrganizationService crmService, String request)
		{
			AssociateUserRequest aur = Helper.FromJson<AssociateUserRequest>(request);
			return Helper.ToJson(AssociateUser(crmService, aur));
		}

		internal static AssociateUserResponse AssociateUser(IOrganizationService crmService, AssociateUserRequest aur)
		{
			if (String.IsNullOrWhiteSpace(aur.username)) throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.MissingParameter, "Username");

			// Only fullname and statuscode are read, and for an existing contact the response's
			// Name comes from this fetch.
			Entity contact = Helper.SafeRetrieve(crmService, Contact.EntityLogicalName, "quavilix_wordpress_username", aur.username, new ColumnSet("fullname", "statuscode"));

			Boolean isNewRecord = false;

			if (contact != null)
			{
				if (contact.GetAttributeValue<OptionSetValue>("statuscode").Value != 1)
				{
					throw Helper.PluginException(OperationStatus.Failed, ExceptionCode.InvalidArgumentException, Messages.LoginInactive, aur.username);
				}
			}
			else
			{
				// The new contact holds only the username, so fullname is absent and the
				// response's Name is null for created records.
				contact = new Entity(Contact.EntityLogicalName);
				contact["quavilix_wordpress_username"] = aur.username;
				// Create returns the new Id, which is stored on the entity so the response
				// reference points at the created record.
				contact.Id = crmService.Create(contact);
				isNewRecord = true;
			}


			return new AssociateUserResponse()
			{
				Record = new EntityReference("contact", contact.Id)
				{
					Name = contact.GetAttributeValue<String>("fullname")
				},
				IsNewRecord = isNewRecord
			};
		}

	}
}

/*
 * Checks the four static Authentication calls against contacts in a TestHost's service. Each call
 * takes a JSON body and answers JSON whose record holds the contact's Id and Name, or throws, and
 * TestHost.Code reads the numeric code of that failure. The constructor seeds four contacts that
 * every test relies on: ann and bob with login enabled, carl with it disabled, and dora enabled
 * but moved out of state 0. xUnit builds a new instance, and so a new host, for each test, and
 * Dispose releases it.
 */
using System;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuaviLix.WordPressPlugins.Tests
{
	/// <summary>
	/// Jobs 28 to 31, behind the licence check: sign-in of site users as contacts.
	/// </summary>
	public class AuthenticationTests : IDisposable
	{
		readonly TestHost host = new TestHost();
		readonly Guid ann;
		readonly Guid bob;

		public AuthenticationTests()
		{
			ann = Contact("ann", "Ann Smith", loginEnabled: true);
			bob = Contact("bob", "Bob Brown", loginEnabled: true);
			Contact("carl", "Carl Jones", loginEnabled: false);
			var dora = Contact("dora", "Dora Gray", loginEnabled: true);
			// Moves dora to state 1 so that she has login enabled but is not active; the calls
			// below refuse her even though her username exists.
			host.Service.Update(new Entity("contact", dora) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
		}

		public void Dispose() => host.Dispose();

		/// <summary>
		/// Creates a contact with the username and login flag that the Authentication calls look
		/// contacts up by, and returns its id.
		/// </summary>
		Guid Contact(string username, string fullName, bool loginEnabled) =>
			host.Service.Create(new Entity("contact") { ["fullname"] = fullName, ["quavilix_wordpress_username"] = username, ["quavilix_wordpress_loginenabled"] = loginEnabled });

		[Fact]
		public void AuthorizeUserSignsInAnActiveContactWithLoginEnabled()
		{
			var record = JObject.Parse(Authentication.AuthorizeUser(host.Service, "{\"username\":\"ann\"}"))["record"];
			Assert.Equal(ann, (Guid)record["Id"]);
			Assert.Equal("Ann Smith", (string)record["Name"]);
			Assert.Equal(bob, (Guid)JObject.Parse(Authentication.AuthorizeUser(host.Service, "{\"username\":\"bob\"}"))["record"]["Id"]);

			// The failures map to distinct codes: a blank username gives 763010005, an unknown one
			// 763010003, the inactive dora 763010006 and the login-disabled carl 763010007.
			Assert.Equal(763010005, TestHost.Code(() => Authentication.AuthorizeUser(host.Service, "{\"username\":\" \"}")));
			Assert.Equal(763010003, TestHost.Code(() => Authentication.AuthorizeUser(host.Service, "{\"username\":\"nobody\"}")));
			Assert.Equal(763010006, TestHost.Code(() => Authentication.AuthorizeUser(host.Service, "{\"username\":\"dora\"}")));
			Assert.Equal(763010007, TestHost.Code(() => Authentication.AuthorizeUser(host.Service, "{\"username\":\"carl\"}")));
		}

		[Fact]
		public void AuthorizeUserRefSignsInTheReferencedContact()
		{
			var record = JObject.Parse(Authentication.AuthorizeUserRef(host.Service, $"{{\"reference\":{{\"Id\":\"{bob}\",\"LogicalName\":\"contact\"}}}}"))["record"];
			Assert.Equal(bob, (Guid)record["Id"]);
			Assert.Equal("Bob Brown", (string)record["Name"]);

			// A body that has a username but no reference fails with the blank-input code; a
			// reference to an id with no contact fails with the not-found code.
			Assert.Equal(763010005, TestHost.Code(() => Authentication.AuthorizeUserRef(host.Service, "{\"username\":\"ann\"}")));
			Assert.Equal(763010003, TestHost.Code(() => Authentication.AuthorizeUserRef(host.Service, $"{{\"reference\":{{\"Id\":\"{Guid.NewGuid()}\",\"LogicalName\":\"contact\"}}}}")));
		}

		[Fact]
		public void AssociateUserFindsOrCreatesTheContactOfAUsername()
		{
			var existing = JObject.Parse(Authentication.AssociateUser(host.Service, "{\"username\":\"ann\"}"));
			Assert.Equal(ann, (Guid)existing["record"]["Id"]);
			// ann already has a contact, so her record comes back with isNewRecord false.
			Assert.False((bool)existing["isNewRecord"]);

			var created = JObject.Parse(Authentication.AssociateUser(host.Service, "{\"username\":\"erin\"}"));
			Assert.True((bool)created["isNewRecord"]);
			// Reads the new contact back to prove it was stored with the given username, not only
			// reported.
			var contact = host.Service.Retrieve("contact", (Guid)created["record"]["Id"], new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
			Assert.Equal("erin", contact["quavilix_wordpress_username"]);

			// The inactive dora and a body with no username both fail with 763010005.
			Assert.Equal(763010005, TestHost.Code(() => Authentication.AssociateUser(host.Service, "{\"username\":\"dora\"}")));
			Assert.Equal(763010005, TestHost.Code(() => Authentication.AssociateUser(host.Service, "{}")));
		}

		[Fact]
		public void RetrieveUserFindsAnActiveContactEvenWithLoginDisabled()
		{
			// Unlike AuthorizeUser, RetrieveUser gives back carl although his login is disabled.
			Assert.Equal("Carl Jones", (string)JObject.Parse(Authentication.RetrieveUser(host.Service, "{\"username\":\"carl\"}"))["record"]["Name"]);
			Assert.Equal(ann, (Guid)JObject.Parse(Authentication.RetrieveUser(host.Service, "{\"username\":\"ann\"}"))["record"]["Id"]);

			// Here an inactive contact and an unknown username share the code 763010005, where
			// AuthorizeUser tells them apart.
			Assert.Equal(763010005, TestHost.Code(() => Authentication.RetrieveUser(host.Service, "{\"username\":\"dora\"}")));
			Assert.Equal(763010005, TestHost.Code(() => Authentication.RetrieveUser(host.Service, "{\"username\":\"nobody\"}")));
		}
	}
}

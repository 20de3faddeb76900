/*
 * Drives the custom APIs and the contact steps end to end through a TestHost, which holds a
 * Dataverse service, a WordPressSite stub at host.Site and, for each test, one default site
 * record. Each test calls host.Execute with a message name and named parameters, then checks the
 * response values and the stub's state, such as its users' meta and its sent reset e-mails.
 * TestHost.Fails catches the exception that a refused call throws, so that its message can be
 * checked. Site user numbers become quavilix_wordpressuser record ids through PseudoGuid of the
 * site id.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;
using QuaviLix.WordPressPlugins.Extensions;
using Xunit;

namespace QuaviLix.WordPressPlugins.Tests
{
	/// <summary>
	/// Jobs 8 to 15: the custom APIs and the contact steps, through the host.
	/// </summary>
	public class CustomApiTests : IDisposable
	{
		readonly TestHost host = new TestHost();
		readonly Guid site;
		readonly int ann;
		readonly int bob;

		public CustomApiTests()
		{
			site = host.CreateSite(isDefault: true);
			ann = host.AddUser("ann");
			bob = host.AddUser("bob");
		}

		public void Dispose() => host.Dispose();

		/// <summary>
		/// The record id is the default site's id turned by PseudoGuid with the user's number, so
		/// User(bob) names bob on that site.
		/// </summary>
		EntityReference User(int number) => new EntityReference("quavilix_wordpressuser", site.PseudoGuid(number));

		EntityReference Site => new EntityReference("quavilix_wordpresssite", site);

		[Fact]
		public void GeneratePasswordResetGivesTheLinkOrHasTheSiteSendTheEmail()
		{
			var link = (string)host.Execute("quavilix_GeneratePasswordReset", ("Target", User(ann)))["PasswordResetURL"];
			Assert.StartsWith(host.Site.Url + "/wp-login.php?action=rp", link);
			Assert.Contains("login=ann", link);
			// Without SendWordPressEmail only the link is fetched; the stub records an e-mail only
			// for a POST to its reset_password route.
			Assert.Empty(host.Site.ResetEmailsSent);

			// With SendWordPressEmail set, the call must reach the stub's reset_password POST,
			// which is what adds bob's id to ResetEmailsSent.
			host.Execute("quavilix_GeneratePasswordReset", ("Target", User(bob)), ("SendWordPressEmail", true));
			Assert.Equal(new[] { bob }, host.Site.ResetEmailsSent);

			Assert.Contains("Target WordPress user entity is missing.", TestHost.Fails(() => host.Execute("quavilix_GeneratePasswordReset")).Message);
			// User 99 was never added, so the stub answers 404 and the call fails.
			TestHost.Fails(() => host.Execute("quavilix_GeneratePasswordReset", ("Target", User(99))));
		}

		[Fact]
		public void GetRoleListAnswersTheSiteRolesAsJson()
		{
			var roles = JArray.Parse((string)host.Execute("quavilix_GetRoleList", ("SiteId", site.ToString()))["Response"]);
			Assert.Equal(host.Site.Roles.Select(r => (string)r["name"]), roles.Select(r => (string)r["name"]));
			// The roles keep the stub's order, whose first entry is Administrator.
			Assert.Equal("Administrator", (string)roles[0]["label"]);

			// Without SiteId no site can be chosen, so the call fails.
			TestHost.Fails(() => host.Execute("quavilix_GetRoleList"));
		}

		[Fact]
		public void ConvertToEntityTurnsSiteUserJsonIntoWebApiRecordJson()
		{
			var data = "{\"id\":7,\"username\":\"gina\",\"email\":\"gina@example.test\",\"roles\":[\"author\"],\"meta\":{\"icds_locale\":\"en_GB\",\"icds_timezone\":\"America/New_York\"}}";
			// The Site parameter ends with a slash, yet it still names the default site.
			var record = JObject.Parse((string)host.Execute("quavilix_ConvertToEntity", ("Data", data), ("Site", host.Site.Url + "/"))["Response"]);

			// The record id is PseudoGuid of the site id with the user's id 7, while
			// quavilix_userid keeps that id as the text "7".
			Assert.Equal(site.PseudoGuid(7).ToString(), (string)record["quavilix_wordpressuserid"]);
			Assert.Equal("gina", (string)record["quavilix_username"]);
			Assert.Equal("7", (string)record["quavilix_userid"]);
			// The locale and time-zone meta are turned into option values, so en_GB must give
			// 763010001 and America/New_York must give 35.
			Assert.Equal(763010001, (int)record["quavilix_locale"]);
			Assert.Equal(35, (int)record["quavilix_timezone"]);
			Assert.Equal($"/quavilix_wordpresssites({site})", (string)record["quavilix_Site@odata.bind"]);
			Assert.Equal("Microsoft.Dynamics.CRM.quavilix_wordpressuser", (string)record["@odata.type"]);

			Assert.Contains("No connected sites found", TestHost.Fails(() => host.Execute("quavilix_ConvertToEntity", ("Data", data), ("Site", "http://unknown.test"))).Message);
			// A URL that only part of a site's URL matches names no site.
			Assert.Contains("No connected sites found", TestHost.Fails(() => host.Execute("quavilix_ConvertToEntity", ("Data", data), ("Site", "http://127.0.0.1"))).Message);
		}

		[Fact]
		public void ConvertToUserReadsTheFullRecord()
		{
			// ConvertToUser answers a full Entity whose Id is the record id of bob on the site.
			var user = (Entity)host.Execute("quavilix_ConvertToUser", ("Target", Site), ("UserID", bob))["User"];
			Assert.Equal(site.PseudoGuid(bob), user.Id);
			Assert.Equal("bob", user["quavilix_username"]);

			Assert.Contains("UserID is missing or invalid.", TestHost.Fails(() => host.Execute("quavilix_ConvertToUser", ("Target", Site))).Message);
		}

		[Fact]
		public void ConvertToUserGuidGivesTheRecordId()
		{
			Assert.Equal(site.PseudoGuid(ann), host.Execute("quavilix_ConvertToUserGUID", ("Target", Site), ("UserID", ann))["UserGUID"]);
			Assert.Equal(site.PseudoGuid(bob), host.Execute("quavilix_ConvertToUserGUID", ("Target", Site), ("UserID", bob))["UserGUID"]);

			Assert.Contains("Target WordPress Site entity is missing.", TestHost.Fails(() => host.Execute("quavilix_ConvertToUserGUID", ("UserID", ann))).Message);
		}

		[Fact]
		public void ConvertToUserIdAndSiteGivesTheNumberAndTheSiteRecord()
		{
			var other = host.CreateSite("Other site", url: "http://127.0.0.1:1");
			// No user 42 was added, so UserID and Site can come only from the record id: its site
			// part picks the other site record and its number part gives 42.
			var response = host.Execute("quavilix_ConvertToUserIDAndSite", ("Target", new EntityReference("quavilix_wordpressuser", other.PseudoGuid(42))));
			Assert.Equal(42, response["UserID"]);
			Assert.Equal("Other site", ((Entity)response["Site"])["quavilix_name"]);
			Assert.Equal(bob, host.Execute("quavilix_ConvertToUserIDAndSite", ("Target", User(bob)))["UserID"]);

			Assert.Contains("Target WordPress user entity is missing.", TestHost.Fails(() => host.Execute("quavilix_ConvertToUserIDAndSite")).Message);
		}

		[Fact]
		public void ANewContactIsLinkedToTheSiteUserWithItsUsername()
		{
			// Sets the default site to read users by POST; the trace check below confirms that the
			// contact step follows this setting.
			host.Service.Update(new Entity("quavilix_wordpresssite", site) { ["quavilix_usepostinretrieverequest"] = true });
			var contact = host.Service.Create(new Entity("contact") { ["fullname"] = "Bob Brown", ["quavilix_wordpress_username"] = "bob" });
			// The stub stores the binding as an object in the user's meta, and the contact's id is
			// read from its Id.
			Assert.Equal(contact.ToString(), (string)host.Site.User(bob)["meta"]["icds_binding_ref"]["Id"]);
			// The default site's choice to read a user by POST holds.
			Assert.Contains(host.Dataverse.Traces, line => line.Contains("usePost: True"));
			// ann was not touched, so she has no binding.
			Assert.Null(host.Site.User(ann)["meta"]["icds_binding_ref"]);

			// A username that matches no site user fails the create, and no contact is left.
			host.AddUser("anna");
			Assert.Contains("not found", TestHost.Fails(() => host.Service.Create(new Entity("contact") { ["quavilix_wordpress_username"] = "nobody" })).Message);
			TestHost.Fails(() => host.Service.Create(new Entity("contact") { ["quavilix_wordpress_username"] = "ann" }));
			// Only the Bob Brown contact remains, which shows that neither failed create stored a
			// contact.
			Assert.Single(host.Service.RetrieveMultiple(new Microsoft.Xrm.Sdk.Query.QueryExpression("contact")).Entities);
		}

		[Fact]
		public void AnUpdatedContactIsLinkedToTheSiteUserWithItsUsername()
		{
			var contact = host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Smith" });
			host.Service.Update(new Entity("contact", contact) { ["quavilix_wordpress_username"] = "ann" });
			Assert.Equal(contact.ToString(), (string)host.Site.User(ann)["meta"]["icds_binding_ref"]["Id"]);

			// A username that matches two site users fails the update, and the contact keeps its username.
			host.AddUser("bobby");
			TestHost.Fails(() => host.Service.Update(new Entity("contact", contact) { ["quavilix_wordpress_username"] = "bob" }));
			// The failed update leaves the stored username as ann.
			Assert.Equal("ann", host.Service.Retrieve("contact", contact, new Microsoft.Xrm.Sdk.Query.ColumnSet(true))["quavilix_wordpress_username"]);
		}
	}
}

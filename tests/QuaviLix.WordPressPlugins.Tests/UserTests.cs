/*
 * Exercises the plug-ins behind the quavilix_wordpressuser table, whose records are the users
 * stored on a WordPress site. A record id is site.PseudoGuid(user number), and FromPseudoGuid
 * recovers the number. Each test starts with a default site, a contact and two site users. Ann's
 * meta binds her to the contact and sets a locale and time zone; bob has only a first name set
 * directly on the site. The tests then retrieve, query, create, update and delete records through
 * host.Service, and check both the returned record and the user stored on the site.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using QuaviLix.WordPressPlugins.Extensions;
using Xunit;

namespace QuaviLix.WordPressPlugins.Tests
{
	/// <summary>
	/// Jobs 1 to 7: the data provider of quavilix_wordpressuser and its external messages, through the host.
	/// </summary>
	public class UserTests : IDisposable
	{
		readonly TestHost host = new TestHost();
		/// <summary>
		/// These hold the site record id, the contact id, and the numbers the site gave ann and
		/// bob. The numbers are turned into record ids with PseudoGuid.
		/// </summary>
		readonly Guid site;
		readonly Guid contact;
		readonly int ann;
		readonly int bob;

		public UserTests()
		{
			// The site is the default, so queries with no site condition are sent to it.
			site = host.CreateSite(isDefault: true);
			contact = host.Service.Create(new Entity("contact") { ["fullname"] = "Ann Smith" });
			// The icds_binding_ref meta object links ann to the contact. The locale and time zone
			// meta values come back as an option value and a number on the record.
			ann = host.AddUser("ann", meta: new JObject
			{
				["icds_locale"] = "de_DE",
				["icds_timezone"] = "Europe/London",
				["icds_binding"] = 1,
				["icds_binding_ref"] = new JObject { ["Id"] = contact.ToString(), ["LogicalName"] = "contact" }
			});
			bob = host.AddUser("bob");
			// The first name is written straight into the stored user, not through a record.
			host.Site.User(bob)["first_name"] = "Bob";
		}

		public void Dispose() => host.Dispose();

		/// <summary>
		/// Turns a site user number into its record id and reads every column.
		/// </summary>
		Entity Retrieve(int number) => host.Service.Retrieve("quavilix_wordpressuser", site.PseudoGuid(number), new ColumnSet(true));

		[Fact]
		public void RetrieveReadsOneSiteUserAsARecord()
		{
			var user = Retrieve(ann);
			Assert.Equal(site.PseudoGuid(ann), user.Id);
			Assert.Equal("ann", user["quavilix_username"]);
			// The site lookup points at the site record, and the contact lookup comes from the
			// binding reference in the meta.
			Assert.Equal(new EntityReference("quavilix_wordpresssite", site), user["quavilix_site"]);
			Assert.Equal(contact, user.GetAttributeValue<EntityReference>("quavilix_contact").Id);
			// The de_DE locale reads as option value 763010002, and Europe/London reads as 85.
			Assert.Equal(763010002, user.GetAttributeValue<OptionSetValue>("quavilix_locale").Value);
			Assert.Equal(85, user["quavilix_timezone"]);
			Assert.Equal("bob", Retrieve(bob)["quavilix_username"]);

			// An unknown user number faults with a message that contains 404.
			Assert.Contains("404", TestHost.Fails(() => Retrieve(99)).Message);
		}

		[Fact]
		public void RetrieveMultipleSendsAQueryExpressionToTheDefaultSite()
		{
			// Carol makes three users, and all three email addresses end in example.test.
			host.AddUser("carol");
			// With one record per page, page 2 is the second match in the requested order.
			var query = new QueryExpression("quavilix_wordpressuser") { ColumnSet = new ColumnSet("quavilix_username", "quavilix_email"), PageInfo = new PagingInfo { PageNumber = 2, Count = 1 } };
			query.Criteria.AddCondition("quavilix_email", ConditionOperator.Equal, "example.test");
			query.Criteria.AddCondition("quavilix_username", ConditionOperator.NotEqual, "bob");
			query.AddOrder("quavilix_username", OrderType.Descending);

			var users = host.Service.RetrieveMultiple(query);

			// carol and ann pass the conditions; in descending order the second page holds ann.
			Assert.Equal(new[] { "ann" }, users.Entities.Select(u => (string)u["quavilix_username"]));
			// TotalRecordCount counts every match, not just the page, and the second page of two
			// is the last.
			Assert.Equal(2, users.TotalRecordCount);
			Assert.False(users.MoreRecords);
			// Only the selected columns came from the site.
			Assert.Null(users.Entities[0].GetAttributeValue<string>("quavilix_firstname"));

			// Runs a query on usernames with the given criteria and returns the usernames found.
			string[] Names(Action<FilterExpression> criteria)
			{
				var filtered = new QueryExpression("quavilix_wordpressuser") { ColumnSet = new ColumnSet("quavilix_username") };
				criteria(filtered.Criteria);
				return host.Service.RetrieveMultiple(filtered).Entities.Select(u => (string)u["quavilix_username"]).ToArray();
			}
			// A null check on the site falls back to the default site; one on the time zone is sent to the site.
			Assert.Equal(3, Names(c => c.AddCondition("quavilix_site", ConditionOperator.NotNull)).Length);
			// Only ann has a time zone.
			Assert.Equal(new[] { "ann" }, Names(c => c.AddCondition("quavilix_timezone", ConditionOperator.NotNull)));
			// An excluded record id leaves its user out.
			Assert.Equal(new[] { "bob", "carol" }, Names(c => c.AddCondition("quavilix_wordpressuserid", ConditionOperator.NotEqual, site.PseudoGuid(ann))));
			// The first filter that names a site wins over a later one.
			var unreachable = host.CreateSite("Unreachable", url: "http://127.0.0.1:1");
			Assert.Equal(3, Names(c =>
			{
				c.AddFilter(LogicalOperator.And).AddCondition("quavilix_site", ConditionOperator.Equal, site);
				c.AddFilter(LogicalOperator.And).AddCondition("quavilix_site", ConditionOperator.Equal, unreachable);
			}).Length);
			// Removing the unreachable site leaves the default as the only site.
			host.Service.Delete("quavilix_wordpresssite", unreachable);

			// With no site at all, the data provider leaves the platform's empty collection.
			host.Service.Delete("quavilix_wordpresssite", site);
			Assert.Empty(host.Service.RetrieveMultiple(query).Entities);
		}

		[Fact]
		public void RetrieveMultipleSendsAFetchXmlQueryToTheSiteItNames()
		{
			// The other site is unreachable and is used only to make the query fail.
			var other = host.CreateSite("Other", url: "http://127.0.0.1:1");
			// The filter names the default site and asks for users with no contact, which leaves
			// out ann because she is bound to the contact.
			var fetch = $@"<fetch count='10'><entity name='quavilix_wordpressuser'><all-attributes/><order attribute='quavilix_firstname' descending='true'/>
				<filter><condition attribute='quavilix_site' operator='eq' value='{site}'/><condition attribute='quavilix_contact' operator='null'/></filter></entity></fetch>";

			var users = host.Service.RetrieveMultiple(new FetchExpression(fetch));

			Assert.Equal(new[] { "bob" }, users.Entities.Select(u => (string)u["quavilix_username"]));
			Assert.Equal("Bob", users.Entities[0]["quavilix_firstname"]);
			// The id column is filled with the same pseudo id as the record id.
			Assert.Equal(site.PseudoGuid(bob), users.Entities[0]["quavilix_wordpressuserid"]);

			// A site that can't be reached fails the query.
			TestHost.Fails(() => host.Service.RetrieveMultiple(new FetchExpression(fetch.Replace(site.ToString(), other.ToString()))));
		}

		[Fact]
		public void CreateMakesASiteUserAndFillsTheContactPseudoLookup()
		{
			// The site lookup picks the site, roles are a JSON array in a string, and the contact
			// lookup sets up the binding.
			var id = host.Service.Create(new Entity("quavilix_wordpressuser")
			{
				["quavilix_site"] = new EntityReference("quavilix_wordpresssite", site),
				["quavilix_username"] = "dave",
				["quavilix_email"] = "dave@example.test",
				["quavilix_roles"] = "[\"editor\"]",
				["quavilix_locale"] = new OptionSetValue(763010003),
				["quavilix_contact"] = new EntityReference("contact", contact)
			});

			// FromPseudoGuid gives back the number the site assigned, and encoding it again
			// reproduces the returned id.
			var number = id.FromPseudoGuid();
			Assert.Equal(site.PseudoGuid(number), id);
			var stored = host.Site.User(number);
			Assert.Equal("dave", (string)stored["username"]);
			// Option value 763010003 is stored as the fr_FR locale.
			Assert.Equal("fr_FR", (string)stored["meta"]["icds_locale"]);
			Assert.Equal(new[] { "editor" }, stored["roles"].Values<string>());
			// A password is stored even though the record carried none.
			Assert.False(string.IsNullOrEmpty((string)stored["password"]));
			Assert.Equal(contact.ToString(), (string)stored["meta"]["icds_binding_ref"]["Id"]);

			// The bound contact gets the record id in the D format, plus the username, as a text
			// pseudo-lookup.
			var linked = host.Service.Retrieve("contact", contact, new ColumnSet(true));
			Assert.Equal(id.ToString("D"), linked["quavilix_wordpressuserid"]);
			Assert.Equal("dave", linked["quavilix_wordpressusername"]);

			// Without a site lookup the create fails, even though a default site exists.
			var error = TestHost.Fails(() => host.Service.Create(new Entity("quavilix_wordpressuser") { ["quavilix_username"] = "eve", ["quavilix_email"] = "eve@example.test" }));
			Assert.Contains("Site can`t be null", error.Message);
		}

		[Fact]
		public void UpdateChangesTheSiteUserAndKeepsItsContactAndBinding()
		{
			// Only the two columns sent are changed on the site.
			host.Service.Update(new Entity("quavilix_wordpressuser", site.PseudoGuid(ann)) { ["quavilix_firstname"] = "Annie", ["quavilix_password"] = "N3w-secret" });

			var stored = host.Site.User(ann);
			Assert.Equal("Annie", (string)stored["first_name"]);
			Assert.Equal("N3w-secret", (string)stored["password"]);
			// The new password appears in no trace line.
			Assert.DoesNotContain(host.Dataverse.Traces, line => line.Contains("N3w-secret"));
			// An update that does not touch the contact keeps the existing binding.
			Assert.Equal(contact.ToString(), (string)stored["meta"]["icds_binding_ref"]["Id"]);
			Assert.Equal(1, (int)stored["meta"]["icds_binding"]);

			// A new contact gets the pseudo-lookup, and the previous contact of the user loses it.
			var other = host.Service.Create(new Entity("contact") { ["fullname"] = "Other Contact" });
			// Bob is bound to the first contact and then moved to the other, so the first contact
			// must be cleared.
			host.Service.Update(new Entity("quavilix_wordpressuser", site.PseudoGuid(bob)) { ["quavilix_contact"] = new EntityReference("contact", contact) });
			host.Service.Update(new Entity("quavilix_wordpressuser", site.PseudoGuid(bob)) { ["quavilix_contact"] = new EntityReference("contact", other) });
			Assert.Equal(other.ToString(), (string)host.Site.User(bob)["meta"]["icds_binding_ref"]["Id"]);
			Assert.Equal("bob", host.Service.Retrieve("contact", other, new ColumnSet(true))["quavilix_wordpressusername"]);
			Assert.Null(host.Service.Retrieve("contact", contact, new ColumnSet(true)).GetAttributeValue<string>("quavilix_wordpressusername"));

			// Updating a user number the site does not have faults.
			TestHost.Fails(() => host.Service.Update(new Entity("quavilix_wordpressuser", site.PseudoGuid(99)) { ["quavilix_firstname"] = "Nobody" }));
		}

		[Fact]
		public void DeleteRemovesTheSiteUser()
		{
			host.Service.Delete("quavilix_wordpressuser", site.PseudoGuid(bob));

			// Only bob is removed from the site.
			Assert.Null(host.Site.User(bob));
			Assert.NotNull(host.Site.User(ann));
			// A second delete of the same user faults.
			TestHost.Fails(() => host.Service.Delete("quavilix_wordpressuser", site.PseudoGuid(bob)));
		}

		[Fact]
		public void ExternalCreateAndUpdateTraceTheirTarget()
		{
			// Both messages write the target's username to the trace, and both fault when no
			// Target is passed.
			foreach (var message in new[] { "OnExternalCreated", "OnExternalUpdated" })
			{
				host.Execute(message, ("Target", new Entity("quavilix_wordpressuser", site.PseudoGuid(ann)) { ["quavilix_username"] = "ann-" + message }));
				Assert.Contains(host.Dataverse.Traces, line => line.Contains("ann-" + message));

				TestHost.Fails(() => host.Execute(message));
			}
		}
	}
}

/*
 * Checks the static Views and Forms lookups that sit behind the licence check. Each test calls
 * them directly with a JSON request string and parses the JSON answer, or reads a failure's code
 * with TestHost.Code. The constructor seeds system views (savedquery), one of them with component
 * state 2, and personal views (userquery). It also seeds forms of types 2, 7 and 0, so each test
 * can check which records are found, preferred or left out.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuaviLix.WordPressPlugins.Tests
{
	/// <summary>
	/// Jobs 24 to 27, behind the licence check: views and forms of the host's records.
	/// </summary>
	public class ViewsAndFormsTests : IDisposable
	{
		readonly TestHost host = new TestHost();
		readonly Guid activeContacts;
		readonly Guid myContacts;
		readonly Guid contactForm;

		public ViewsAndFormsTests()
		{
			// The system and personal views share the name Active Contacts, so lookups by name
			// have to choose between them.
			activeContacts = View("savedquery", "Active Contacts", "contact");
			View("savedquery", "All Sites", "quavilix_wordpresssite");
			// Component state 2 makes this view one the lookups leave out.
			View("savedquery", "Hidden Contacts", "contact", componentState: 2);
			myContacts = View("userquery", "My Contacts", "contact");
			View("userquery", "Active Contacts", "contact");
			contactForm = Form("Contact", "contact", 2);
			Form("Quick Contact", "contact", 7);
			Form("Site", "quavilix_wordpresssite", 2);
			// The type 0 form is one the form lookups leave out.
			Form("Dashboard", "contact", 0);
		}

		public void Dispose() => host.Dispose();

		/// <summary>
		/// Component state is written only for system views; personal views get none.
		/// </summary>
		Guid View(string entity, string name, string returnedType, int componentState = 0)
		{
			var view = new Entity(entity) { ["name"] = name, ["returnedtypecode"] = returnedType, ["querytype"] = 0, ["fetchxml"] = $"<fetch><entity name='{returnedType}'/></fetch>", ["layoutxml"] = "<grid/>" };
			if (entity == "savedquery") view["componentstate"] = new OptionSetValue(componentState);
			return host.Service.Create(view);
		}

		Guid Form(string name, string entity, int type) =>
			host.Service.Create(new Entity("systemform") { ["name"] = name, ["objecttypecode"] = entity, ["type"] = new OptionSetValue(type), ["componentstate"] = new OptionSetValue(0), ["formxml"] = "<form/>" });

		[Fact]
		public void RetrieveViewFindsAViewByIdOrByEntityAndName()
		{
			// A personal view found by id reports type 2. Its displayName is the display name of
			// its table.
			var byId = JObject.Parse(Views.RetrieveView(host.Service, $"{{\"id\":\"{myContacts}\"}}"));
			Assert.Equal("My Contacts", (string)byId["name"]);
			Assert.Equal(2, (int)byId["type"]);
			Assert.Equal("contact", (string)byId["logicalName"]);
			Assert.Equal("Contact", (string)byId["displayName"]);

			// A system view wins over a personal view of the same name.
			var byName = JObject.Parse(Views.RetrieveView(host.Service, "{\"logicalName\":\"contact\",\"name\":\"Active Contacts\"}"));
			Assert.Equal(activeContacts.ToString(), (string)byName["id"]);
			Assert.Equal(1, (int)byName["type"]);
			Assert.Equal("<grid/>", (string)byName["layoutXml"]);

			// A table name without a view name fails with 763010005. An unknown table, a view with
			// component state 2 and an unknown id all fail with 763010003.
			Assert.Equal(763010005, TestHost.Code(() => Views.RetrieveView(host.Service, "{\"logicalName\":\"contact\"}")));
			Assert.Equal(763010003, TestHost.Code(() => Views.RetrieveView(host.Service, "{\"logicalName\":\"account\",\"name\":\"Active Contacts\"}")));
			Assert.Equal(763010003, TestHost.Code(() => Views.RetrieveView(host.Service, "{\"logicalName\":\"contact\",\"name\":\"Hidden Contacts\"}")));
			Assert.Equal(763010003, TestHost.Code(() => Views.RetrieveView(host.Service, $"{{\"id\":\"{Guid.NewGuid()}\"}}")));
		}

		[Fact]
		public void RetrieveViewsListsTheViewsOfOneEntityOrOfAll()
		{
			var contactViews = JObject.Parse(Views.RetrieveViews(host.Service, "{\"logicalName\":\"contact\"}"))["views"];
			// The contact list holds both Active Contacts views and My Contacts, without the view
			// in component state 2. List entries leave out fetchXml.
			Assert.Equal(new[] { "Active Contacts", "Active Contacts", "My Contacts" }, contactViews.Select(v => (string)v["name"]));
			Assert.All(contactViews, v => Assert.Null(v["fetchXml"]));

			var allViews = JObject.Parse(Views.RetrieveViews(host.Service, "{}"))["views"];
			// With no table named, every listed view comes back, and the site view reports the
			// WordPress Site display name.
			Assert.Equal(new[] { "contact", "contact", "contact", "quavilix_wordpresssite" }, allViews.Select(v => (string)v["logicalName"]));
			Assert.Equal("WordPress Site", (string)allViews.Last()["displayName"]);

			// A table with no seeded views fails with 763010003.
			Assert.Equal(763010003, TestHost.Code(() => Views.RetrieveViews(host.Service, "{\"logicalName\":\"account\"}")));
		}

		[Fact]
		public void RetrieveFormFindsAFormByIdOrByEntityAndName()
		{
			// A form found by id includes its form XML.
			var byId = JObject.Parse(Forms.RetrieveForm(host.Service, $"{{\"id\":\"{contactForm}\"}}"));
			Assert.Equal("Contact", (string)byId["name"]);
			Assert.Equal("contact", (string)byId["logicalName"]);
			Assert.Equal("<form/>", (string)byId["formXml"]);

			// The type 7 form is found by table and name, and reports the table's display name.
			var byName = JObject.Parse(Forms.RetrieveForm(host.Service, "{\"logicalName\":\"contact\",\"name\":\"Quick Contact\"}"));
			Assert.Equal(7, (int)byName["type"]);
			Assert.Equal("Contact", (string)byName["displayName"]);

			// A name without a table fails with 763010005. The type 0 form and an unknown id both
			// fail with 763010003.
			Assert.Equal(763010005, TestHost.Code(() => Forms.RetrieveForm(host.Service, "{\"name\":\"Contact\"}")));
			Assert.Equal(763010003, TestHost.Code(() => Forms.RetrieveForm(host.Service, "{\"logicalName\":\"contact\",\"name\":\"Dashboard\"}")));
			Assert.Equal(763010003, TestHost.Code(() => Forms.RetrieveForm(host.Service, $"{{\"id\":\"{Guid.NewGuid()}\"}}")));
		}

		[Fact]
		public void RetrieveFormsListsTheFormsOfOneEntityOrOfAll()
		{
			var contactForms = JObject.Parse(Forms.RetrieveForms(host.Service, "{\"logicalName\":\"contact\"}"))["forms"];
			// The contact list has the type 2 and type 7 forms, but not the type 0 form.
			Assert.Equal(new[] { "Contact", "Quick Contact" }, contactForms.Select(f => (string)f["name"]));

			var allForms = JObject.Parse(Forms.RetrieveForms(host.Service, "{}"))["forms"];
			// Across all tables, three forms remain once the type 0 form is left out.
			Assert.Equal(new[] { "contact", "contact", "quavilix_wordpresssite" }, allForms.Select(f => (string)f["logicalName"]));

			Assert.Equal(763010003, TestHost.Code(() => Forms.RetrieveForms(host.Service, "{\"logicalName\":\"account\"}")));
		}
	}
}

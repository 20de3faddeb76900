/*
 * Covers the plug-in steps on quavilix_wordpresssite create, update and delete. Each site record
 * gets quavilix_siterecordid set to the part of its id returned by GetPartOfGuid. Its settings are
 * cached in CachingWrapper under that same key. At most one site keeps quavilix_isdefault set to
 * true. Defaults reads the flag back, so each assertion compares the exact set of flagged records
 * after each step.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using QuaviLix.WordPressPlugins.CachingProvider;
using QuaviLix.WordPressPlugins.Extensions;
using QuaviLix.WordPressPlugins.Model;
using Xunit;

namespace QuaviLix.WordPressPlugins.Tests
{
	/// <summary>
	/// Jobs 16 to 18: the site steps keep the record part id, the cached settings and one default site.
	/// </summary>
	public class SiteTests : IDisposable
	{
		/// <summary>
		/// No site is created in a constructor here, so each test starts with no default site.
		/// </summary>
		readonly TestHost host = new TestHost();

		public void Dispose() => host.Dispose();

		/// <summary>
		/// ColumnSet(true) reads every stored column, which lets a test check that an attribute was
		/// never written.
		/// </summary>
		Entity Site(Guid id) => host.Service.Retrieve("quavilix_wordpresssite", id, new ColumnSet(true));

		/// <summary>
		/// Returns the ids of every site whose quavilix_isdefault is true.
		/// </summary>
		Guid[] Defaults() => host.Service.RetrieveMultiple(new QueryExpression("quavilix_wordpresssite") { Criteria = { Conditions = { new ConditionExpression("quavilix_isdefault", ConditionOperator.Equal, true) } } }).Entities.Select(e => e.Id).ToArray();

		[Fact]
		public void ANewSiteGetsItsPartIdCachedSettingsAndOneDefault()
		{
			var first = host.CreateSite("First", isDefault: false);
			Assert.Equal(first.GetPartOfGuid(), Site(first).GetAttributeValue<string>("quavilix_siterecordid"));
			// CachingWrapper.Get is static and keyed by the part id. It returns the site's URL and
			// login as stored on creation.
			var cached = (UserVirtualEntitySecureConfig)CachingWrapper.Get(first.GetPartOfGuid());
			Assert.Equal(host.Site.Url, cached.SiteUrl);
			Assert.Equal(TestHost.Login, cached.Login);
			// With no default yet, a site that is created as not default becomes the default.
			Assert.Equal(new[] { first }, Defaults());

			// Creating a site flagged as default takes the flag away from the previous default.
			var second = host.CreateSite("Second", isDefault: true);
			Assert.Equal(new[] { second }, Defaults());

			// A site created as not default, or created without the flag, leaves the existing
			// default alone.
			host.CreateSite("Third", isDefault: false);
			var unflagged = host.CreateSite("Fourth");
			Assert.Equal(new[] { second }, Defaults());
			// CreateSite only writes quavilix_isdefault when a value is passed, so the fourth
			// record has no such attribute.
			Assert.False(Site(unflagged).Contains("quavilix_isdefault"));
		}

		[Fact]
		public void AChangedSiteRefreshesItsSettingsAndKeepsOneDefault()
		{
			var first = host.CreateSite("First", isDefault: true);
			var second = host.CreateSite("Second", isDefault: false);

			// Changing the URL replaces the cached settings under the same part id.
			host.Service.Update(new Entity("quavilix_wordpresssite", first) { ["quavilix_siteurl"] = "http://127.0.0.1:1/moved" });
			Assert.Equal("http://127.0.0.1:1/moved", ((UserVirtualEntitySecureConfig)CachingWrapper.Get(first.GetPartOfGuid())).SiteUrl);

			// Flagging the second site unflags the first.
			host.Service.Update(new Entity("quavilix_wordpresssite", second) { ["quavilix_isdefault"] = true });
			Assert.Equal(new[] { second }, Defaults());

			// Clearing the only default hands it to another site.
			host.Service.Update(new Entity("quavilix_wordpresssite", second) { ["quavilix_isdefault"] = false });
			Assert.Equal(new[] { first }, Defaults());
		}

		[Fact]
		public void ADeletedDefaultSiteHandsTheDefaultToAnother()
		{
			var first = host.CreateSite("First", isDefault: true);
			var second = host.CreateSite("Second", isDefault: false);
			var third = host.CreateSite("Third", isDefault: false);

			// Deleting a site that is not the default leaves the default as it is.
			host.Service.Delete("quavilix_wordpresssite", second);
			Assert.Equal(new[] { first }, Defaults());

			// With first deleted, third is the only site left, so it receives the flag.
			host.Service.Delete("quavilix_wordpresssite", first);
			Assert.Equal(new[] { third }, Defaults());

			host.Service.Delete("quavilix_wordpresssite", third);
			// Deleting the last site leaves no default and does not fail.
			Assert.Empty(Defaults());
		}
	}
}

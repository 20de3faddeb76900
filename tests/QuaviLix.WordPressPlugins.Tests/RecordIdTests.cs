/*
 * Checks that PseudoGuid keeps the site's part of a GUID and that FromPseudoGuid reads the number
 * back, for numbers from 1 up to int.MaxValue, and that other numbers or other sites give other
 * results.
 */
using System;
using QuaviLix.WordPressPlugins.Extensions;
using Xunit;

namespace QuaviLix.WordPressPlugins.Tests
{
	public class RecordIdTests
	{
		[Fact]
		public void EveryUserOfASiteKeepsTheSitePartAndReadsBackItsNumber()
		{
			var site = Guid.NewGuid();
			foreach (var number in new[] { 1, 258, 70000, int.MaxValue })
			{
				var record = site.PseudoGuid(number);
				Assert.Equal(site.GetPartOfGuid(), record.GetPartOfGuid());
				Assert.Equal(number, record.FromPseudoGuid());
			}
			Assert.NotEqual(site.PseudoGuid(1), site.PseudoGuid(2));
			Assert.NotEqual(site.GetPartOfGuid(), Guid.NewGuid().GetPartOfGuid());
		}
	}
}

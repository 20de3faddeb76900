using System;
using Microsoft.Xrm.Sdk;
using static QuaviLix.WordPressPlugins.Helper;

namespace QuaviLix.WordPressPlugins
{
	public class TestPlugin : IPlugin
	{
		/// <summary>
		/// Public TestPlugin.
		/// </summary>
		public TestPlugin()
		{
		}

		/// <summary>
		/// Entry point for the plugin.
		/// </summary>
		/// <param name="serviceProvider">IServiceProvider from CRM.</param>
		public void Execute(IServiceProvider serviceProvider)
		{
			// Always fails with a record-not-found error stamped with the current local time; it
			// never does any other work.
			throw PluginException(OperationStatus.Failed, ExceptionCode.RecordNotFoundException, Messages.RecordNotFound, $"Dignity on {DateTime.Now:g}");
		}
	}
}

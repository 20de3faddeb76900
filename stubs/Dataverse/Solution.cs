// Stand-in for Microsoft Dataverse: reads the project's solution.xml, as Dataverse holds it once imported.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace QuaviLix.Stubs.Dataverse
{
	/// <summary>
	/// One plug-in registration: the message, its primary entity (null for any), the stage, the plug-in type and its images.
	/// </summary>
	public class Step
	{
		public string Message;
		public string Entity;
		public int Stage;
		public string PluginType;
		public string PreImage;
		public string PostImage;
		/// <summary>
		/// The entity that a custom API is bound to: its Target, when given, must be a record of it.
		/// </summary>
		public string BoundEntity;
	}

	public class EntityDefinition
	{
		public string Name;
		public string DisplayName;
		public int ObjectTypeCode;
		public bool IsVirtual;
	}

	public class Solution
	{
		public string UniqueName;
		public string FriendlyName;
		public string Version;
		public string Publisher;
		public string PluginAssembly;
		public List<EntityDefinition> Entities = new List<EntityDefinition>();
		public Dictionary<string, List<(int Value, string Label, string ExternalValue)>> OptionSets = new Dictionary<string, List<(int, string, string)>>(StringComparer.OrdinalIgnoreCase);
		public List<(string SchemaName, string DisplayName, string DefaultValue)> Variables = new List<(string, string, string)>();
		public List<Step> Steps = new List<Step>();
		public Dictionary<string, List<string>> MessageInputs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

		public Solution(string path)
		{
			var root = XDocument.Load(path).Root;
			var manifest = root.Element("SolutionManifest");
			UniqueName = (string)manifest.Element("UniqueName");
			FriendlyName = (string)manifest.Element("LocalizedName");
			Version = (string)manifest.Element("Version");
			Publisher = (string)manifest.Element("Publisher").Attribute("Name");
			PluginAssembly = (string)root.Element("PluginAssembly").Attribute("Name");

			// Custom entities get type codes from 10000 on, in the order they stand, as an import gives them.
			var code = 10000;
			foreach (var e in root.Element("Entities").Elements("Entity"))
				Entities.Add(new EntityDefinition { Name = (string)e.Attribute("Name"), DisplayName = (string)e.Attribute("DisplayName"), ObjectTypeCode = code++, IsVirtual = (bool?)e.Attribute("IsVirtual") ?? false });

			foreach (var set in root.Element("OptionSets").Elements("OptionSet"))
				OptionSets[(string)set.Attribute("Name")] = set.Elements("Option").Select(o => ((int)o.Attribute("Value"), (string)o.Attribute("Label"), (string)o.Attribute("ExternalValue"))).ToList();

			foreach (var v in root.Element("EnvironmentVariableDefinitions").Elements("EnvironmentVariableDefinition"))
				Variables.Add(((string)v.Attribute("SchemaName"), (string)v.Attribute("DisplayName"), (string)v.Attribute("DefaultValue")));

			foreach (var message in root.Element("CustomMessages").Elements("CustomMessage"))
				MessageInputs[(string)message.Attribute("Name")] = message.Elements("Input").Select(i => (string)i.Attribute("Name")).ToList();

			foreach (var s in root.Element("SdkMessageProcessingSteps").Elements("Step"))
				Steps.Add(new Step
				{
					Message = (string)s.Attribute("Message"),
					Entity = (string)s.Attribute("PrimaryEntity"),
					Stage = (int)s.Attribute("Stage"),
					PluginType = (string)s.Attribute("PluginType"),
					PreImage = (string)s.Attribute("PreImage"),
					PostImage = (string)s.Attribute("PostImage")
				});

			// A custom API runs its plug-in as the main operation of its message.
			foreach (var api in root.Element("CustomApis").Elements("CustomApi"))
				Steps.Add(new Step { Message = (string)api.Attribute("UniqueName"), BoundEntity = (string)api.Attribute("BoundEntity"), Stage = 30, PluginType = (string)api.Attribute("PluginType") });
		}
	}
}

using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.XmlSerialization
{
	public partial class PluginXmlFileConfigPropertiesProvider
	{
		/// <summary>
		/// One JSON member per known setting: the text of the root's child element of that name, null
		/// when the file has none.
		/// </summary>
		public JObject GetConfiguration()
		{
			var root = XDocument.Load(file.FullName).Root;
			return new JObject(properties.Keys.Select(name => new JProperty(name, root.Element(name)?.Value)));
		}

		/// <summary>
		/// Writes each known setting's value as its element's text; saves and returns true only when a
		/// value differed.
		/// </summary>
		public bool Apply(JObject configuration)
		{
			var document = XDocument.Load(file.FullName);
			var changed = false;
			foreach (var pair in configuration.Properties().Where(p => properties.ContainsKey(p.Name)))
			{
				var value = pair.Value.Type == JTokenType.Null ? string.Empty : pair.Value.ToString();
				var element = document.Root.Element(pair.Name);
				if (element == null)
				{
					document.Root.Add(element = new XElement(pair.Name));
				}
				if (element.Value != value)
				{
					element.Value = value;
					changed = true;
				}
			}
			if (changed)
			{
				document.Save(file.FullName);
			}
			return changed;
		}

		/// <summary>
		/// Last write time of the file, as the app.config provider gives it; empty when it is missing.
		/// </summary>
		public string GetFingerprint()
		{
			file.Refresh();
			return file.Exists ? file.LastWriteTimeUtc.ToString("u") : string.Empty;
		}
	}
}

// Shared by the server stand-ins below: reads their XML data file (see example/sample-data.xml).
using System.Xml.Linq;

namespace DalnoVan.Plugins
{
    internal static class PluginData
    {
        /// <summary>The first element of the given name under the data file's root, or null.</summary>
        internal static XElement Section(string dataFile, string name)
        {
            return XDocument.Load(dataFile).Root.Element(name);
        }

        internal static string Name(XElement element)
        {
            return (string)element.Attribute("name");
        }

        internal static bool Backupable(XElement element)
        {
            return (bool?)element.Attribute("backupable") ?? true;
        }
    }
}

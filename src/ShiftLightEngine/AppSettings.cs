using System;
using System.IO;
using System.Xml;

namespace ShiftLightEngine
{
    /// <summary>
    /// Values kept between runs in AppSettings.xml beside the library, such as the last saved
    /// settings file (/Settings/LastSaved).
    /// </summary>
    public class AppSettings
    {
        private static readonly string filePath = Path.Combine(AppContext.BaseDirectory, "AppSettings.xml");

        /// <summary>
        /// Gives "" where the node holds nothing or is missing.
        /// </summary>
        public static string GetNodeValue(string xpath)
        {
            XmlDocument document = new XmlDocument();
            document.Load(filePath);
            XmlNode node = document.SelectSingleNode(xpath);
            return node == null ? "" : node.InnerText;
        }

        public static void SaveValue(string xpath, string value)
        {
            XmlDocument document = new XmlDocument();
            document.Load(filePath);
            document.SelectSingleNode(xpath).InnerText = value;
            document.Save(filePath);
        }
    }
}

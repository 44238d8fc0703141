// Stand-in for the host's common library CECommon: settings profiles and their helpers.
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Settings
{
    /// <summary>
    /// Base of every activity's settings profile; it holds the profile's Name.
    /// </summary>
    [Serializable]
    public abstract class SettingsProfile : ISettingsObject
    {
        public string Name { get; set; } = "";

        public abstract XmlElement SaveToXml(XmlDocument xml);
        public abstract ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
        public abstract List<ValidateResult> Validate();
        public abstract void Migrate(ConfigMigration migration);

        /// <summary>
        /// Adds the base's own fields to the profile's element.
        /// </summary>
        protected XmlElement SaveBaseToXml(XmlDocument xml, XmlElement mainElement)
        {
            XmlElement xn = xml.CreateElement("Name");
            xn.InnerText = Name;
            mainElement.AppendChild(xn);
            return mainElement;
        }

        /// <summary>
        /// Reads the base's own fields; an older profile without them keeps the defaults.
        /// </summary>
        protected void LoadBaseToXml(XmlNode xnMain)
        {
            Name = SettingsLoader.LoadString(xnMain, "Name", true);
        }
    }
}

namespace CECommon
{
    /// <summary>
    /// Reads a setting from the named child element of a node.
    /// </summary>
    public static class SettingsLoader
    {
        /// <summary>
        /// A missing element or node gives "" when optional and throws when not.
        /// </summary>
        public static string LoadString(XmlNode xnMain, string name, bool optional)
        {
            XmlNode xn = xnMain?.SelectSingleNode(name);
            if (xn == null && !optional)
                throw new Exception("Setting '" + name + "' not found");
            return xn?.InnerText ?? "";
        }

        /// <summary>
        /// Parses what bool.ToString() wrote; a missing element gives false when optional.
        /// </summary>
        public static bool LoadBoolean(XmlNode xnMain, string name, bool optional)
        {
            string retVal = LoadString(xnMain, name, optional);
            return retVal.Length > 0 && bool.Parse(retVal);
        }
    }

    /// <summary>
    /// One validation message.
    /// </summary>
    public class ValidateResult
    {
        public ValidateResult(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>
    /// Renames fields in templates: each {old} becomes {new}.
    /// </summary>
    public class ConfigMigration
    {
        private readonly IDictionary<string, string> fieldNames;

        public ConfigMigration(IDictionary<string, string> fieldNames)
        {
            this.fieldNames = fieldNames;
        }

        public string Migrate(string template)
        {
            string retVal = template;
            foreach (var pair in fieldNames)
            {
                retVal = retVal.Replace("{" + pair.Key + "}", "{" + pair.Value + "}");
            }
            return retVal;
        }
    }
}

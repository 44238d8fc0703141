/*
 * Holds the shared archive configuration: one ArchiveTypeSettings per kind of file (originals,
 * import object, exported media, message reply, error documents) and a single Overwrite flag for
 * all of them. Saving writes a root element named after the concrete type, wraps each kind's own
 * XML in an element named after its property, and adds Overwrite. Loading reads each kind back by
 * that path. Validation and migration run each kind in turn and gather the results.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;

namespace CEActArchive.Settings
{
    /// <summary>
    /// Abstract base for the imported and error settings, which add nothing of their own; the
    /// Archiver tells them apart only by parameter type.
    /// </summary>
    [Serializable]
    public abstract class ArchiveSettings : SettingsProfile, IValidate, IMigrate
    {
        /// <summary>
        /// All five kinds are created up front, so the Archiver can read their Save flags without
        /// null checks and LoadFromXml can fill the existing instances in place.
        /// </summary>
        public ArchiveSettings()
        {
            ArchiveOriginalSettings = new ArchiveTypeSettings();
            ArchiveImportObjectSettings = new ArchiveTypeSettings();
            ArchiveMessageReplySettings = new ArchiveTypeSettings();
            ArchiveExportedSettings = new ArchiveTypeSettings();
            ArchiveErrorDocumentsSettings = new ArchiveTypeSettings();
        }

        public ArchiveTypeSettings ArchiveOriginalSettings { get; set; }
        public ArchiveTypeSettings ArchiveImportObjectSettings { get; set; }
        public ArchiveTypeSettings ArchiveExportedSettings { get; set; }
        public ArchiveTypeSettings ArchiveMessageReplySettings { get; set; }
        public ArchiveTypeSettings ArchiveErrorDocumentsSettings { get; set; }
        /// <summary>
        /// One flag covers every kind; the Archiver passes it to each WriteToArchive call.
        /// </summary>
        public bool Overwrite { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = null;
            XmlElement mainElement;
            // The root is named after the concrete type's full name, so imported and error
            // settings produce different root elements.
            mainElement = xml.CreateElement(GetType().FullName);
            mainElement = SaveBaseToXml(xml, mainElement);

            XmlNode node;

            // Each kind's ArchiveTypeSettings element is wrapped in an element named after the
            // property, matching the 'Name/ArchiveTypeSettings' paths that LoadFromXml selects.
            node = xml.CreateElement("ArchiveOriginalSettings");
            node.AppendChild(ArchiveOriginalSettings.SaveToXml(xml));
            mainElement.AppendChild(node);

            node = xml.CreateElement("ArchiveImportObjectSettings");
            node.AppendChild(ArchiveImportObjectSettings.SaveToXml(xml));
            mainElement.AppendChild(node);

            node = xml.CreateElement("ArchiveExportedSettings");
            node.AppendChild(ArchiveExportedSettings.SaveToXml(xml));
            mainElement.AppendChild(node);

            node = xml.CreateElement("ArchiveMessageReplySettings");
            node.AppendChild(ArchiveMessageReplySettings.SaveToXml(xml));
            mainElement.AppendChild(node);

            node = xml.CreateElement("ArchiveErrorDocumentsSettings");
            node.AppendChild(ArchiveErrorDocumentsSettings.SaveToXml(xml));
            mainElement.AppendChild(node);

            // Stored through bool.ToString(), so the text is 'True' or 'False'.
            SaveValueToXML(xml, xn, mainElement, Overwrite.ToString(), "Overwrite");

            return mainElement;
        }

        /// <summary>
        /// Elements are found by name, so their order in the XML does not matter. The optional flag
        /// is passed through to every read, and each kind is loaded into its existing instance.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);

            //Load the original file settings
            this.ArchiveOriginalSettings.LoadFromXml(xnMain.SelectSingleNode("ArchiveOriginalSettings/ArchiveTypeSettings"), optional);
            //Load the archived file settings
            this.ArchiveExportedSettings.LoadFromXml(xnMain.SelectSingleNode("ArchiveExportedSettings/ArchiveTypeSettings"), optional);

            //Load the import object settings
            this.ArchiveImportObjectSettings.LoadFromXml(xnMain.SelectSingleNode("ArchiveImportObjectSettings/ArchiveTypeSettings"), optional);
            //Load the message reply settings
            this.ArchiveMessageReplySettings.LoadFromXml(xnMain.SelectSingleNode("ArchiveMessageReplySettings/ArchiveTypeSettings"), optional);

            this.ArchiveErrorDocumentsSettings.LoadFromXml(xnMain.SelectSingleNode("ArchiveErrorDocumentsSettings/ArchiveTypeSettings"), optional);

            Overwrite = SettingsLoader.LoadBoolean(xnMain, "Overwrite", optional);

            return this;
        }

        /// <summary>
        /// The xn argument is replaced before use; each call appends one child element named
        /// propName whose text is propValue.
        /// </summary>
        private void SaveValueToXML(XmlDocument xml, XmlElement xn, XmlElement xnFolder, string propValue, string propName)
        {
            xn = xml.CreateElement(propName);
            xn.InnerText = propValue;
            xnFolder.AppendChild(xn);
        }

        /// <summary>
        /// Results come in the order originals, exported, import object, reply, error documents; an
        /// empty list means every kind passed.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> retVal = new List<ValidateResult>();

            retVal.AddRange(ArchiveOriginalSettings.Validate());
            retVal.AddRange(ArchiveExportedSettings.Validate());
            retVal.AddRange(ArchiveImportObjectSettings.Validate());
            retVal.AddRange(ArchiveMessageReplySettings.Validate());
            retVal.AddRange(ArchiveErrorDocumentsSettings.Validate());

            return retVal;
        }

        /// <summary>
        /// Only the values inside each kind are migrated; Overwrite is left unchanged.
        /// </summary>
        public override void Migrate(ConfigMigration migration)
        {
            this.ArchiveOriginalSettings.Migrate(migration);
            this.ArchiveExportedSettings.Migrate(migration);
            this.ArchiveImportObjectSettings.Migrate(migration);
            this.ArchiveMessageReplySettings.Migrate(migration);
            this.ArchiveErrorDocumentsSettings.Migrate(migration);
        }
    }
}

/*
 * Holds the settings for one kind of archived file: where to put it, what to name it, whether to
 * save it at all, and whether to write a trigger file beside it. It round-trips through XML as one
 * ArchiveTypeSettings element with a child per property. It validates only when saving is enabled,
 * and a migration can rewrite its folder and name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon;
using CECommon.Interfaces;

namespace CEActArchive.Settings
{
    [Serializable]
    public class ArchiveTypeSettings : IMigrate
    {
        /// <summary>
        /// Strings start empty, not null, and booleans default to false, so a new instance saves
        /// nothing.
        /// </summary>
        public ArchiveTypeSettings()
        {
            ArchiveFolder = "";
            FileNamePrefix = "";
            TriggerExtension = "";
        }

        public string ArchiveFolder { get; set; }
        public string FileNamePrefix { get; set; }
        /// <summary>
        /// Makes the Archiver use ConvertText instead of ConvertPath when resolving ArchiveFolder
        /// and FileNamePrefix.
        /// </summary>
        public bool ParseValuesAsText { get; set; }
        public bool CreateTrigger { get; set; }
        public bool Save { get; set; }
        /// <summary>
        /// When set, triggers for file copies replace the copy's extension instead of being
        /// appended; folder copies always replace it.
        /// </summary>
        public bool IsTriggerNoExt { get; set; }
        /// <summary>
        /// Turns a missing archive folder into an error instead of creating it.
        /// </summary>
        public bool IsRequireFolderExists { get; set; }

        private string triggerExtension;
        public string TriggerExtension
        {
            get
            {
                return triggerExtension;
            }
            // Normalized on every assignment, loads included: 'trg' becomes '.trg', '.trg' stays,
            // and null or empty becomes empty, so callers can concatenate it directly.
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    triggerExtension = (value.StartsWith(".") ? "" : ".") + value;
                }
                else
                {
                    triggerExtension = "";
                }
            }
        }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = null;
            XmlElement mainElement;
            mainElement = xml.CreateElement("ArchiveTypeSettings");

            SaveValueToXml(xml, xn, mainElement, ArchiveFolder, "ArchiveFolder");
            SaveValueToXml(xml, xn, mainElement, FileNamePrefix, "FileNamePrefix");
            SaveValueToXml(xml, xn, mainElement, ParseValuesAsText.ToString(), "ParseValuesAsText");
            SaveValueToXml(xml, xn, mainElement, CreateTrigger.ToString(), "CreateTrigger");
            SaveValueToXml(xml, xn, mainElement, IsTriggerNoExt.ToString(), "IsTriggerNoExt");
            SaveValueToXml(xml, xn, mainElement, IsRequireFolderExists.ToString(), "IsRequireFolderExists");
            // Written in its normalized form, with the leading dot.
            SaveValueToXml(xml, xn, mainElement, TriggerExtension, "TriggerExtension");
            SaveValueToXml(xml, xn, mainElement, Save.ToString(), "Save");

            return mainElement;
        }

        /// <summary>
        /// Reads into this instance and returns it. Every property goes through its setter, so
        /// TriggerExtension is normalized here too.
        /// </summary>
        public ArchiveTypeSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            this.ArchiveFolder = SettingsLoader.LoadString(xnMain, "ArchiveFolder", optional);
            this.FileNamePrefix = SettingsLoader.LoadString(xnMain, "FileNamePrefix", optional);
            this.ParseValuesAsText = SettingsLoader.LoadBoolean(xnMain, "ParseValuesAsText", optional);
            this.CreateTrigger = SettingsLoader.LoadBoolean(xnMain, "CreateTrigger", optional);
            this.IsTriggerNoExt = SettingsLoader.LoadBoolean(xnMain, "IsTriggerNoExt", optional);
            this.IsRequireFolderExists = SettingsLoader.LoadBoolean(xnMain, "IsRequireFolderExists", optional);
            this.TriggerExtension = SettingsLoader.LoadString(xnMain, "TriggerExtension", optional);
            this.Save = SettingsLoader.LoadBoolean(xnMain, "Save", optional);

            return this;
        }

        /// <summary>
        /// Appends one child element named propName holding propValue; the incoming xn value is
        /// never read.
        /// </summary>
        private void SaveValueToXml(XmlDocument xml, XmlElement xn, XmlElement xnFolder, string propValue, string propName)
        {
            xn = xml.CreateElement(propName);
            xn.InnerText = propValue;
            xnFolder.AppendChild(xn);
        }

        #region Validation

        /// <summary>
        /// Validate our settings
        /// </summary>
        /// <returns>Empty if valid, otherwise one or more results</returns>
        public virtual List<ValidateResult> Validate()
        {
            List<ValidateResult> retVal = new List<ValidateResult>();

            // With Save off nothing is checked. Only null or empty strings fail, so
            // whitespace-only values pass. Every message carries the same 'SaveOriginalFiles'
            // prefix, whichever kind raised it.
            if (Save)
            {
                if (String.IsNullOrEmpty(ArchiveFolder))
                    retVal.Add(new ValidateResult("SaveOriginalFiles: Folder not set"));

                if (String.IsNullOrEmpty(FileNamePrefix))
                    retVal.Add(new ValidateResult("SaveOriginalFiles: Filename not set"));

                if (CreateTrigger && String.IsNullOrEmpty(TriggerExtension))
                    retVal.Add(new ValidateResult("SaveOriginalFiles: Trigger is enabled but no extension is set"));
            }

            return retVal;
        }

        #endregion

        #region Migrate

        /// <summary>
        /// Only the folder and file-name settings pass through the migration; flags and the trigger
        /// extension stay as they are.
        /// </summary>
        public virtual void Migrate(ConfigMigration migration)
        {
            this.ArchiveFolder = migration.Migrate(this.ArchiveFolder);
            this.FileNamePrefix = migration.Migrate(this.FileNamePrefix);
        }

        #endregion
    }
}

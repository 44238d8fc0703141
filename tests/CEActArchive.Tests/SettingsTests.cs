/*
 * Tests the archive profile's XML round trip, its validation and its template migration. Profile
 * fills all five archive kinds with numbered values and alternating flags. A kind saved or loaded
 * in the wrong place, or a flag that is lost, therefore changes the XML or the values checked.
 */
using CECommon;
using CEActArchive.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xunit;

namespace CEActArchive.Tests
{
    /// <summary>
    /// Archive profiles: XML round trip, validation and migration over every kind.
    /// </summary>
    public class SettingsTests
    {
        private static ArchiveTypeSettings[] Kinds(ArchiveSettings settings)
        {
            // The five kinds come in a fixed order, so Profile numbers them 1 to 5.
            return new[] { settings.ArchiveOriginalSettings, settings.ArchiveImportObjectSettings, settings.ArchiveExportedSettings, settings.ArchiveMessageReplySettings, settings.ArchiveErrorDocumentsSettings };
        }

        private static ArchiveSettingsImported Profile()
        {
            var retVal = new ArchiveSettingsImported { Overwrite = true };
            int i = 0;
            foreach (var kind in Kinds(retVal))
            {
                i++;
                kind.ArchiveFolder = "archive/{CEFileName}/" + i;
                kind.FileNamePrefix = "{CEFileName}_" + i;
                // Odd kinds get every flag true and even kinds get them false, so the round trip
                // checks both values of each flag.
                kind.Save = kind.CreateTrigger = kind.IsTriggerNoExt = kind.IsRequireFolderExists = kind.ParseValuesAsText = i % 2 == 1;
                kind.TriggerExtension = "t" + i;
            }
            return retVal;
        }

        private static string Xml(ArchiveSettings settings)
        {
            return settings.SaveToXml(new XmlDocument()).OuterXml;
        }

        [Fact]
        public void SavedProfileLoadsBackAndOlderProfileNeedsOptional()
        {
            var saved = new XmlDocument();
            saved.LoadXml(Xml(Profile()));
            // The root element carries the full type name, which the host uses to pick the
            // settings class to create.
            Assert.Equal("CEActArchive.Settings.ArchiveSettingsImported", saved.DocumentElement.Name);
            Assert.Equal(Xml(Profile()), Xml((ArchiveSettings)new ArchiveSettingsImported().LoadFromXml(saved.DocumentElement, false)));

            // Dropping one kind's element imitates an older profile: loading with optional keeps
            // the other kinds and gives the missing one its defaults, and loading without optional
            // throws.
            saved.DocumentElement.RemoveChild(saved.DocumentElement["ArchiveErrorDocumentsSettings"]);
            var older = (ArchiveSettings)new ArchiveSettingsImported().LoadFromXml(saved.DocumentElement, true);
            Assert.Equal("archive/{CEFileName}/2", older.ArchiveImportObjectSettings.ArchiveFolder);
            Assert.False(older.ArchiveErrorDocumentsSettings.Save);
            Assert.Throws<Exception>(() => new ArchiveSettingsImported().LoadFromXml(saved.DocumentElement, false));
        }

        [Fact]
        public void ValidateReportsMissingFolderNameAndTriggerExtensionOnlyWhenSaved()
        {
            Assert.Empty(Profile().Validate());

            var settings = Profile();
            settings.ArchiveOriginalSettings = new ArchiveTypeSettings { Save = true, CreateTrigger = true };
            // Only the original kind is saved, so the import object kind's trigger without an
            // extension is expected to give no message.
            settings.ArchiveImportObjectSettings = new ArchiveTypeSettings { CreateTrigger = true };
            Assert.Equal(new[] { "SaveOriginalFiles: Folder not set", "SaveOriginalFiles: Filename not set", "SaveOriginalFiles: Trigger is enabled but no extension is set" }, settings.Validate().Select(r => r.Message));
        }

        [Fact]
        public void MigrateRewritesFolderAndNameTemplatesOfEveryKind()
        {
            var settings = Profile();
            // Renaming CEFileName to CEDocName must reach both the folder template and the name
            // template of all five kinds.
            settings.Migrate(new ConfigMigration(new Dictionary<string, string> { { "CEFileName", "CEDocName" } }));

            Assert.All(Kinds(settings), k => Assert.StartsWith("archive/{CEDocName}/", k.ArchiveFolder));
            Assert.All(Kinds(settings), k => Assert.StartsWith("{CEDocName}_", k.FileNamePrefix));
        }
    }
}

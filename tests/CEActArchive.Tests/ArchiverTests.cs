/*
 * Tests the Archiver stages end to end on real files. xUnit builds a new instance for each test,
 * so each test gets its own temp folder, which Dispose deletes again. Each also gets its own list
 * of progress messages, since the class itself is the progress sink the archiver reports to. The
 * helpers create files whose text is their relative name, so content shows which source a copy
 * came from. They also create archive kinds that save under '{CEFileName}' into a subfolder of the
 * temp folder.
 */
using Aspose.Email;
using CECommon;
using CECommon.Structures;
using CEActArchive.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CEActArchive.Tests
{
    /// <summary>
    /// Archiver with the stand-in's DocumentProcess and FieldPopulator, on files in a temp folder
    /// of each test's own.
    /// </summary>
    public class ArchiverTests : IDisposable, IProgress<ProgressMessage>
    {
        private readonly string dir = Directory.CreateTempSubdirectory("CEActArchive").FullName;
        private readonly List<string> messages = new List<string>();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        void IProgress<ProgressMessage>.Report(ProgressMessage value)
        {
            messages.Add(value.Message);
        }

        #region Helpers

        private string In(string path)
        {
            return Path.Combine(dir, path);
        }

        private string NewFile(string name, string text = null)
        {
            // Subfolders in the name, as in stored/c.pdf, are created first; writing an existing
            // name replaces its text.
            Directory.CreateDirectory(Path.GetDirectoryName(In(name)));
            File.WriteAllText(In(name), text ?? name);
            return In(name);
        }

        private WorkflowDocument Doc(params string[] names)
        {
            // The first name becomes the document's name and its first media file, and the others
            // follow as extra media in order.
            WorkflowDocument retVal = new WorkflowDocument(names[0], NewFile(names[0]));
            retVal.Media.AddRange(names.Skip(1).Select(n => new MediaFile(NewFile(n))));
            return retVal;
        }

        private ArchiveTypeSettings Kind(string folder)
        {
            return new ArchiveTypeSettings { Save = true, ArchiveFolder = In(folder), FileNamePrefix = "{CEFileName}" };
        }

        private Archiver NewArchiver()
        {
            return new Archiver(this, 1, CancellationToken.None) { FieldPop = new FieldPopulator() };
        }

        #endregion

        #region Jobs

        [Fact]
        public void ExecuteArchivesOriginalsExportedErrorDocumentsAndImportObject()
        {
            var settings = new ArchiveSettingsImported { ArchiveOriginalSettings = Kind("org"), ArchiveExportedSettings = Kind("exp"), ArchiveErrorDocumentsSettings = Kind("err"), ArchiveImportObjectSettings = Kind("imp") };
            var process = new DocumentProcess { CurrentMainObjectPath = NewFile("batch.xml") };
            process.OriginalImportedFiles.Add(Doc("a.pdf"));
            process.CurrentExportDocuments.Add(Doc("b.pdf", "b2.pdf"));
            process.AllExportDocumentsError.Add(Doc("c.pdf"));
            // The error document gets a stored file with different text, so the check below shows
            // that this file, not its media, is what is archived.
            process.AllExportDocumentsError[0].OriginalStoredFileName = NewFile("stored/c.pdf", "stored");

            Assert.True(NewArchiver().Execute(process, settings, new FieldPopulator()));

            // A single media file keeps the document's name; two media files get _1 and _2 before
            // the extension, and b_2.pdf holds the text of b2.pdf.
            Assert.Equal(In("org/a.pdf"), process.OriginalImportedFiles[0].ArchivedOrgPage);
            Assert.Equal(new[] { In("exp/b_1.pdf"), In("exp/b_2.pdf") }, process.CurrentExportDocuments[0].ArchivedMedia.Select(m => m.FileName));
            Assert.Equal("b2.pdf", File.ReadAllText(In("exp/b_2.pdf")));
            Assert.Equal("stored", File.ReadAllText(process.AllExportDocumentsError[0].ArchivedMedia.Single().FileName));
            // The import object is expected to be archived under its own file name, batch.xml.
            Assert.Equal(In("imp/batch.xml"), process.ArchivedImportObjectFileName);
            Assert.True(File.Exists(In("imp/batch.xml")));
            // Execute is expected to leave SelectedDocument null when it returns.
            Assert.Null(process.SelectedDocument);
        }

        [Fact]
        public void ErrorPathArchivesMailAttachmentsAsOriginalsAndMapsStats()
        {
            // Of the four parts, the body has no file name, and inline.txt has a name only in
            // Content-Type and no Content-Disposition; only one.pdf and two.txt are expected to be
            // taken as attachments.
            string eml = NewFile("mail.eml", "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n"
                + "--XX\r\nContent-Type: text/plain\r\n\r\nbody\r\n"
                + "--XX\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=\"one.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\naGVsbG8=\r\n"
                + "--XX\r\nContent-Type: text/plain; name=\"inline.txt\"\r\n\r\ninline\r\n"
                + "--XX\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"two.txt\"\r\n\r\nsecond\r\n--XX--\r\n");
            var process = new DocumentProcess { CurrentMainObjectPath = eml, CurrentMessagePath = eml, CurrentMainObject = MailMessage.Load(eml), AttachmentWorkingFolder = In("work") };
            // A stale original and a stats entry named one.pdf are set up first: the attachments
            // are expected to replace the originals list, and the entry is expected to receive
            // where one.pdf was archived.
            process.OriginalImportedFiles.Add(Doc("stale.pdf"));
            process.BatchStructures.Add(new BatchStructure());
            process.BatchStructures[0].StatsExportDocs.Add(new StatsExportDoc { OriginalFileName = "one.pdf" });

            NewArchiver().ArchiveMessageError(process, new ArchiveSettingsError { ArchiveOriginalSettings = Kind("org"), ArchiveImportObjectSettings = Kind("imp") });

            Assert.Equal(new[] { "one.pdf", "two.txt" }, process.OriginalImportedFiles.Select(d => d.OriginalFileName));
            // Attachments are expected to be saved in an ERR folder under the working folder,
            // numbered in order as 1.pdf and 2.txt with their extensions kept.
            Assert.Equal(new[] { "1.pdf", "2.txt" }, Directory.GetFiles(In("work/ERR")).Select(Path.GetFileName).OrderBy(n => n));
            // The archived copy holds the decoded content of the base64 part, not its encoded
            // text.
            Assert.Equal("hello", File.ReadAllText(In("org/one.pdf")));
            Assert.Equal(In("org/one.pdf"), process.BatchStructures[0].StatsExportDocs[0].ArchivedOrgPage);
            Assert.Equal(In("imp/mail.eml"), process.ArchivedImportObjectFileName);
        }

        [Fact]
        public void ErrorPathArchivesListedOriginalsOfANonMailImport()
        {
            // With no parsed mail as the main object, the originals already listed are archived as
            // they are.
            var process = new DocumentProcess { CurrentMainObjectPath = NewFile("batch.xml"), CurrentMessagePath = In("batch.xml") };
            process.OriginalImportedFiles.Add(Doc("a.pdf"));

            NewArchiver().ArchiveMessageError(process, new ArchiveSettingsError { ArchiveOriginalSettings = Kind("org") });

            Assert.Equal(In("org/a.pdf"), process.OriginalImportedFiles.Single().ArchivedOrgPage);
            Assert.True(File.Exists(In("org/a.pdf")));
        }

        [Fact]
        public void MessageReplyIsArchivedWithImportedAndErrorProfiles()
        {
            // The selected document, left.pdf, is set so that the checks show the reply is named
            // after the reply file and not after the selection.
            var process = new DocumentProcess { CurrentReplyMessagePath = NewFile("reply.xml"), CurrentMessagePath = In("reply.xml"), SelectedDocument = Doc("left.pdf") };
            Archiver archiver = NewArchiver();

            archiver.ArchiveMessageReplyImported(process, new ArchiveSettingsImported { ArchiveMessageReplySettings = Kind("imp") });
            Assert.Equal(In("imp/reply.xml"), process.ArchivedMessageReplyFileName);

            // The same process then goes through the error profile, and
            // ArchivedMessageReplyFileName ends up holding the later folder.
            archiver.ArchiveMessageReplyFileError(process, new ArchiveSettingsError { ArchiveMessageReplySettings = Kind("err") });
            Assert.Equal(In("err/reply.xml"), process.ArchivedMessageReplyFileName);
            Assert.True(File.Exists(In("err/reply.xml")));
        }

        #endregion

        #region Rules

        [Fact]
        public void TriggerNamesFollowIsTriggerNoExtAndHoldTheErrorWhenThereIsOne()
        {
            // Overwrite is on because Execute runs twice below on the same files.
            var settings = new ArchiveSettingsImported { ArchiveOriginalSettings = Kind("org"), ArchiveExportedSettings = Kind("exp"), Overwrite = true };
            settings.ArchiveOriginalSettings.CreateTrigger = settings.ArchiveExportedSettings.CreateTrigger = true;
            settings.ArchiveOriginalSettings.IsTriggerNoExt = true;
            settings.ArchiveOriginalSettings.TriggerExtension = settings.ArchiveExportedSettings.TriggerExtension = "ok";
            var process = new DocumentProcess();
            process.OriginalImportedFiles.Add(Doc("a.pdf"));
            process.CurrentExportDocuments.Add(Doc("b.pdf"));

            NewArchiver().Execute(process, settings, new FieldPopulator());
            // IsTriggerNoExt replaces the archived file's extension with the trigger extension, so
            // a.pdf gives a.ok; without it the extension is appended, so b.pdf gives b.pdf.ok.
            // With no exceptions the trigger file is empty.
            Assert.Equal("", File.ReadAllText(In("org/a.ok")));
            Assert.Equal("", File.ReadAllText(In("exp/b.pdf.ok")));

            process.Exceptions = new List<Exception> { new Exception("import failed") };
            NewArchiver().Execute(process, settings, new FieldPopulator());
            // With an exception on the process, the trigger text begins with its message followed
            // by a new line.
            Assert.StartsWith("import failed" + Environment.NewLine, File.ReadAllText(In("org/a.ok")));
        }

        [Fact]
        public void ExistingFileFailsWithTheFolderNamedUnlessOverwriteIsOn()
        {
            var settings = new ArchiveSettingsImported { ArchiveOriginalSettings = Kind("org") };
            var process = new DocumentProcess();
            process.OriginalImportedFiles.Add(Doc("a.pdf"));
            NewArchiver().Execute(process, settings, new FieldPopulator());
            // The source changes so that the second run meets an archived file with different
            // content.
            NewFile("a.pdf", "changed");

            Exception ex = Assert.Throws<Exception>(() => NewArchiver().Execute(process, settings, new FieldPopulator()));
            Assert.Contains("folder '" + In("org") + "'", ex.Message);
            // The failure comes at once: no progress message says the archiver is trying again.
            Assert.DoesNotContain(messages, m => m.Contains("trying again"));

            settings.Overwrite = true;
            NewArchiver().Execute(process, settings, new FieldPopulator());
            Assert.Equal("changed", File.ReadAllText(In("org/a.pdf")));
        }

        [Fact]
        public void MissingFolderFailsWhenItIsRequired()
        {
            var settings = new ArchiveSettingsImported { ArchiveOriginalSettings = Kind("org") };
            settings.ArchiveOriginalSettings.IsRequireFolderExists = true;
            var process = new DocumentProcess();
            process.OriginalImportedFiles.Add(Doc("a.pdf"));

            Exception ex = Assert.Throws<Exception>(() => NewArchiver().Execute(process, settings, new FieldPopulator()));
            // With IsRequireFolderExists on, a missing archive folder fails with its name, and the
            // folder is not created.
            Assert.Contains("Folder '" + In("org") + "' does not exist", ex.Message);
            Assert.False(Directory.Exists(In("org")));
        }

        [Fact]
        public void FoldersAreCopiedWithSubfoldersAndNumbered()
        {
            NewFile("scanA/sub/x.txt");
            NewFile("scanB/y.txt");
            var process = new DocumentProcess();
            // Media may be folders: scanA is the document's first media and scanB its second.
            process.OriginalImportedFiles.Add(new WorkflowDocument("scan", In("scanA")));
            process.OriginalImportedFiles[0].Media.Add(new MediaFile(In("scanB")));

            // A required archive folder must exist; the copies made inside it are new.
            var settings = new ArchiveSettingsImported { ArchiveOriginalSettings = Kind("org") };
            settings.ArchiveOriginalSettings.IsRequireFolderExists = true;
            Directory.CreateDirectory(In("org"));

            NewArchiver().Execute(process, settings, new FieldPopulator());

            // Each folder is copied with its subfolders into a numbered folder, scan_1 and scan_2,
            // and its files keep their text.
            Assert.Equal("scanA/sub/x.txt", File.ReadAllText(In("org/scan_1/sub/x.txt")));
            Assert.Equal("scanB/y.txt", File.ReadAllText(In("org/scan_2/y.txt")));
        }

        #endregion
    }
}

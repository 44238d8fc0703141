/*
 * Copies a document process's files into configured archive folders and can write a trigger file
 * beside each copy. The imported path (Execute or ArchiveBatch) archives originals, exported
 * media, error documents and the import object, in that order. The error path archives originals,
 * rebuilt from attachments when the main object is a mail message, and then the import object.
 * Every stage goes through WriteToArchive. It resolves folder and name with the field populator,
 * copies single files or whole folder trees, and returns destination paths that callers store back
 * on the documents or the process. Most callers set docProcess.SelectedDocument around each call
 * so the populator sees the current document.
 */
using Aspose.Email;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActArchive.Settings;
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace CEActArchive
{
    /// <summary>
    /// Execute implements the activity contract, and the other public methods are further entry
    /// points built on the same WriteToArchive helper. Apart from FieldPop, the fields are assigned
    /// only in the constructor.
    /// </summary>
    public class Archiver : CECommon.Interfaces.IActivity, IDisposable
    {
        #region Constructors

        /// <summary>
        /// Must be assigned before any archive method other than Execute is called, because
        /// WriteToArchive uses it to build every folder and file name.
        /// </summary>
        public IFieldPopulator FieldPop { get; set; }

        /// <summary>
        /// Receives one message for each archived file or folder and for each trigger file, tagged
        /// with processId.
        /// </summary>
        protected IProgress<ProgressMessage> progress;
        protected int processId;
        protected CancellationToken ct;

        /// <summary>
        /// Construct an Archiver
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="processId"></param>
        public Archiver(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Only ArchiveSettingsImported is acted on. The 'as' cast turns any other settings type
        /// into null, every stage in ArchiveBatch then skips, and true is still returned. Failures
        /// surface as exceptions, never as a false result.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            FieldPop = pop;

            ArchiveBatch(docProcess, baseSettings as ArchiveSettingsImported);
            return true;
        }

        #endregion

        #region Archive

        /// <summary>
        /// Archive the files we've been told to process and create trigger files
        /// </summary>
        /// <param name="docProcess"></param>
        /// <param name="settings"></param>
        public void ArchiveMessageImported(IDocumentProcess docProcess, ArchiveSettingsImported settings)
        {
            // Unlike Execute, this does not assign FieldPop, so it must already be set.
            ArchiveBatch(docProcess, settings);
        }

        /// <summary>
        /// Archive the files we've been told to process and create trigger files
        /// </summary>
        /// <param name="docProcess"></param>
        /// <param name="settings"></param>
        public void ArchiveMessageError(IDocumentProcess docProcess, ArchiveSettingsError settings)
        {
            // Originals go first, and for a mail message that step also refills
            // OriginalImportedFiles. A failure there throws before the import object is archived.
            ArchiveOriginalsError(docProcess, settings);
            ArchiveImportObjectError(docProcess, settings);
        }

        public void ArchiveMessageReplyImported(IDocumentProcess docProcess, ArchiveSettingsImported settings)
        {
            // The caption appears only in the error text; files still go to the reply settings'
            // folder.
            ArchiveMessageReply(docProcess, settings, "archive");
        }

        public void ArchiveMessageReplyFileError(IDocumentProcess docProcess, ArchiveSettingsError archiveSettings)
        {
            // No selected document is set and no wrapping try block is used, so exceptions from
            // WriteToArchive reach the caller as thrown. Only the first returned path is kept.
            if (archiveSettings != null && archiveSettings.ArchiveMessageReplySettings.Save)
                docProcess.ArchivedMessageReplyFileName = WriteToArchive(new List<string> { docProcess.CurrentReplyMessagePath }, archiveSettings.ArchiveMessageReplySettings, archiveSettings.Overwrite, docProcess, "message")[0];
        }


        /// <summary>
        /// Archive all the required files
        /// </summary>
        /// <param name="docProcess">The document process holding the files</param>
        /// <param name="archiveSettings">The archive settings</param>
        protected void ArchiveBatch(IDocumentProcess docProcess, ArchiveSettingsImported archiveSettings)
        {
            // Holds the raw, unconverted folder setting of the stage currently running, so the
            // wrapped error can name it. It stays empty if no stage was enabled.
            string Folder = "";

            try
            {
                //Save the original files
                if (archiveSettings != null && archiveSettings.ArchiveOriginalSettings.Save)
                {
                    Folder = archiveSettings.ArchiveOriginalSettings.ArchiveFolder;
                    // All media of one original are archived together, but only the first
                    // destination is kept as ArchivedOrgPage. With several media files, the
                    // numbered copies after the first are written but not recorded.
                    foreach (var item in docProcess.OriginalImportedFiles)
                    {
                        // ConvertText and ConvertPath receive docProcess, so selecting the item
                        // lets prefixes built from document fields resolve to this document.
                        docProcess.SelectedDocument = item;
                        item.ArchivedOrgPage = WriteToArchive(item.Media.Select(p => p.FileName).ToList(), archiveSettings.ArchiveOriginalSettings, archiveSettings.Overwrite, docProcess, "original")[0];
                        docProcess.SelectedDocument = null;
                    }
                }

                //Save the exported media
                if (archiveSettings != null && archiveSettings.ArchiveExportedSettings.Save)
                {
                    Folder = archiveSettings.ArchiveExportedSettings.ArchiveFolder;
                    foreach (var item in docProcess.CurrentExportDocuments)
                    {
                        docProcess.SelectedDocument = item;
                        // Every destination path is recorded here, one ArchivedDocStruct per media
                        // file, unlike the originals stage.
                        var storedFiles = WriteToArchive(item.Media.Select(p => p.FileName).ToList(), archiveSettings.ArchiveExportedSettings, archiveSettings.Overwrite, docProcess, "exported");
                        foreach (var storedFile in storedFiles)
                        {
                            item.ArchivedMedia.Add(new ArchivedDocStruct(storedFile));
                        }
                        docProcess.SelectedDocument = null;
                    }
                }

                //Archive error documents
                if (archiveSettings != null && archiveSettings.ArchiveErrorDocumentsSettings.Save)
                {
                    Folder = archiveSettings.ArchiveErrorDocumentsSettings.ArchiveFolder;
                    foreach (var item in docProcess.AllExportDocumentsError)
                    {
                        docProcess.SelectedDocument = item;

                        List<string> storedFiles = null;
                        // A stored original file name takes precedence over the document's media,
                        // and a whitespace-only name counts as absent.
                        if (!String.IsNullOrWhiteSpace(item.OriginalStoredFileName))
                        {
                            storedFiles = WriteToArchive(new List<string>() { item.OriginalStoredFileName }, archiveSettings.ArchiveErrorDocumentsSettings, archiveSettings.Overwrite, docProcess, "ignored");
                        }
                        else
                        {
                            storedFiles = WriteToArchive(item.Media.Select(p => p.FileName).ToList(), archiveSettings.ArchiveErrorDocumentsSettings, archiveSettings.Overwrite, docProcess, "ignored");
                        }
                        foreach (var storedFile in storedFiles)
                        {
                            item.ArchivedMedia.Add(new ArchivedDocStruct(storedFile));
                        }

                        docProcess.SelectedDocument = null;
                    }
                }

                //Save the import object
                if (archiveSettings != null && archiveSettings.ArchiveImportObjectSettings.Save == true)
                {
                    Folder = archiveSettings.ArchiveImportObjectSettings.ArchiveFolder;
                    // A temporary WorkflowDocument, built from the main object's file name and
                    // path, becomes the selected document so populated names can refer to it.
                    docProcess.SelectedDocument = new WorkflowDocument(Path.GetFileName(docProcess.CurrentMainObjectPath), docProcess.CurrentMainObjectPath);
                    docProcess.ArchivedImportObjectFileName = WriteToArchive(new List<string> { docProcess.CurrentMainObjectPath }, archiveSettings.ArchiveImportObjectSettings, archiveSettings.Overwrite, docProcess, "import object")[0];
                    docProcess.SelectedDocument = null;
                }

            }
            catch (Exception ex)
            {
                // Only ex.Message is carried into the new exception; the original exception's type
                // and stack trace are not attached.
                throw new Exception("Error archiving files to archive folder '" + Folder + "'. Please make sure the folder is reachable and has a unique name or overwriting is enabled.\n\nDetails: " + ex.Message);
            }
        }

        public void ArchiveImportObjectError(IDocumentProcess docProcess, ArchiveSettingsError archiveSettings)
        {
            if (archiveSettings != null && archiveSettings.ArchiveImportObjectSettings.Save == true)
            {
                docProcess.ArchivedImportObjectFileName = WriteToArchive(new List<string> { docProcess.CurrentMainObjectPath }, archiveSettings.ArchiveImportObjectSettings, archiveSettings.Overwrite, docProcess, "import object")[0];
            }
        }

        /// <summary>
        /// Resolves the destination folder and creates it or insists that it exists, then copies
        /// each source and returns destination paths in source order. The first source alone
        /// decides the branch: if it is a directory, every source is copied as a folder tree,
        /// otherwise each is copied as a file. An empty list makes First throw. bOverwrite only
        /// matters when a destination already exists; without it, the copy throws.
        /// </summary>
        protected List<string> WriteToArchive(List<string> srcFiles, ArchiveTypeSettings settings, bool bOverwrite, IDocumentProcess docProcess, string desc)
        {
            // ParseValuesAsText selects text conversion over path conversion, and the same choice
            // is applied to FileNamePrefix below.
            string dstFolder = settings.ParseValuesAsText ? FieldPop.ConvertText(settings.ArchiveFolder, docProcess) : FieldPop.ConvertPath(settings.ArchiveFolder, docProcess);

            if (!Directory.Exists(dstFolder))
            {
                // With IsRequireFolderExists, a missing folder is an error. Otherwise
                // Directory.CreateDirectory creates it along with any missing parents.
                if (settings.IsRequireFolderExists)
                {
                    throw new Exception("Folder '" + dstFolder + "' does not exist");
                }
                else
                {
                    Directory.CreateDirectory(dstFolder);
                }
            }

            List<string> retVal = new List<string>();

            if (((File.GetAttributes(srcFiles.First()) & FileAttributes.Directory) == FileAttributes.Directory))
            {
                int i = 0;
                foreach (var srcFile in srcFiles)
                {
                    i++;

                    DirectoryInfo dir = new DirectoryInfo(srcFile);

                    // The converted prefix is the whole destination name; folder copies get no
                    // extension added.
                    string dstFile = Path.Combine(dstFolder, settings.ParseValuesAsText ? FieldPop.ConvertText(settings.FileNamePrefix, docProcess) : FieldPop.ConvertPath(settings.FileNamePrefix, docProcess));

                    // With several sources a running number goes before the file name's extension,
                    // e.g. "out.pdf" becomes "out_2.pdf" and "out" becomes "out_2" for the second source.
                    if (srcFiles.Count > 1)
                        dstFile = Path.ChangeExtension(dstFile, null) + "_" + i + Path.GetExtension(dstFile);

                    retVal.Add(dstFile);

                    progress.Report(new ProgressMessage("\t\tArchiving " + desc + " file '" + Path.GetFileName(srcFile) + "' to " + dstFile, processId));

                    DirectoryInfo dirDest = new DirectoryInfo(dstFile);

                    // Overwrite reaches CopyAll only when the destination folder already exists
                    // and overwriting is enabled. Otherwise, any existing file inside it makes the
                    // copy throw.
                    if ((Directory.Exists(dstFile)) & bOverwrite)
                    {
                        CopyAll(dir, dirDest, true, settings.IsRequireFolderExists);
                    }
                    else
                    {
                        CopyAll(dir, dirDest, false, settings.IsRequireFolderExists);
                    }

                    if (settings.CreateTrigger)
                    {
                        // Folder copies always replace the name's extension, whatever
                        // IsTriggerNoExt says. For example, 'batch_7' with '.trg' gives
                        // 'batch_7.trg'.
                        string dstTrigger = Path.ChangeExtension(dstFile, settings.TriggerExtension);

                        progress.Report(new ProgressMessage("\t\tCreating trigger file: " + dstTrigger, processId));

                        // The trigger is empty unless docProcess.Exceptions is non-null. In that
                        // case it holds the populated error message, a blank line, and the
                        // populated stack trace.
                        File.WriteAllText(dstTrigger, docProcess.Exceptions != null ? FieldPop.ConvertText("{CEErrorMessage}", docProcess) + Environment.NewLine + Environment.NewLine + FieldPop.ConvertText("{CEErrorStackTrace}", docProcess) : "");
                    }
                }
            }
            else
            {
                int i = 0;
                foreach (string srcFile in srcFiles)
                {
                    i++;
                    FileInfo fil = new FileInfo(srcFile);

                    // The source's extension is appended unless the converted name already ends
                    // with it, compared case-insensitively. Prefix 'inv_42' with source 'a.PDF'
                    // gives 'inv_42.PDF', while prefix 'inv_42.pdf' is left as is. Any '.bsy' in
                    // the resulting path is then replaced by '.xml'.
                    string dstFile = Path.Combine(dstFolder, settings.ParseValuesAsText ? FieldPop.ConvertText(settings.FileNamePrefix, docProcess) : FieldPop.ConvertPath(settings.FileNamePrefix, docProcess));

                    //Ensure file has the correct extension
                    dstFile += Path.GetExtension(dstFile).ToLower().Equals(Path.GetExtension(fil.FullName).ToLower()) ? "" : Path.GetExtension(fil.FullName);

                    //Fix extions possibly caused by propagate feature
                    dstFile = dstFile.Replace(".bsy", ".xml");

                    // Numbering runs after the extension handling, so three sources with prefix
                    // 'inv_42.pdf' become 'inv_42_1.pdf', 'inv_42_2.pdf' and 'inv_42_3.pdf'.
                    if (srcFiles.Count > 1)
                        dstFile = Path.ChangeExtension(dstFile, null) + "_" + i + Path.GetExtension(dstFile);

                    retVal.Add(dstFile);

                    progress.Report(new ProgressMessage("\t\tArchiving " + desc + " file '" + Path.GetFileName(srcFile) + "' to " + dstFile, processId));

                    if (!Directory.Exists(dstFolder))
                    {
                        if (settings.IsRequireFolderExists)
                        {
                            throw new Exception("Folder '" + dstFolder + "' does not exist");
                        }
                        else
                        {
                            Directory.CreateDirectory(dstFolder);
                        }
                    }

                    try
                    {
                        // CopyTo without overwrite throws IOException if dstFile exists, so with
                        // Overwrite off a duplicate name ends in the catch below and is rethrown.
                        if (File.Exists(dstFile) & bOverwrite)
                        {
                            fil.CopyTo(dstFile, true);
                        }
                        else
                        {
                            fil.CopyTo(dstFile, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only a "being used by another process" failure is reported and retried,
                        // once, after one second and with overwrite forced.
                        if (ex.Message.Contains("is being used by another process"))
                        {
                            progress.Report(new ProgressMessage("File is being used by another process... trying again"));
                            Thread.Sleep(1000);
                            // A failure on this second attempt is not caught and propagates to the
                            // caller.
                            fil.CopyTo(dstFile, true);
                        }
                        else
                        {
                            throw;
                        }
                    }

                    //Create the archive trigger
                    if (settings.CreateTrigger)
                    {
                        string dstTrigger;
                        // With IsTriggerNoExt, the trigger replaces the copy's extension
                        // ('inv_42.pdf' becomes 'inv_42.trg'); otherwise it is appended
                        // ('inv_42.pdf.trg'). The TriggerExtension setter supplies the leading
                        // dot.
                        if (settings.IsTriggerNoExt == true)
                        { //Change existing extension
                            dstTrigger = Path.ChangeExtension(dstFile, settings.TriggerExtension);
                        }
                        else
                        { //Add
                            dstTrigger = dstFile + settings.TriggerExtension;
                        }
                        progress.Report(new ProgressMessage("\t\tCreating trigger file: " + dstTrigger, processId));

                        File.WriteAllText(dstTrigger, docProcess.Exceptions != null ? FieldPop.ConvertText("{CEErrorMessage}", docProcess) + Environment.NewLine + Environment.NewLine + FieldPop.ConvertText("{CEErrorStackTrace}", docProcess) : "");
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Copies a directory tree recursively. The folder-exists check applies to the folder that
        /// holds the target, so it can only fail for the top-level target's archive folder.
        /// </summary>
        void CopyAll(DirectoryInfo source, DirectoryInfo target, bool bOverwrite, bool isRequireFolderExists)
        {
            // Directory.CreateDirectory succeeds on an existing folder, so an existing target is
            // reused and only the file copies can collide.
            if (!Directory.Exists(target.Parent.FullName) & isRequireFolderExists)
            {
                throw new Exception("Folder '" + target.Parent.FullName + "' does not exist");
            }
            else
            {
                Directory.CreateDirectory(target.FullName);
            }

            foreach (FileInfo fi in source.GetFiles())
            {
                // Files are copied before subfolders. With bOverwrite false, an existing file of
                // the same name throws IOException.
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), bOverwrite);
            }
            // just recursion for getting all the folders from the source folder
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name); // actually creates the directory :)
                CopyAll(diSourceSubDir, nextTargetSubDir, bOverwrite, isRequireFolderExists);
            }
        }

        /// <summary>
        /// Clears the selected document first, so conversion of the reply folder and name sees no
        /// document, then archives the single reply message file.
        /// </summary>
        protected void ArchiveMessageReply(IDocumentProcess docProcess, ArchiveSettingsImported archiveSettings, string folderCaption)
        {
            string Folder = "";

            docProcess.SelectedDocument = null;

            try
            {
                if (archiveSettings != null && archiveSettings.ArchiveMessageReplySettings.Save)
                {
                    Folder = archiveSettings.ArchiveMessageReplySettings.ArchiveFolder;
                    docProcess.ArchivedMessageReplyFileName = WriteToArchive(new List<string> { docProcess.CurrentReplyMessagePath }, archiveSettings.ArchiveMessageReplySettings, archiveSettings.Overwrite, docProcess, "message reply")[0];
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error archiving files to '" + folderCaption + "' folder '" + Folder + "'. Please make sure the folder is reachable and has a unique name or overwriting is enabled.\n\nDetails: " + ex.Message);
            }
        }

        /// <summary>
        /// For a mail message the original list is rebuilt from the attachments; otherwise the listed
        /// documents are archived. Archived paths are then copied onto matching
        /// export stats by original file name.
        /// </summary>
        protected void ArchiveOriginalsError(IDocumentProcess docProcess, ArchiveSettingsError archiveSettings)
        {
            string Folder = "";

            try
            {
                //Save the original files
                if (archiveSettings != null && archiveSettings.ArchiveOriginalSettings.Save)
                {
                    Folder = archiveSettings.ArchiveOriginalSettings.ArchiveFolder;

                    // Names attachments in the ERR working folder. It advances only for
                    // attachments that are saved, so names run 1, 2, 3 with no gaps for skipped
                    // ones.
                    int i = 1;
                    if (docProcess.CurrentMainObject is MailMessage email)
                    {
                        // The list is emptied and rebuilt, so its previous contents are replaced
                        // by the attachments found here.
                        docProcess.OriginalImportedFiles.Clear();
                        foreach (Aspose.Email.Attachment item in email.Attachments)
                        {
                            // Attachments without a content disposition are skipped and not
                            // archived.
                            if (item.ContentDisposition != null)
                            {
                                string f = item.Name;
                                // Naming by counter plus original extension keeps same-named
                                // attachments apart. For example, the second saved attachment
                                // 'scan.tif' is written as '2.tif' in the ERR subfolder of the
                                // attachment working folder.
                                string fp = Path.Combine(Path.Combine(docProcess.AttachmentWorkingFolder, "ERR"), (i++) + Path.GetExtension(f));

                                if (!Directory.Exists((Path.Combine(docProcess.AttachmentWorkingFolder, "ERR"))))
                                {
                                    Directory.CreateDirectory(Path.Combine(docProcess.AttachmentWorkingFolder, "ERR"));
                                }

                                item.Save(fp);
                                docProcess.OriginalImportedFiles.Add(new WorkflowDocument(item.Name, fp));
                                docProcess.SelectedDocument = docProcess.OriginalImportedFiles.Last();

                                // Each attachment is archived right after it is saved, and only
                                // the first destination is kept as ArchivedOrgPage.
                                docProcess.SelectedDocument.ArchivedOrgPage = WriteToArchive(docProcess.SelectedDocument.Media.Select(p => p.FileName).ToList(), archiveSettings.ArchiveOriginalSettings, archiveSettings.Overwrite, docProcess, "original")[0];

                                docProcess.SelectedDocument = null;
                            }
                        }
                    }
                    else //array of documents
                    {
                        foreach (var item in docProcess.OriginalImportedFiles)
                        {
                            docProcess.SelectedDocument = item;
                            docProcess.SelectedDocument.ArchivedOrgPage = WriteToArchive(docProcess.SelectedDocument.Media.Select(p => p.FileName).ToList(), archiveSettings.ArchiveOriginalSettings, archiveSettings.Overwrite, docProcess, "original")[0];
                            docProcess.SelectedDocument = null;
                        }
                    }

                    // Matching uses case-sensitive string Equals and takes the first document
                    // found; stats with no match keep their current value.
                    if (docProcess.BatchStructures != null)
                    {
                        foreach (var batch in docProcess.BatchStructures)
                        {
                            foreach (StatsExportDoc doc in batch.StatsExportDocs)
                            {
                                WorkflowDocument workflowDoc = docProcess.OriginalImportedFiles.FirstOrDefault(p => p.OriginalFileName.Equals(doc.OriginalFileName));
                                if (workflowDoc != null)
                                {
                                    doc.ArchivedOrgPage = workflowDoc.ArchivedOrgPage;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error archiving original attachments to error folder '" + Folder + "'. Please make sure the folder is reachable and has a unique name or overwriting is enabled.\n\nDetails: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Releases nothing; it exists for the IDisposable contract.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

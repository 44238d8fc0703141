/*
 * Runs one archive stage from the command line. Main loads a profile whose root element names its
 * settings type and validates it. It then either migrates the profile's field templates and writes
 * the result to standard output, or has BuildProcess turn the other arguments into a
 * DocumentProcess. In the second case it hands that process to the Archiver stage named by the
 * second argument, and PrintRecorded shows the archived names the stage wrote back into it. Exit
 * code 2 means bad usage, 1 means validation messages or a stage that threw, and 0 means success.
 */
using Aspose.Email;
using CECommon;
using CECommon.Structures;
using CEActArchive;
using CEActArchive.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace ArchiveHost
{
    /// <summary>
    /// Does the host's part: loads an archive profile, builds the document process from the
    /// arguments, runs one Archiver stage and prints what it recorded.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Prints each progress message as it is reported.
        /// </summary>
        private class ConsoleProgress : IProgress<ProgressMessage>
        {
            public void Report(ProgressMessage value)
            {
                Console.WriteLine(value.Message);
            }
        }

        public static int Main(string[] args)
        {
            // Both modes need a profile, a mode and at least one more argument: the main object,
            // or a first old=new pair for migrate.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: ArchiveHost <profile.xml> imported|error|reply|reply-error <main-object> [original=|exported=|error=]<file>[,<file>...] ...");
                Console.WriteLine("       ArchiveHost <profile.xml> migrate <old>=<new> ...");
                return 2;
            }

            XmlDocument xml = new XmlDocument();
            xml.Load(args[0]);
            // The root element's name must be the full name of a type in the settings assembly,
            // such as CEActArchive.Settings.ArchiveSettingsImported, which is how SaveToXml names
            // it; GetType with true throws for any other name, and nothing here catches that.
            ArchiveSettings settings = (ArchiveSettings)Activator.CreateInstance(typeof(ArchiveSettings).Assembly.GetType(xml.DocumentElement.Name, true));
            // Loading with optional set lets a profile that lacks some settings elements keep
            // their defaults instead of throwing.
            settings.LoadFromXml(xml.DocumentElement, true);

            var results = settings.Validate();
            foreach (var result in results)
            {
                Console.WriteLine(result.Message);
            }
            // Any validation message stops the run before the mode is read, so migrate also needs
            // a valid profile.
            if (results.Count > 0)
                return 1;

            if (args[1] == "migrate")
            {
                // Each argument after the mode is split at its first '=' into an old and a new
                // field name, so 'a=b=c' renames a to 'b=c'; an argument without '=' throws, and
                // so does an old name given twice.
                settings.Migrate(new ConfigMigration(args.Skip(2).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[1])));
                XmlDocument output = new XmlDocument();
                output.AppendChild(settings.SaveToXml(output));
                output.Save(Console.Out);
                Console.WriteLine();
                return 0;
            }

            // BuildProcess runs outside the try, so a failure while parsing an .eml main object
            // does not become exit code 1.
            DocumentProcess docProcess = BuildProcess(args);
            try
            {
                using (Archiver archiver = new Archiver(new ConsoleProgress(), 1, CancellationToken.None))
                {
                    FieldPopulator pop = new FieldPopulator();
                    archiver.FieldPop = pop;
                    switch (args[1])
                    {
                        case "imported":
                            archiver.Execute(docProcess, settings, pop);
                            break;
                        case "error":
                            // The error stage gets one exception naming the main object's file,
                            // such as "Import of 'mail.eml' failed" for in/mail.eml, which
                            // {CEErrorMessage} can then show in templates.
                            docProcess.Exceptions = new List<Exception> { new Exception("Import of '" + Path.GetFileName(args[2]) + "' failed") };
                            // 'as' gives null when the profile is of another settings type than
                            // this stage takes, and that null is passed on.
                            archiver.ArchiveMessageError(docProcess, settings as ArchiveSettingsError);
                            break;
                        case "reply":
                            archiver.ArchiveMessageReplyImported(docProcess, settings as ArchiveSettingsImported);
                            break;
                        case "reply-error":
                            archiver.ArchiveMessageReplyFileError(docProcess, settings as ArchiveSettingsError);
                            break;
                        default:
                            Console.WriteLine("unknown stage '" + args[1] + "'");
                            return 2;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            PrintRecorded(docProcess);
            return 0;
        }

        /// <summary>
        /// The main object and the documents named on the command line, with one batch holding a
        /// stats document for each exported document.
        /// </summary>
        private static DocumentProcess BuildProcess(string[] args)
        {
            // The main object path also serves as the message path, so {CEFileName} gives its file
            // name while no document is selected; the reply path is set only for stages starting
            // with 'reply', and the main object is parsed as mail only for an .eml extension in
            // any letter case.
            DocumentProcess retVal = new DocumentProcess
            {
                CurrentMainObjectPath = args[2],
                CurrentMessagePath = args[2],
                CurrentReplyMessagePath = args[1].StartsWith("reply") ? args[2] : null,
                CurrentMainObject = Path.GetExtension(args[2]).Equals(".eml", StringComparison.OrdinalIgnoreCase) ? MailMessage.Load(args[2]) : null,
                AttachmentWorkingFolder = Directory.CreateTempSubdirectory("ArchiveHost").FullName
            };

            BatchStructure batch = new BatchStructure();
            retVal.BatchStructures.Add(batch);
            foreach (string arg in args.Skip(3))
            {
                // Splitting stops at the first '=', so 'exported=b.pdf,b2.pdf' gives kind
                // 'exported' and files 'b.pdf,b2.pdf'; an argument without '=' is an original, and
                // a path that itself holds '=' needs a kind prefix or its start is read as the
                // kind.
                string[] kindFiles = arg.Split('=', 2);
                string[] files = kindFiles.Last().Split(',');
                // The first file names the document and is its first media file; the rest, b2.pdf
                // above, follow as more media in order.
                WorkflowDocument doc = new WorkflowDocument(Path.GetFileName(files[0]), files[0]);
                doc.Media.AddRange(files.Skip(1).Select(f => new MediaFile(f)));

                // Any other kind, 'original' or a misspelt one, is filed as an original.
                switch (kindFiles.Length > 1 ? kindFiles[0] : "original")
                {
                    case "exported":
                        retVal.CurrentExportDocuments.Add(doc);
                        // A stats entry of the same name lets a stage record where that document's
                        // original went, as the error stage does for mail attachments.
                        batch.StatsExportDocs.Add(new StatsExportDoc { OriginalFileName = doc.OriginalFileName });
                        break;
                    case "error":
                        retVal.AllExportDocumentsError.Add(doc);
                        break;
                    default:
                        retVal.OriginalImportedFiles.Add(doc);
                        break;
                }
            }
            return retVal;
        }

        private static void PrintRecorded(DocumentProcess docProcess)
        {
            Console.WriteLine("Recorded:");
            foreach (var doc in docProcess.OriginalImportedFiles)
            {
                Console.WriteLine("  original " + doc.OriginalFileName + " -> " + doc.ArchivedOrgPage);
            }
            foreach (var doc in docProcess.CurrentExportDocuments.Concat(docProcess.AllExportDocumentsError))
            {
                Console.WriteLine("  document " + doc.OriginalFileName + " -> " + string.Join(", ", doc.ArchivedMedia.Select(m => m.FileName)));
            }
            Console.WriteLine("  import object -> " + docProcess.ArchivedImportObjectFileName);
            Console.WriteLine("  message reply -> " + docProcess.ArchivedMessageReplyFileName);
            foreach (var doc in docProcess.BatchStructures.SelectMany(b => b.StatsExportDocs))
            {
                Console.WriteLine("  stats " + doc.OriginalFileName + " -> " + doc.ArchivedOrgPage);
            }
        }
    }
}

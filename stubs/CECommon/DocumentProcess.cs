// Stand-in for the host's common library CECommon: the host's document process and field populator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CECommon
{
    /// <summary>
    /// Plain state of one document process; lists start empty and Exceptions null.
    /// </summary>
    public class DocumentProcess : IDocumentProcess
    {
        public string CurrentMessagePath { get; set; }
        public string CurrentReplyMessagePath { get; set; }
        public string CurrentMainObjectPath { get; set; }
        public object CurrentMainObject { get; set; }
        public string AttachmentWorkingFolder { get; set; }
        public WorkflowDocument SelectedDocument { get; set; }
        public List<WorkflowDocument> OriginalImportedFiles { get; } = new List<WorkflowDocument>();
        public List<WorkflowDocument> CurrentExportDocuments { get; } = new List<WorkflowDocument>();
        public List<WorkflowDocument> AllExportDocumentsError { get; } = new List<WorkflowDocument>();
        public List<BatchStructure> BatchStructures { get; } = new List<BatchStructure>();
        public List<Exception> Exceptions { get; set; }
        public string ArchivedImportObjectFileName { get; set; }
        public string ArchivedMessageReplyFileName { get; set; }
    }

    /// <summary>
    /// Resolves {CEFileName}, {CEErrorMessage} and {CEErrorStackTrace}; other fields stay as written.
    /// </summary>
    public class FieldPopulator : IFieldPopulator
    {
        public string ConvertText(string template, IDocumentProcess docProcess)
        {
            return Convert(template, docProcess, false);
        }

        /// <summary>
        /// As ConvertText, with characters not allowed in a file name replaced by '_' in each value.
        /// </summary>
        public string ConvertPath(string template, IDocumentProcess docProcess)
        {
            return Convert(template, docProcess, true);
        }

        private static string Convert(string template, IDocumentProcess docProcess, bool asPath)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return Regex.Replace(template, @"\{(\w+)\}", m =>
            {
                string retVal = FieldValue(m.Groups[1].Value, docProcess);
                if (retVal == null)
                    return m.Value;
                return asPath ? new string(retVal.Select(c => invalid.Contains(c) ? '_' : c).ToArray()) : retVal;
            });
        }

        private static string FieldValue(string field, IDocumentProcess docProcess)
        {
            switch (field)
            {
                case "CEFileName":
                    return docProcess.SelectedDocument != null ? docProcess.SelectedDocument.OriginalFileName : Path.GetFileName(docProcess.CurrentMessagePath);
                case "CEErrorMessage":
                    return string.Join(Environment.NewLine, (docProcess.Exceptions ?? new List<Exception>()).Select(e => e.Message));
                case "CEErrorStackTrace":
                    return string.Join(Environment.NewLine, (docProcess.Exceptions ?? new List<Exception>()).Select(e => e.StackTrace));
                default:
                    return null;
            }
        }
    }
}

// Stand-in for the host's common library CECommon: the documents and records of a process.
using System.Collections.Generic;
using CECommon.Structures;

namespace CECommon
{
    /// <summary>
    /// A document of the process and the media files that make it up.
    /// </summary>
    public class WorkflowDocument
    {
        public WorkflowDocument(string originalFileName, string filePath)
        {
            OriginalFileName = originalFileName;
            Media.Add(new MediaFile(filePath));
        }

        public string OriginalFileName { get; set; }
        public List<MediaFile> Media { get; } = new List<MediaFile>();
        public string OriginalStoredFileName { get; set; }
        public string ArchivedOrgPage { get; set; }
        public List<ArchivedDocStruct> ArchivedMedia { get; } = new List<ArchivedDocStruct>();
    }
}

namespace CECommon.Structures
{
    /// <summary>
    /// A progress line, optionally tagged with the process it belongs to.
    /// </summary>
    public class ProgressMessage
    {
        public ProgressMessage(string message, int processId = 0)
        {
            Message = message;
            ProcessId = processId;
        }

        public string Message { get; }
        public int ProcessId { get; }
    }

    /// <summary>
    /// One file of a document.
    /// </summary>
    public class MediaFile
    {
        public MediaFile(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; set; }
    }

    /// <summary>
    /// Where one media file was archived.
    /// </summary>
    public class ArchivedDocStruct
    {
        public ArchivedDocStruct(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    /// <summary>
    /// Statistics of one exported document.
    /// </summary>
    public class StatsExportDoc
    {
        public string OriginalFileName { get; set; }
        public string ArchivedOrgPage { get; set; }
    }

    /// <summary>
    /// One batch of the process with its export statistics.
    /// </summary>
    public class BatchStructure
    {
        public List<StatsExportDoc> StatsExportDocs { get; } = new List<StatsExportDoc>();
    }
}

// Stand-in for the host's common library CECommon: the interfaces that the activity uses.
using System;
using System.Collections.Generic;
using System.Xml;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    /// <summary>
    /// An activity that the host calls for each document process.
    /// </summary>
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
    }

    /// <summary>
    /// The state of one document process: its files, the selected document and what was archived.
    /// </summary>
    public interface IDocumentProcess
    {
        string CurrentMessagePath { get; }
        string CurrentReplyMessagePath { get; }
        string CurrentMainObjectPath { get; }
        object CurrentMainObject { get; }
        string AttachmentWorkingFolder { get; }
        WorkflowDocument SelectedDocument { get; set; }
        List<WorkflowDocument> OriginalImportedFiles { get; }
        List<WorkflowDocument> CurrentExportDocuments { get; }
        List<WorkflowDocument> AllExportDocumentsError { get; }
        List<BatchStructure> BatchStructures { get; }
        List<Exception> Exceptions { get; }
        string ArchivedImportObjectFileName { get; set; }
        string ArchivedMessageReplyFileName { get; set; }
    }

    /// <summary>
    /// Resolves {Field} templates against a document process.
    /// </summary>
    public interface IFieldPopulator
    {
        string ConvertText(string template, IDocumentProcess docProcess);
        string ConvertPath(string template, IDocumentProcess docProcess);
    }

    /// <summary>
    /// Settings that can check themselves.
    /// </summary>
    public interface IValidate
    {
        List<ValidateResult> Validate();
    }

    /// <summary>
    /// Settings whose field templates can be migrated.
    /// </summary>
    public interface IMigrate
    {
        void Migrate(ConfigMigration migration);
    }

    /// <summary>
    /// Settings that are saved to and loaded from XML.
    /// </summary>
    public interface ISettingsObject
    {
        XmlElement SaveToXml(XmlDocument xml);
        ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
    }
}

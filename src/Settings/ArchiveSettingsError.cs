/*
 * Concrete archive settings type for the error path; it adds nothing to the base.
 */
using System;
using CECommon;
using CECommon.Interfaces;

namespace CEActArchive.Settings
{
    [Serializable]
    public class ArchiveSettingsError : ArchiveSettings
    {
        public ArchiveSettingsError()
            : base()
        {
        }
    }
}

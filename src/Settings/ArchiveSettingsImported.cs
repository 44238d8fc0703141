/*
 * Concrete archive settings type for the imported path; it adds nothing to the base.
 */
using System;
using CECommon;
using CECommon.Interfaces;

namespace CEActArchive.Settings
{
    [Serializable]
    public class ArchiveSettingsImported : ArchiveSettings
    {
        public ArchiveSettingsImported()
            : base()
        {
        }
    }
}

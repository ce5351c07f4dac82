/*
 * Holds update details as plain settable properties; IsUpdateAvailable is stored separately and
 * not computed from the two versions.
 */
using System;

namespace AutoUpdater.Net.Model
{
    public class UpdateInfo
    {
        public string Title { get; set; }

        public Uri DownloadURL { get; set; }

        public Uri ChangelogURL { get; set; }

        public Version CurrentVersion { get; set; }

        public Version InstalledVersion { get; set; }

        public bool IsUpdateAvailable { get; set; }
    }
}

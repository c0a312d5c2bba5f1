using System;
using System.Collections.Generic;
using System.Drawing;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker
{
    // What the host of the pickers answers and is told while they run (ClassicBurn's MainWindow implements it).
    public interface IPickerCallback
    {
        void ClearCallback();
        bool OnHelp();
        bool OnPickerRecentFilesAction(WPFUI.MenuItemOperation operation, string fileName);
        void PercentComplete2(int percent, string fileName, string fileId, int providerId, long kbSpeed);
        void ProgressStats(long completed, long pending, long inProcess, long skipped);
        void RestoreCallback();
        void SetFileNotFound();
        bool IsAbortByUser();
        void OnProgressValue(int value);
        void OnProgressText(string text);
        /// <summary>
        /// Open hides every provider for which this returns true.
        /// </summary>
        bool IsRestrictedProvider(int provider_id);
        void RunLogText(int opcode, int error, string name);
    }

    public enum PickerType
    {
        Standard,
        StandardService,
        Cloud,
        PersonalCloud,
        SharePoint,
        FTP,
        SUGARSYNC,
    }

    [Flags]
    public enum PickerOpenFlags
    {
        None = 0,
        Download = 1,
        RadioEnable = 2,
    }

    [Flags]
    public enum PickerDisplayLocations
    {
        None = 0,
        LocalButton = 1,
        CloudButton = 2,
        ShareLink = 4,
        ShareLinkOption = 8,
        CloudSyncButton = 16,
    }

    [Flags]
    public enum PickerDownloadAndUploadFlags
    {
        None = 0,
        FromDownloadFlags = 1,
        FileDevNode = 2,
        DriveDevNode = 4,
        Subfolders = 8,
    }

    // The entries picked in one provider, as Open returns them and Download takes them.
    public class DownloadList : List<ICloudEntry>
    {
        /// <summary>
        /// The provider the entries belong to; Open also returns it as providerId.
        /// </summary>
        public int ProviderId { get; set; }
    }

    // The host's own registry key, above the providers' keys; the picker remembers there the provider last used.
    public static class HostApp
    {
        /// <summary>
        /// Null until SetGlobalKey runs; until then, Open neither reads nor stores the last
        /// provider.
        /// </summary>
        public static RegistryKey GlobalKey { get; private set; }

        /// <summary>
        /// Set it before Open so that the last provider is kept in the registry between runs.
        /// </summary>
        public static void SetGlobalKey(RegistryKey key)
        {
            GlobalKey = key;
        }
    }

    // The icon of every provider until it has its own.
    static class PlaceholderIcon
    {
        /// <summary>
        /// One icon, loaded on first use and returned to every provider, so no caller may dispose
        /// it.
        /// </summary>
        static readonly Lazy<Icon> BlankIcon = new Lazy<Icon>(() => new Icon(typeof(PlaceholderIcon).Assembly.GetManifestResourceStream("CloudStoragePicker.Blank.ico")));

        public static Icon Blank
        {
            get { return BlankIcon.Value; }
        }
    }
}

namespace CloudStoragePicker.WPFUI
{
    // The actions of the WPF picker's recent-files menu; this picker keeps no recent files.
    public enum MenuItemOperation
    {
    }
}

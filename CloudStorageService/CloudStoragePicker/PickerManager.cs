using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace CloudStoragePicker
{
    // The pickers the host registered, and the modal dialogs that pick cloud entries and download them.
    public class PickerManager
    {
        const string LastProviderValue = "LastProvider";
        static readonly PickerManager instance = new PickerManager();

        /// <summary>
        /// Sorted by id, so the providers reach the picker form in ascending id order, whatever the
        /// order they were registered in.
        /// </summary>
        readonly SortedDictionary<int, Picker> _pickers = new SortedDictionary<int, Picker>();
        /// <summary>
        /// Kept so that a picker registered after TryInit still gets the host's callback.
        /// </summary>
        IPickerCallback _callback;

        public static PickerManager Instance
        {
            get { return instance; }
        }

        // Builds and initialises the creator's picker (on the UI thread); a picker of the same id is replaced.
        public void RegisterPickerCreatorAndInit(PickerCreator creator)
        {
            var picker = creator.CreatePicker();
            // This is null while TryInit has not run yet; TryInit hands the callback over later.
            picker.Callback = _callback;
            _pickers[creator.Id] = picker;
        }

        public void UnRegisterPickerCreator(PickerCreator creator)
        {
            _pickers.Remove(creator.Id);
        }

        // Hands the host's callback to every picker; false when none is registered.
        public bool TryInit(IPickerCallback callback)
        {
            _callback = callback;
            foreach (var picker in _pickers.Values)
                picker.Callback = callback;
            return _pickers.Count > 0;
        }

        // The modal picker over the registered providers the host allows: null when the user cancels. The entries are
        // downloaded straight into the target folder, so output stays as it is.
        public DownloadList Open(IntPtr owner, string pickerName, string okText, string title, PickerOpenFlags flags, string filter,
            ref int filterIndex, out int providerId, ref string output, ref string initialFile, string extensions,
            PickerDisplayLocations locations, int reserved, DownloadList recentFiles)
        {
            providerId = 0;
            // Before TryInit, no provider is hidden.
            var pickers = _pickers.Values.Where(picker => _callback == null || !_callback.IsRestrictedProvider(picker.Id)).ToList();
            var globalKey = HostApp.GlobalKey;
            // 0 when the host key is unset or holds no value yet.
            int lastProvider = globalKey != null ? (int)globalKey.GetValue(LastProviderValue, 0) : 0;
            using (var form = new PickerForm(pickerName, okText, pickers, lastProvider, filter, filterIndex, _callback))
            {
                // On cancel, providerId stays 0 and the remembered provider is left as it was.
                if (form.ShowDialog(Owner(owner)) != DialogResult.OK)
                    return null;
                providerId = form.Selection.ProviderId;
                if (globalKey != null)
                    globalKey.SetValue(LastProviderValue, providerId);
                return form.Selection;
            }
        }

        // Downloads the files, and the folders (with their sub-folders under Subfolders), into targetPath under a modal
        // progress: true when all are on disk, false when the user cancels; a failure is thrown.
        public bool Download(IntPtr owner, string title, Icon icon, string cancelText, PickerDownloadAndUploadFlags flags, string targetPath,
            DownloadList files, object reserved1, object reserved2, object reserved3)
        {
            using (var form = new DownloadForm(title, icon, cancelText, files, targetPath, (flags & PickerDownloadAndUploadFlags.Subfolders) != 0, _callback))
            {
                var result = form.ShowDialog(Owner(owner));
                // A failure wins over the dialog result and is rethrown with its original stack
                // trace.
                if (form.Error != null)
                    ExceptionDispatchInfo.Capture(form.Error).Throw();
                return result == DialogResult.OK;
            }
        }

        static IWin32Window Owner(IntPtr handle)
        {
            // A zero handle shows the dialog as ShowDialog() would, with no explicit owner.
            return handle == IntPtr.Zero ? null : new OwnerWindow(handle);
        }

        /// <summary>
        /// Lets a native window handle own a WinForms dialog.
        /// </summary>
        sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }
}

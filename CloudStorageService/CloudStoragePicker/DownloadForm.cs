/*
 * Downloads the picked entries into a target folder, one at a time, while a modal window shows
 * progress. OnShown starts DownloadAll and maps its outcome to a DialogResult: OK, Cancel, or
 * Abort with Error set. Folders are walked recursively, and every file and folder gets a name that
 * is free in its destination. Cancel, the callback's abort and closing the window all cancel the
 * same token.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService;

namespace CloudStoragePicker
{
    // Download's modal progress: puts each picked file, and each picked folder with its content, into the target folder.
    class DownloadForm : Form
    {
        readonly DownloadList _files;
        readonly string _targetPath;
        readonly bool _subfolders;
        readonly IPickerCallback _callback;
        readonly Label _text = new Label { Name = "text", AutoEllipsis = true };
        readonly ProgressBar _progress = new ProgressBar { Name = "progress" };
        readonly Button _cancel = new Button { Name = "cancel" };
        readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Null until the window is shown. OnFormClosing reads it.
        /// </summary>
        Task _download;

        public DownloadForm(string title, Icon icon, string cancelText, DownloadList files, string targetPath, bool subfolders, IPickerCallback callback)
        {
            _files = files;
            _targetPath = targetPath;
            _subfolders = subfolders;
            _callback = callback;
            Text = title;
            if (icon != null)
                Icon = icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 110);
            _text.SetBounds(12, 12, 396, 20);
            _progress.SetBounds(12, 38, 396, 20);
            _cancel.SetBounds(333, 75, 75, 25);
            _cancel.Text = cancelText;
            _cancel.Click += (sender, e) => Cancel();
            Controls.AddRange(new Control[] { _text, _progress, _cancel });
        }

        /// <summary>
        /// The failure behind an Abort result. It stays null after OK or Cancel.
        /// </summary>
        public Exception Error { get; private set; }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _download = DownloadAll();
            try
            {
                await _download;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Any failure after a cancel request counts as a cancel, even when it is not an
                // OperationCanceledException.
                if (ex is OperationCanceledException || _cancellation.IsCancellationRequested)
                {
                    DialogResult = DialogResult.Cancel;
                    return;
                }
                Error = ex;
                // The caller is also told when the failure is a missing file.
                if (ex is CloudFileNotFoundException && _callback != null)
                    _callback.SetFileNotFound();
                DialogResult = DialogResult.Abort;
            }
        }

        void Cancel()
        {
            _cancellation.Cancel();
            _cancel.Enabled = false;
        }

        // Closing the window cancels; it closes when the download has stopped.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window stays open while the download runs. The cancel request makes it stop, and
            // OnShown then sets DialogResult, which closes the window.
            if (_download != null && !_download.IsCompleted)
            {
                e.Cancel = true;
                Cancel();
            }
            base.OnFormClosing(e);
        }

        async Task DownloadAll()
        {
            Directory.CreateDirectory(_targetPath);
            // Entries are downloaded one after another, in list order.
            foreach (var entry in _files)
                await DownloadEntry(entry, _targetPath);
        }

        async Task DownloadEntry(ICloudEntry entry, string folder)
        {
            var token = _cancellation.Token;
            // Checked before each entry, so a cancel also stops between files that do not check
            // the token themselves.
            token.ThrowIfCancellationRequested();
            // Folders are renamed too: a picked folder whose name is taken gets a numbered new
            // folder instead of merging.
            string path = FreePath(folder, entry.Name);
            var cloudFolder = entry as ICloudFolder;
            if (cloudFolder == null)
            {
                await DownloadFile((ICloudFile)entry, path, token);
                return;
            }
            Directory.CreateDirectory(path);
            foreach (var child in await cloudFolder.List(token))
            {
                // Without subfolders, only the files directly inside a picked folder are
                // downloaded.
                if (_subfolders || !(child is ICloudFolder))
                    await DownloadEntry(child, path);
            }
        }

        async Task DownloadFile(ICloudFile file, string path, CancellationToken token)
        {
            _text.Text = file.Name;
            _progress.Value = 0;
            if (_callback != null)
                _callback.OnProgressText(file.Name);
            // Progress<long> created on the UI thread posts each report back to it, so
            // ShowProgress may touch the controls.
            var progress = new Progress<long>(done => ShowProgress(file, done));
            using (var stream = File.Create(path))
            {
                var readWrite = file as ICloudFileReadWrite;
                var downloadUpload = file as ICloudFileDownloadUpload;
                // The file's download interfaces are tried in this order. A file that has none of
                // them fails at the cast.
                if (readWrite != null)
                    await readWrite.ReadStream(Utils.DownloadAction(stream, token, ((IProgress<long>)progress).Report), 0, -1, token);
                else if (downloadUpload != null)
                    await downloadUpload.Download(0, -1, stream, token, ((IProgress<long>)progress).Report);
                else
                    await ((ICloudFileDownloadUploadExternal)file).DownloadExternal(stream, token, ((IProgress<long>)progress).Report);
            }
        }

        void ShowProgress(ICloudFile file, long done)
        {
            // For a 200-byte file with 50 bytes done, percent is 25. Reports past the size are
            // capped at 100, and an empty file counts as 100.
            int percent = file.FileSize > 0 ? (int)Math.Min(100, done * 100 / file.FileSize) : 100;
            _progress.Value = percent;
            if (_callback == null)
                return;
            _callback.OnProgressValue(percent);
            _callback.PercentComplete2(percent, file.Name, file.Id, _files.ProviderId, 0);
            // An abort from the caller's side cancels just like the Cancel button.
            if (_callback.IsAbortByUser())
                Cancel();
        }

        // The name in the folder, numbered when an entry of that name is there already. A name that is a path, or that
        // leads out of the folder, is refused.
        static string FreePath(string folder, string name)
        {
            // "a/b" yields "b" as file name and is refused, and so are "." and "..".
            if (name == "." || name == ".." || Path.GetFileName(name) != name)
                throw new IOException("\"" + name + "\" is not a name in " + folder + ".");
            string path = Path.Combine(folder, name);
            // If "report.txt" exists, "report (2).txt" is tried next, then "report (3).txt", until
            // a name is free as both file and folder.
            for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            return path;
        }
    }
}

/*
 * Runs the modal dialog that picks cloud entries. Choosing a provider signs in through its Picker
 * and opens its Documents folder or its root, and each opened folder is listed on the right. The
 * open path is a stack: activating a folder pushes it and Up pops it. Every load starts with
 * StartLoading, which cancels the previous load's token, so a late result from an earlier provider
 * or folder is dropped. OK puts the selected entries, with the provider's id, into Selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService;

namespace CloudStoragePicker
{
    // Open's dialog: choose a provider (signing in when needed), browse its folders, select files and folders.
    class PickerForm : Form
    {
        readonly IPickerCallback _callback;
        /// <summary>
        /// Null when the filter has no pattern at the chosen index; then every file is listed.
        /// </summary>
        readonly Regex _filter;
        readonly ListBox _providers = new ListBox { Name = "providers", DisplayMember = "Name", IntegralHeight = false };
        readonly Label _description = new Label { Name = "description" };
        readonly Button _signOut = new Button { Name = "signOut", Text = "Sign out", Enabled = false };
        readonly Button _up = new Button { Name = "up", Text = "Up", Enabled = false };
        readonly Label _path = new Label { Name = "path", AutoEllipsis = true };
        readonly ListView _entries = new ListView { Name = "entries", View = View.Details, FullRowSelect = true, HideSelection = false };
        readonly Label _status = new Label { Name = "status", AutoEllipsis = true };
        readonly Button _help = new Button { Name = "help", Text = "Help" };
        readonly Button _ok = new Button { Name = "ok", Enabled = false };
        readonly Button _cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
        /// <summary>
        /// The path from the start folder to the folder shown, which is on top.
        /// </summary>
        readonly Stack<ICloudFolder> _folders = new Stack<ICloudFolder>();
        /// <summary>
        /// Chosen in the constructor but selected only in OnShown, so the first sign-in starts once
        /// the dialog is on screen.
        /// </summary>
        readonly Picker _providerToSelect;
        Picker _picker;
        CancellationTokenSource _loading = new CancellationTokenSource();

        public PickerForm(string title, string okText, IList<Picker> pickers, int lastProvider, string filter, int filterIndex, IPickerCallback callback)
        {
            _callback = callback;
            _filter = FilterPattern(filter, filterIndex);
            Text = title;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 460);
            MinimumSize = new Size(500, 300);
            _ok.Text = okText;
            AcceptButton = _ok;
            CancelButton = _cancel;

            _providers.SetBounds(12, 12, 170, 300);
            _providers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            _description.SetBounds(12, 318, 170, 60);
            _description.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _signOut.SetBounds(12, 384, 90, 25);
            _signOut.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _up.SetBounds(194, 12, 60, 25);
            _path.SetBounds(262, 17, 446, 20);
            _path.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _entries.SetBounds(194, 43, 514, 340);
            _entries.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _entries.Columns.Add("Name", 280);
            _entries.Columns.Add("Size", 90, HorizontalAlignment.Right);
            _entries.Columns.Add("Modified", 130);
            _status.SetBounds(194, 389, 514, 20);
            _status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _help.SetBounds(12, 423, 75, 25);
            _help.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _ok.SetBounds(552, 423, 75, 25);
            _cancel.SetBounds(633, 423, 75, 25);
            _ok.Anchor = _cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.AddRange(new Control[] { _providers, _description, _signOut, _up, _path, _entries, _status, _help, _ok, _cancel });

            _providers.SelectedIndexChanged += (sender, e) => ShowProvider();
            _signOut.Click += OnSignOut;
            _up.Click += (sender, e) => { _folders.Pop(); ShowFolder(); };
            _entries.ItemActivate += OnItemActivate;
            _entries.SelectedIndexChanged += (sender, e) => _ok.Enabled = _entries.SelectedItems.Count > 0;
            _help.Click += (sender, e) => { if (_callback != null) _callback.OnHelp(); };
            _ok.Click += OnOk;

            _providers.Items.AddRange(pickers.ToArray());
            // Falls back to the first picker when none has lastProvider's id. With no pickers,
            // nothing is selected and no sign-in starts.
            _providerToSelect = pickers.FirstOrDefault(picker => picker.Id == lastProvider) ?? pickers.FirstOrDefault();
        }

        public DownloadList Selection { get; private set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _providers.SelectedItem = _providerToSelect;
        }

        // A WinForms filter ("Text files|*.txt;*.log|All files|*.*") as a pattern over file names; index 0 or 1 is the first.
        static Regex FilterPattern(string filter, int filterIndex)
        {
            var parts = (filter ?? string.Empty).Split('|');
            // Descriptions and patterns alternate, so pattern k sits at index 2k - 1. For example,
            // filterIndex 2 gives index 3, and 0 or 1 give index 1.
            int index = Math.Max(filterIndex, 1) * 2 - 1;
            // A null or empty filter splits into one part, so index 1 is out of range and every
            // file passes.
            if (index >= parts.Length)
                return null;
            var patterns = parts[index].Split(';').Select(p => p.Trim() == "*.*" ? "*" : p.Trim())
                .Select(p => Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", "."));
            // For "*.txt;*.log" this gives ^(.*\.txt|.*\.log)$, which must match the whole name,
            // in any case.
            return new Regex("^(" + string.Join("|", patterns) + ")$", RegexOptions.IgnoreCase);
        }

        CancellationToken StartLoading(string text)
        {
            // Cancelling before replacing makes the older load's token report cancellation.
            // ShowProvider and ShowFolder check for that after each await.
            _loading.Cancel();
            _loading = new CancellationTokenSource();
            _entries.Items.Clear();
            _ok.Enabled = false;
            _status.Text = text;
            return _loading.Token;
        }

        /// <summary>
        /// Resets the view for the selected picker and signs in. It then opens the Documents folder
        /// when the service lists it among SupportedFolders, else the root.
        /// </summary>
        async void ShowProvider()
        {
            _picker = (Picker)_providers.SelectedItem;
            _folders.Clear();
            _up.Enabled = _signOut.Enabled = false;
            _path.Text = string.Empty;
            _description.Text = _picker != null ? _picker.LongDesc : string.Empty;
            if (_picker == null)
                return;
            // A local copy, so the awaits below keep using this picker if the selection changes
            // meanwhile.
            var picker = _picker;
            var token = StartLoading("Signing in...");
            try
            {
                // SignIn hands back the pending or finished sign-in. It starts a new one only
                // after a failure, a cancellation or a sign-out.
                await picker.SignIn();
                var key = (picker.Service.SupportedFolders & KnownFolderKey.Documents) != 0 ? KnownFolderKey.Documents : KnownFolderKey.Root;
                var root = await picker.Service.GetKnownFolder(key);
                // A newer load (another provider, or a sign-out) has begun; pushing this root
                // would mix it into that load's stack.
                if (token.IsCancellationRequested)
                    return;
                _signOut.Enabled = true;
                _folders.Push(root);
                ShowFolder();
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    _status.Text = ErrorText.Of(ex);
            }
        }

        /// <summary>
        /// Lists the folder on top of the stack: folders first, then the files that pass the
        /// filter, each group sorted by name ignoring case.
        /// </summary>
        async void ShowFolder()
        {
            _up.Enabled = _folders.Count > 1;
            // The stack enumerates from the top, so Reverse puts the start folder first, as in
            // "Documents / Photos".
            _path.Text = string.Join(" / ", _folders.Reverse().Select(folder => folder.Name));
            var token = StartLoading("Loading...");
            try
            {
                var entries = await _folders.Peek().List(token);
                // Going up or down, or switching provider, during the listing has started a newer
                // load, and this one must not fill that view.
                if (token.IsCancellationRequested)
                    return;
                var folders = entries.OfType<ICloudFolder>().OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase);
                var files = entries.OfType<ICloudFile>().Where(file => _filter == null || _filter.IsMatch(file.Name))
                    .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase);
                _entries.BeginUpdate();
                foreach (var entry in folders.Cast<ICloudEntry>().Concat(files))
                {
                    var file = entry as ICloudFile;
                    // Folders get a trailing slash and no size, and a ModifiedDate of
                    // DateTime.MinValue shows blank. Tag keeps the entry for activation and for
                    // OK.
                    var item = new ListViewItem(new[] { file == null ? entry.Name + "/" : entry.Name, file == null ? string.Empty : file.FileSize.ToString("N0"),
                        entry.ModifiedDate == DateTime.MinValue ? string.Empty : entry.ModifiedDate.ToString("g") }) { Tag = entry };
                    _entries.Items.Add(item);
                }
                _entries.EndUpdate();
                _status.Text = string.Empty;
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    _status.Text = ErrorText.Of(ex);
            }
        }

        void OnItemActivate(object sender, EventArgs e)
        {
            // Only a single selected folder opens; activating files or several items does nothing.
            var folder = _entries.SelectedItems.Count == 1 ? _entries.SelectedItems[0].Tag as ICloudFolder : null;
            if (folder == null)
                return;
            _folders.Push(folder);
            ShowFolder();
        }

        /// <summary>
        /// Errors are swallowed. The provider is shown again, which starts a new sign-in, only if
        /// the user has not picked another meanwhile.
        /// </summary>
        async void OnSignOut(object sender, EventArgs e)
        {
            var picker = _picker;
            StartLoading("Signing out...");
            _folders.Clear();
            _up.Enabled = _signOut.Enabled = false;
            try
            {
                await picker.SignOut();
            }
            catch (Exception)
            {
            }
            if (picker == _picker)
                ShowProvider();
        }

        void OnOk(object sender, EventArgs e)
        {
            if (_entries.SelectedItems.Count == 0)
                return;
            Selection = new DownloadList { ProviderId = _picker.Id };
            Selection.AddRange(_entries.SelectedItems.Cast<ListViewItem>().Select(item => (ICloudEntry)item.Tag));
            DialogResult = DialogResult.OK;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // A load that finishes after close then stops at its token check instead of updating
            // the closed form's controls.
            _loading.Cancel();
            base.OnFormClosed(e);
        }
    }
}

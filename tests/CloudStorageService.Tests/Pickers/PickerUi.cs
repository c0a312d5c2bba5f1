using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStoragePicker;
using CloudStorageService.DesktopExtension;
using Microsoft.Win32;

// The UI thread the picker tests run the pickers on (as ClassicBurn's window thread), and a user's moves on their forms.
static class PickerUi
{
    /// <summary>
    /// One STA thread with a message loop serves every picker test. It is started the first time
    /// the class is used.
    /// </summary>
    static readonly SynchronizationContext Context = Start();

    static SynchronizationContext Start()
    {
        // The context is made on the new thread and handed back. Wait blocks until ready is set,
        // so Context is never null once Start returns.
        SynchronizationContext context = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // With AutoInstall off, controls created later on this thread do not replace the
            // context installed above.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            context = SynchronizationContext.Current;
            ready.Set();
            // Application.Run with no form loops until the process ends. IsBackground lets the
            // test host exit without stopping the loop.
            Application.Run();
        }) { IsBackground = true };
        // WinForms forms need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context;
    }

    public static Task<T> Run<T>(Func<T> func)
    {
        // Continuations run asynchronously, so the awaiting test never continues on, and blocks,
        // the UI thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Post only queues the call. The message loop runs it, including a modal dialog's nested
        // loop, which is how tests drive forms while Open is still running.
        Context.Post(_ =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
        }, null);
        return tcs.Task;
    }

    public static Task Run(Action action) => Run(() => { action(); return true; });

    // Waits until value gives something on the UI thread.
    public static async Task<T> Until<T>(Func<T> value) where T : class
    {
        // 600 tries 50 ms apart allow about 30 seconds, plus the time of each call, before
        // TimeoutException.
        for (int i = 0; i < 600; i++)
        {
            var result = await Run(value);
            if (result != null)
                return result;
            await Task.Delay(50);
        }
        // The message lists every open form with its label texts, to show what the UI held when
        // nothing came.
        throw new TimeoutException(await Run(() => string.Join("; ", Application.OpenForms.Cast<Form>().Select(form =>
            form.GetType().Name + ": " + string.Join(", ", form.Controls.OfType<Label>().Select(label => label.Text))))));
    }

    // Closes the open forms, the topmost (the innermost modal loop) first.
    public static async Task CloseAll()
    {
        for (int i = 0; i < 100; i++)
        {
            // The last form in OpenForms is taken as the topmost. The 100-pass bound stops a form
            // that never closes from looping forever.
            var form = await Run(() => Application.OpenForms.Cast<Form>().LastOrDefault());
            if (form == null)
                return;
            await Run(() => form.Close());
            // The pause lets a closed modal loop unwind before the next form is looked for.
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Only visible forms count.
    /// </summary>
    public static Task<T> Form<T>() where T : Form => Until(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));

    /// <summary>
    /// Searches child controls at any depth. Single throws unless exactly one control has the name.
    /// </summary>
    public static T Get<T>(this Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    public static Task Press(this Form form, string button) => Run(() => form.Get<Button>(button).PerformClick());

    // Waits for the picker's listing of a folder and gives the names shown.
    public static Task<string[]> Listed(this Form picker) => Until(() =>
    {
        var entries = picker.Get<ListView>("entries");
        // An empty list counts as not yet listed, so a folder with no entries makes Listed time
        // out.
        return entries.Items.Count > 0 ? entries.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray() : null;
    });

    public static Task Select(this Form picker, params string[] names) => Run(() =>
    {
        foreach (ListViewItem item in picker.Get<ListView>("entries").Items)
            item.Selected = names.Contains(item.Text);
    });

    // Waits until the picker lists the folder, then opens it as a double click does.
    public static async Task OpenFolder(this Form picker, string name)
    {
        var entries = picker.Get<ListView>("entries");
        // Waits for the entry itself, since the list may still show the previous folder.
        await Until(() => entries.Items.Cast<ListViewItem>().Any(i => i.Text == name) ? entries : null).Within();
        await picker.Select(name);
        // OnItemActivate is non-public. Invoking it by reflection raises ItemActivate as a double
        // click would.
        await Run(() => typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(entries, new object[] { EventArgs.Empty }));
    }

    public static Task Fill(this Form form, IDictionary<string, string> fields) => Run(() =>
    {
        foreach (var field in fields)
            form.Get<TextBox>(field.Key).Text = field.Value;
    });
}

// A host that leaves everything to the picker, as ClassicBurn does, but for the providers it restricts and an abort.
class PickerHostCallback : IPickerCallback
{
    /// <summary>
    /// Provider ids the host refuses; empty allows every provider.
    /// </summary>
    public int[] Restricted = new int[0];
    public bool Abort;
    public int FileNotFound;

    public void ClearCallback() { }
    public bool OnHelp() => true;
    public bool OnPickerRecentFilesAction(CloudStoragePicker.WPFUI.MenuItemOperation operation, string fileName) => false;
    public void PercentComplete2(int percent, string fileName, string fileId, int providerId, long kbSpeed) { }
    public void ProgressStats(long completed, long pending, long inProcess, long skipped) { }
    public void RestoreCallback() { }
    public void SetFileNotFound() => FileNotFound++;
    public bool IsAbortByUser() => Abort;
    public void OnProgressValue(int value) { }
    public void OnProgressText(string text) { }
    public bool IsRestrictedProvider(int provider_id) => Restricted.Contains(provider_id);
    public void RunLogText(int opcode, int error, string name) { }
}

// ClassicBurn's part (Cloud_Click, OpenPicker) under a registry key of the test's own; closes what a test leaves open.
// The picker tests share the UI thread and PickerManager: they are one collection, run one at a time.
public abstract class PickerSession : IDisposable
{
    /// <summary>
    /// Each instance gets its own key under HKCU, deleted in Dispose.
    /// </summary>
    readonly string _keyPath = @"Software\CloudStoragePickerTests\" + TestUtil.Unique("host");
    readonly List<PickerCreator> _creators = new List<PickerCreator>();
    protected readonly RegistryKey _key;
    internal readonly PickerHostCallback _callback = new PickerHostCallback();
    /// <summary>
    /// Each test gets its own download folder, so Downloaded and the entry count see only that
    /// test's files.
    /// </summary>
    protected readonly string _initialPath = Path.Combine(Path.GetTempPath(), "CloudDownload", TestUtil.Unique("tick"));

    protected PickerSession()
    {
        _key = Registry.CurrentUser.CreateSubKey(_keyPath);
    }

    public void Dispose()
    {
        // Open forms are closed before the creators are unregistered.
        PickerUi.CloseAll().Wait();
        Unregister().Wait();
        // false: no exception if the key is already gone.
        Registry.CurrentUser.DeleteSubKeyTree(_keyPath, false);
    }

    // Registers and initialises the creator (built on the UI thread over its provider's key), then hands over the callback.
    protected Task Register(Func<RegistryKey, PickerCreator> creator, string provider) => PickerUi.Run(() =>
    {
        DesktopExtension.Install();
        HostApp.SetGlobalKey(_key);
        // Each provider gets its own subkey of the test's key. It outlives Unregister, so a stored
        // sign-in is found on the next Register.
        var item = creator(_key.CreateSubKey(provider));
        _creators.Add(item);
        PickerManager.Instance.RegisterPickerCreatorAndInit(item);
        PickerManager.Instance.TryInit(_callback);
    });

    protected Task Unregister() => PickerUi.Run(() => _creators.ForEach(PickerManager.Instance.UnRegisterPickerCreator));

    protected Task<DownloadList> Open(string filter = "All files(*.*)|*.*") => PickerUi.Run(() =>
    {
        string output = null, initialFile = "QuavoTor SafeMedia";
        int index = 0;
        return PickerManager.Instance.Open(IntPtr.Zero, "Cloud", "OK", "Download 2", PickerOpenFlags.Download | PickerOpenFlags.RadioEnable,
            filter, ref index, out int providerId, ref output, ref initialFile, "",
            PickerDisplayLocations.LocalButton | PickerDisplayLocations.CloudButton | PickerDisplayLocations.CloudSyncButton, 0, new DownloadList());
    });

    /// <summary>
    /// Subfolders makes a picked folder download with its contents.
    /// </summary>
    protected Task<bool> Download(DownloadList files) => PickerUi.Run(() => PickerManager.Instance.Download(IntPtr.Zero, "Downloading...", null, "Cancel",
        PickerDownloadAndUploadFlags.FromDownloadFlags | PickerDownloadAndUploadFlags.FileDevNode | PickerDownloadAndUploadFlags.DriveDevNode | PickerDownloadAndUploadFlags.Subfolders,
        _initialPath, files, null, null, null));

    protected string Downloaded(params string[] path) => File.ReadAllText(Path.Combine(_initialPath, Path.Combine(path)));
}

/*
 * Provides the sign-in windows of the pickers. DialogLoginForm lays its fields out top to bottom
 * through AddField or AddCheckBox; OnLoad then places the message and buttons below them. OK runs
 * the login action on GetFields, and closing the form cancels the attempt. BrowserLoginForm
 * instead opens the sign-in page and closes when its token is canceled. ErrorText maps failures to
 * the text both show.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService;

namespace CloudStoragePicker
{
    // The modal sign-in of a provider that takes typed fields: OK hands them to the service's login action; a refusal
    // is shown and the user may try again; Result is what the accepted login returned.
    public abstract class DialogLoginForm : Form
    {
        readonly Func<string[], CancellationToken, Task<string>> _loginAction;
        /// <summary>
        /// Canceled when the form closes, so an attempt still running when the window closes
        /// neither sets Result nor touches the controls.
        /// </summary>
        readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        readonly Label _message = new Label { Name = "message", ForeColor = Color.DarkRed };
        readonly Button _ok = new Button { Name = "ok", Text = "OK" };
        readonly Button _cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
        /// <summary>
        /// Vertical layout cursor. It starts at 12 px and each added row advances it by 28.
        /// </summary>
        int _top = 12;

        protected DialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction, string title)
        {
            _loginAction = loginAction;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AcceptButton = _ok;
            CancelButton = _cancel;
            _ok.Click += OnOk;
        }

        public string Result { get; private set; }

        // The fields in the order the provider's login action reads them.
        protected abstract string[] GetFields();

        /// <summary>
        /// Rows must be added before OnLoad, which places the message and buttons at the current
        /// _top.
        /// </summary>
        protected TextBox AddField(string name, string label, bool password = false)
        {
            Controls.Add(new Label { Text = label, Location = new Point(12, _top + 3), Size = new Size(130, 20) });
            var box = new TextBox { Name = name, Location = new Point(145, _top), Width = 230, UseSystemPasswordChar = password };
            Controls.Add(box);
            _top += 28;
            return box;
        }

        protected CheckBox AddCheckBox(string name, string label)
        {
            var box = new CheckBox { Name = name, Text = label, Location = new Point(145, _top), Width = 230 };
            Controls.Add(box);
            _top += 28;
            return box;
        }

        /// <summary>
        /// With two fields, _top is 68: the message sits at 68, the buttons at 110, and the client
        /// height is 148.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            _message.SetBounds(12, _top, 363, 36);
            _ok.SetBounds(214, _top + 42, 75, 25);
            _cancel.SetBounds(300, _top + 42, 75, 25);
            Controls.AddRange(new Control[] { _message, _ok, _cancel });
            ClientSize = new Size(390, _top + 80);
            base.OnLoad(e);
        }

        async void OnOk(object sender, EventArgs e)
        {
            // Disabled while an attempt runs, so OK cannot start a second one.
            _ok.Enabled = false;
            _message.Text = "Signing in...";
            try
            {
                string result = await _loginAction(GetFields(), _cancellation.Token);
                // The form was closed during the attempt, so the result is dropped.
                if (_cancellation.IsCancellationRequested)
                    return;
                Result = result;
                // Setting DialogResult closes the modal form.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // A failure caused by closing the form is not shown.
                if (_cancellation.IsCancellationRequested)
                    return;
                _message.Text = ErrorText.Of(ex);
                // Re-enabled so the user can correct the fields and try again.
                _ok.Enabled = true;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _cancellation.Cancel();
            base.OnFormClosed(e);
        }
    }

    // The sign-in of a provider that takes a user name (or e-mail) and a password, in that order.
    class UserPasswordLoginForm : DialogLoginForm
    {
        readonly TextBox _user, _password;

        protected UserPasswordLoginForm(Func<string[], CancellationToken, Task<string>> loginAction, string title, string userLabel)
            : base(loginAction, title)
        {
            _user = AddField("user", userLabel);
            _password = AddField("password", "Password", true);
        }

        /// <summary>
        /// The order of the fields is user, then password.
        /// </summary>
        protected override string[] GetFields()
        {
            return new[] { _user.Text, _password.Text };
        }
    }

    // What the pickers tell the user of a failure.
    static class ErrorText
    {
        /// <summary>
        /// Known cloud failures get fixed texts; any other exception shows its own message.
        /// </summary>
        public static string Of(Exception e)
        {
            if (e is CloudUnauthorizedAccessException)
                return "The sign-in was refused.";
            if (e is CloudFileNotFoundException)
                return "Not found: it may have been moved or deleted.";
            if (e is CloudWebException)
                return "The service could not be reached.";
            if (e is OperationCanceledException)
                return "Canceled.";
            return e.Message;
        }
    }

    // Waits while the user signs in in the browser; closes when the sign-in is taken (the token is canceled).
    class BrowserLoginForm : Form
    {
        readonly Uri _uri;
        readonly CancellationToken _done;
        CancellationTokenRegistration _registration;

        public BrowserLoginForm(Uri uri, string title, CancellationToken done)
        {
            _uri = uri;
            _done = done;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 110);
            var cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 75) };
            CancelButton = cancel;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Sign in on the page opened in your browser. If none opened, open this address:", Location = new Point(12, 12), Size = new Size(396, 30) },
                new TextBox { Name = "address", Text = uri.AbsoluteUri, ReadOnly = true, Location = new Point(12, 45), Width = 396 },
                cancel,
            });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The token may be canceled on another thread, so Close is marshalled to the UI
            // thread. A token that is already canceled closes the form at once.
            _registration = _done.Register(() => BeginInvoke((Action)Close));
            // Failing to start a browser is ignored, because the address box lets the user open
            // the page by hand.
            try
            {
                // Mono's shell execute does not open addresses; xdg-open is how a Linux desktop does.
                var browser = Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + _uri.AbsoluteUri + "\"") { UseShellExecute = false }
                    : new ProcessStartInfo(_uri.AbsoluteUri);
                // The process is neither waited for nor kept. Only its handle is released.
                using (Process.Start(browser))
                {
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Removes the callback, so a later cancellation does not call Close on a closed form.
            _registration.Dispose();
            base.OnFormClosed(e);
        }
    }
}

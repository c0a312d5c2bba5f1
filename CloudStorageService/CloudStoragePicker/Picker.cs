using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService;
using Microsoft.Win32;

namespace CloudStoragePicker
{
    // One provider in the pickers: its service and the sign-in the service asks of its host. A PickerCreator builds the
    // XAML generation, a V205 PickerFactory the other; both call Init() on the UI thread, whose context the sign-in uses.
    public abstract class Picker
    {
        const string RefreshTokenValue = "RefreshToken";
        /// <summary>
        /// One store per registry key name, shared by every picker in the process over that key.
        /// </summary>
        static readonly ConcurrentDictionary<string, ShareDataStore> ShareDataStores = new ConcurrentDictionary<string, ShareDataStore>();

        readonly RegistryKey _regKey;
        SynchronizationContext _context;
        /// <summary>
        /// The sign-in every caller of SignIn shares.
        /// </summary>
        Task _login;

        protected Picker(int id, string name, int maxIdLength, ulong caps, PickerType type, string shortDesc, string longDesc, Icon icon,
            RegistryKey regKey, bool reserved)
            : this(null, id, name, maxIdLength, int.MaxValue, false, caps, type, shortDesc, longDesc, icon, regKey, HostApp.GlobalKey, reserved, false)
        {
        }

        protected Picker(IPickerCallback callback, int id, string name, int maxIdLength, int maxNameLength, bool comboPicker, ulong caps,
            PickerType type, string shortDesc, string longDesc, Icon icon, RegistryKey regKey, RegistryKey globalKey, bool reserved1, bool reserved2)
        {
            Callback = callback;
            Id = id;
            Name = name;
            Type = type;
            ShortDesc = shortDesc;
            LongDesc = longDesc;
            Icon = icon;
            _regKey = regKey;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public PickerType Type { get; private set; }
        public string ShortDesc { get; private set; }
        public string LongDesc { get; private set; }
        public Icon Icon { get; private set; }
        public IPickerCallback Callback { get; internal set; }
        public ICloudService Service { get; private set; }

        // True while a sign-in is stored under the picker's key.
        public bool HasStoredSignIn
        {
            get { return RefreshToken != null; }
        }

        public void Init()
        {
            // Must run on the UI thread: the modal sign-in forms are posted to the context
            // captured here. Service stays null until Init.
            _context = SynchronizationContext.Current;
            Service = CreateService(new AuthHandler(this));
        }

        protected abstract ICloudService CreateService(IAuthHandler handler);

        // The login form of a provider that signs in with typed fields.
        protected virtual DialogLoginForm CreateDialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            throw new NotSupportedException();
        }

        // Signs in once; again after a failure or a sign-out.
        public Task SignIn()
        {
            // Callers during a running or successful sign-in get the same task. Only a failed or
            // canceled one, or none, starts a login.
            if (_login == null || _login.IsFaulted || _login.IsCanceled)
                _login = Service.Login();
            return _login;
        }

        public Task SignOut()
        {
            // Cleared before Logout, so the next SignIn logs in anew.
            _login = null;
            return Service.Logout();
        }

        string RefreshToken
        {
            // A value that is missing or not a string reads as null, which means no stored
            // sign-in.
            get { return _regKey.GetValue(RefreshTokenValue) as string; }
            set
            {
                // Null removes the value; deleting one that is absent is not an error.
                if (value == null)
                    _regKey.DeleteValue(RefreshTokenValue, false);
                else
                    _regKey.SetValue(RefreshTokenValue, value);
            }
        }

        // Runs a modal step of the sign-in on the UI thread, after the caller has got its task back.
        void ShowModal<T>(TaskCompletionSource<T> tcs, Action action)
        {
            // Without a captured or current context, the action runs on the calling thread.
            var context = _context ?? SynchronizationContext.Current;
            if (context == null)
                tcs.Execute(action);
            else
                context.Post(_ => tcs.Execute(action), null);
        }

        sealed class AuthHandler : IAuthHandler
        {
            readonly Picker _picker;

            public AuthHandler(Picker picker)
            {
                _picker = picker;
            }

            public string RefreshToken
            {
                get { return _picker.RefreshToken; }
                set { _picker.RefreshToken = value; }
            }

            public WebAuthenticationMode SupportedWebAuthenticationMode
            {
                get { return WebAuthenticationMode.LOCALHOST_REDIRECT_URL_BROWSER_SUPPORT; }
            }

            public Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction)
            {
                return Task<string>.Factory.StartNewTCS(tcs => _picker.ShowModal(tcs, () =>
                {
                    using (var form = _picker.CreateDialogLoginForm(loginAction))
                    {
                        // OK yields the form's Result; any other close cancels the task.
                        if (form.ShowDialog() == DialogResult.OK)
                            tcs.TrySetResult(form.Result);
                        else
                            tcs.TrySetCanceled();
                    }
                }));
            }

            // The authorize page opens in the user's browser; OAuth2Service takes the code on its loopback redirect and
            // then cancels cancellationToken, which closes the waiting form. Canceled when the user gives up first.
            public Task WebAuthenticate(Uri authorizeUri, int width, int height, CancellationToken cancellationToken)
            {
                return Task.Factory.StartNewTCS(tcs => _picker.ShowModal(tcs, () =>
                {
                    using (var form = new BrowserLoginForm(HttpWebRequestExtension.MapForBrowser(authorizeUri), _picker.ShortDesc, cancellationToken))
                    {
                        form.ShowDialog();
                        // A canceled token means the redirect was taken: success.
                        if (cancellationToken.IsCancellationRequested)
                            tcs.TrySetResult();
                        else
                            tcs.TrySetCanceled();
                    }
                }));
            }

            public Task<IShareData> AcquireShareData(bool exclusive)
            {
                // Keyed by the key's full name, so pickers over the same key share one store.
                return ShareDataStores.GetOrAdd(_picker._regKey.Name, name => new ShareDataStore()).Acquire(exclusive);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService
{
    // How the host can run a web sign-in.
    [Flags]
    public enum WebAuthenticationMode
    {
        NONE = 0,
        ABOVE_REDIRECT_URL_CEF_SUPPORT = 1,
        LOCALHOST_REDIRECT_URL_WEBDIALOG_SUPPORT = 2,
        LOCALHOST_REDIRECT_URL_BROWSER_SUPPORT = 4,
    }

    // What a service needs from its host (the picker) to sign in.
    public interface IAuthHandler
    {
        // The stored credential of the service; null when signed out.
        string RefreshToken { get; set; }

        // Shows the host's login form; it calls loginAction with the typed fields and ends with what loginAction returned.
        Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction);

        WebAuthenticationMode SupportedWebAuthenticationMode { get; }

        // Shows the service's authorize page to the user; the service then redirects to the loopback address
        // that OAuth2Service listens on. Faulted or canceled when the user gives up.
        Task WebAuthenticate(Uri authorizeUri, int width, int height, CancellationToken cancellationToken);

        // The token store shared by every user of this service: exclusively (sign-in and out) or shared (each call).
        Task<IShareData> AcquireShareData(bool exclusive);
    }

    // Data shared under a lock; disposing it releases the lock.
    public interface IShareData : IDisposable
    {
        byte[] Data { get; set; }

        // Upgrades a shared hold to an exclusive one; true when nobody could have changed Data in between.
        Task<bool> LockExclusive();

        // Goes back from exclusive to shared.
        void UnlockExclusive();
    }

    public static class AuthHandlerExtension
    {
        public static void AcquireShareDataTCS<T>(this IAuthHandler authHandler, bool exclusive, TaskCompletionSource<T> tcs, Action<IShareData> action)
        {
            authHandler.AcquireShareData(exclusive).ContinueWithTCS(tcs, action);
        }

        public static Task<bool> SafeLockExclusive(this IShareData shareData)
        {
            if (shareData == null)
                return Task<bool>.Factory.CompletedTask(true);
            return shareData.LockExclusive();
        }

        public static void SafeUnlockExclusive(this IShareData shareData)
        {
            if (shareData != null)
                shareData.UnlockExclusive();
        }
    }

    // A reader/writer lock around one piece of data, for IAuthHandler.AcquireShareData.
    public sealed class ShareDataStore
    {
        readonly object _gate = new object();
        readonly LinkedList<KeyValuePair<bool, TaskCompletionSource<bool>>> _waiting = new LinkedList<KeyValuePair<bool, TaskCompletionSource<bool>>>();
        int _readers;
        bool _writer;
        int _version;
        byte[] _data;

        public Task<IShareData> Acquire(bool exclusive)
        {
            return Task<IShareData>.Factory.StartNewTCS(tcs =>
            {
                Enter(exclusive).ContinueWithTCS(tcs, () => tcs.TrySetResult(new Holder(this, exclusive)));
            });
        }

        Task Enter(bool exclusive)
        {
            lock (_gate)
            {
                if (_waiting.Count == 0 && (exclusive ? !_writer && _readers == 0 : !_writer))
                {
                    Grant(exclusive);
                    return Task.Factory.CompletedTask();
                }
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _waiting.AddLast(new KeyValuePair<bool, TaskCompletionSource<bool>>(exclusive, tcs));
                return tcs.Task;
            }
        }

        void Grant(bool exclusive)
        {
            if (exclusive)
            {
                _writer = true;
                _version++;
            }
            else
                _readers++;
        }

        void Exit(bool exclusive)
        {
            lock (_gate)
            {
                if (exclusive)
                    _writer = false;
                else
                    _readers--;
                GrantWaiting();
            }
        }

        void GrantWaiting()
        {
            while (_waiting.Count > 0)
            {
                var next = _waiting.First.Value;
                if (_writer || (next.Key && _readers > 0))
                    break;
                _waiting.RemoveFirst();
                Grant(next.Key);
                next.Value.TrySetResult(true);
                if (next.Key)
                    break;
            }
        }

        sealed class Holder : IShareData
        {
            readonly ShareDataStore _store;
            bool _exclusive;
            bool _disposed;

            public Holder(ShareDataStore store, bool exclusive)
            {
                _store = store;
                _exclusive = exclusive;
            }

            public byte[] Data
            {
                get { return _store._data; }
                set { _store._data = value; }
            }

            public Task<bool> LockExclusive()
            {
                if (_exclusive)
                    return Task<bool>.Factory.CompletedTask(true);
                int version;
                lock (_store._gate)
                    version = _store._version;
                _store.Exit(false);
                return Task<bool>.Factory.StartNewTCS(tcs =>
                {
                    _store.Enter(true).ContinueWithTCS(tcs, () =>
                    {
                        _exclusive = true;
                        lock (_store._gate)
                            tcs.TrySetResult(_store._version == version + 1);
                    });
                });
            }

            public void UnlockExclusive()
            {
                if (!_exclusive)
                    return;
                lock (_store._gate)
                {
                    _store._writer = false;
                    _store._readers++;
                    _exclusive = false;
                    _store.GrantWaiting();
                }
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _store.Exit(_exclusive);
            }
        }
    }
}

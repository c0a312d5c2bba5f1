using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;

// The host side of a sign-in, as a test plays it: typed login fields, a browser that follows the authorize page.
class TestAuthHandler : IAuthHandler
{
    readonly ShareDataStore _store = new ShareDataStore();
    /// <summary>
    /// Each entry is dequeued when tried, so a refused login is never offered again.
    /// </summary>
    readonly Queue<string[]> _logins = new Queue<string[]>();

    public TestAuthHandler(params string[][] logins)
    {
        foreach (var login in logins)
            _logins.Enqueue(login);
    }

    public string RefreshToken { get; set; }
    public int DialogCount { get; private set; }
    public List<Exception> Refusals { get; } = new List<Exception>();

    // Like a login form: tries each queued entry until one is accepted; canceled when none is left.
    public Task<string> DialogAuthenticate(Func<string[], CancellationToken, Task<string>> loginAction)
    {
        // Counts dialogs opened, not the entries tried inside one dialog.
        DialogCount++;
        return Next(loginAction);
    }

    async Task<string> Next(Func<string[], CancellationToken, Task<string>> loginAction)
    {
        while (_logins.Count > 0)
        {
            try
            {
                return await loginAction(_logins.Dequeue(), CancellationToken.None);
            }
            catch (Exception e)
            {
                // Refusals are kept in order so a test can check why each earlier entry failed.
                Refusals.Add(e);
            }
        }
        // An empty queue stands for the user closing the dialog, so sign-in ends as canceled
        // rather than failed.
        throw new OperationCanceledException();
    }

    public WebAuthenticationMode SupportedWebAuthenticationMode => WebAuthenticationMode.LOCALHOST_REDIRECT_URL_BROWSER_SUPPORT;

    public int WebAuthenticateCount { get; private set; }

    public Task WebAuthenticate(Uri authorizeUri, int width, int height, CancellationToken cancellationToken)
    {
        WebAuthenticateCount++;
        // A plain request to the authorize URI stands in for the browser, so the localhost
        // redirect is reached without a user.
        var req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(authorizeUri);
        return req.GetVoidResponse(cancellationToken);
    }

    public Task<IShareData> AcquireShareData(bool exclusive) => _store.Acquire(exclusive);
}

using System;
using CloudServer;
using CloudStorageService;
using Xunit;

// One server serves every test class, and some tests expire its tokens or sessions: the classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The replacement server, started once in-process on a free port, with the host setting pointing every service at it.
static class CloudServerHost
{
    /// <summary>
    /// Lazy starts the server once, on first use; the host setting is written only after Start,
    /// when the server's Url is known.
    /// </summary>
    static readonly Lazy<Server> _server = new Lazy<Server>(() =>
    {
        var server = new Server().Start();
        Environment.SetEnvironmentVariable(HttpWebRequestExtension.ServerSetting, server.Url);
        return server;
    });

    public static Server Server => _server.Value;

    public static T Provider<T>() where T : CloudServer.Provider => Server.Get<T>();
}

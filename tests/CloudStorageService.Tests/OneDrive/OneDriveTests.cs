/*
 * Tests the OneDrive client against the in-process OneDriveServer, which holds a drive, a
 * shared-with-me tree and an OAuth endpoint. Most tests reuse one refresh token from a single
 * browser sign-in through TestAuthHandler, seed nodes directly on the server, and check the
 * client's results against those nodes. Two nested helpers fake failures: DroppingBrowser breaks
 * the sign-in redirect, and DroppingStream breaks an upload part way through. Each test works in
 * its own uniquely named folder of the root. The local-cache test writes temporary files and
 * registry values and removes them in a finally block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using CloudStorageService.DesktopExtension;
using Microsoft.Win32;
using Xunit;
using OneDriveFactory = CloudStorageService.OneDrive.ServiceFactory;

public class OneDriveTests
{
    /// <summary>
    /// Resolved through CloudServerHost on every access rather than kept in a field.
    /// </summary>
    static OneDriveServer Server => CloudServerHost.Provider<OneDriveServer>();

    // One browser sign-in (on the config's fixed loopback port) for every test that needs only a signed-in service.
    static readonly Lazy<Task<string>> RefreshToken = new Lazy<Task<string>>(async () =>
    {
        // Lazy runs this sign-in once, on first use. Every later caller awaits the same task and
        // gets the same refresh token.
        var handler = new TestAuthHandler();
        await OneDriveFactory.Create(handler).Login().Within();
        return handler.RefreshToken;
    });

    static async Task<ICloudService> SignedIn()
    {
        // Signing in from the stored refresh token needs no browser step, so only the Lazy's
        // sign-in ever opens one.
        var service = OneDriveFactory.Create(new TestAuthHandler { RefreshToken = await RefreshToken.Value });
        await service.Login().Within();
        return service;
    }

    /// <summary>
    /// Null content seeds a folder; any other content seeds a file holding the text as UTF-8.
    /// </summary>
    static Node Seed(Node parent, string name, string content = null) =>
        Server.Drive.Add(parent, name, content == null, content == null ? null : Encoding.UTF8.GetBytes(content));

    // A fresh folder of the root, seeded on the server, as the service sees it.
    static async Task<(ICloudService, ICloudFolder, Node)> Folder()
    {
        var node = Seed(Server.Drive.Root, TestUtil.Unique("od"));
        var service = await SignedIn();
        // The service is returned too, so tests can open other entries by id with it.
        return (service, service.GetFolderById(node.Id), node);
    }

    /// <summary>
    /// A size of -1 reads from offset to the end; the bytes are decoded as UTF-8 for comparison.
    /// </summary>
    static async Task<string> Download(ICloudFile file, long offset = 0, long size = -1)
    {
        var target = new MemoryStream();
        await ((ICloudFileDownloadUpload)file).Download(offset, size, target, CancellationToken.None, null).Within();
        return Encoding.UTF8.GetString(target.ToArray());
    }

    static string Text(Node node) => Encoding.UTF8.GetString(node.Content);

    [Fact]
    public async Task SignsInThroughTheBrowserAndOut()
    {
        var handler = new TestAuthHandler();
        var service = OneDriveFactory.Create(handler);
        await service.Login().Within();
        // Exactly one browser round is made, and the token the handler keeps is one the server's
        // OAuth issued.
        Assert.Equal(1, handler.WebAuthenticateCount);
        Assert.Contains(handler.RefreshToken, Server.OAuth.RefreshTokens);
        await service.Logout().Within();
        Assert.Null(handler.RefreshToken);
        // After Logout the handler holds no token, and calls are refused rather than signing in
        // again.
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetQuota().Within());
    }

    [Fact]
    public async Task AnAccessTokenTheServiceRefusesIsRefreshed()
    {
        var service = await SignedIn();
        // With access tokens expired on the server, the call still succeeds, so the client
        // refreshed and retried.
        Server.OAuth.ExpireAccessTokens();
        Assert.Equal(OneDriveServer.DriveId, (await service.GetAccountInfo().Within()).userId);

        // a refresh token the service refuses: the token endpoint's answer is released
        var refused = await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => OneDriveFactory.Create(new TestAuthHandler { RefreshToken = "revoked" }).GetQuota().Within());
        // GetResponseStream throwing ObjectDisposedException shows the WebException's response was
        // disposed before the error reached the caller.
        Assert.Throws<ObjectDisposedException>(() => ((WebException)refused.InnerException).Response.GetResponseStream());
    }

    // A browser that follows the authorize page but drops the connection of the redirect before the page comes, then waits to be closed.
    class DroppingBrowser : TestAuthHandler, IAuthHandler
    {
        /// <summary>
        /// Keeps the window's token so the test can check that sign-in cancelled it when it ended.
        /// </summary>
        public CancellationToken Window;

        /// <summary>
        /// The method is declared new, and the class lists IAuthHandler again, so interface calls
        /// map to this method rather than to TestAuthHandler's.
        /// </summary>
        public new async Task WebAuthenticate(Uri authorizeUri, int width, int height, CancellationToken cancellationToken)
        {
            Window = cancellationToken;
            var req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(authorizeUri);
            // Without auto-redirect, the authorize response's Location header, the redirect with
            // its query, can be read here instead of being followed.
            req.AllowAutoRedirect = false;
            Uri redirect;
            using (var resp = await req.GetResponseAsync())
                redirect = new Uri(resp.Headers["Location"]);
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(redirect.Host, redirect.Port);
                // A linger time of zero makes Dispose reset the connection instead of closing it
                // in order. The listener therefore gets the request, then a dropped connection
                // that never reads its reply.
                client.LingerState = new LingerOption(true, 0);
                // A raw HTTP/1.1 GET of the redirect's path and query. Disposing the client right
                // after writing it is the drop.
                var request = Encoding.ASCII.GetBytes("GET " + redirect.PathAndQuery + " HTTP/1.1\r\nHost: " + redirect.Authority + "\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
            }
            // An endless delay that ends only when the caller cancels the token, as closing the
            // window would.
            await Task.Delay(-1, cancellationToken);
        }
    }

    [Fact]
    public async Task ASignInWhoseBrowserDropsTheRedirectClosesTheWindow()
    {
        _ = Server;     // started before the browser goes to it
        var browser = new DroppingBrowser();
        // the confirmation page can't be written (seldom it is, and the sign-in goes on): either way the window is closed
        await Record.ExceptionAsync(() => OneDriveFactory.Create(browser).Login().Within());
        // Record.ExceptionAsync absorbs either outcome, so only the window's cancellation is
        // asserted.
        Assert.True(browser.Window.IsCancellationRequested);
    }

    [Fact]
    public async Task AccountQuotaAndMaxUploadSize()
    {
        var service = await SignedIn();
        var info = await service.GetAccountInfo().Within();
        // The display name and Total are fixed by the server; available must equal Total minus
        // used.
        Assert.Equal("OneDrive User", info.userName);
        var quota = await service.GetQuota().Within();
        Assert.Equal(Server.Total, quota.total);
        Assert.Equal(Server.Total - quota.used, quota.available);
        // 10L << 30 is 10 × 1,073,741,824 = 10,737,418,240 bytes, a fixed limit that isn't taken
        // from the quota.
        Assert.Equal(10L << 30, await service.GetMaxUploadSize().Within());
    }

    [Fact]
    public async Task KnownFolders()
    {
        var service = await SignedIn();
        var root = await service.GetKnownFolder(KnownFolderKey.Root).Within();
        Assert.Equal(Server.Drive.Root.Id, root.Id);
        // The root has no parent, and Camera Roll is a child of the photos folder.
        Assert.Null(root.Parent);
        Assert.Equal("Documents", (await service.GetKnownFolder(KnownFolderKey.MyDocuments).Within()).Name);
        Assert.Equal("Music", (await service.GetKnownFolder(KnownFolderKey.MyMusic).Within()).Name);
        var photos = await service.GetKnownFolder(KnownFolderKey.MyPhotos).Within();
        var cameraRoll = await service.GetKnownFolder(KnownFolderKey.CameraRoll).Within();
        Assert.Equal("Camera Roll", cameraRoll.Name);
        Assert.Equal(photos.Id, cameraRoll.Parent.Id);
        // Every enum value other than None whose bits all lie in SupportedFolders must yield a
        // folder.
        foreach (KnownFolderKey key in Enum.GetValues(typeof(KnownFolderKey)))
            if (key != KnownFolderKey.None && (service.SupportedFolders & key) == key)
                Assert.NotNull(await service.GetKnownFolder(key).Within());
    }

    [Fact]
    public async Task ListsEveryPage()
    {
        var (_, folder, node) = await Folder();
        // PageSize + 1 files plus one subfolder make PageSize + 2 entries, more than one page. A
        // second page must therefore be fetched and merged with no duplicates.
        for (int i = 0; i < OneDriveServer.PageSize + 1; i++)
            Seed(node, "f" + i + ".txt", "x");
        Seed(node, "sub");
        var entries = await folder.List().Within();
        Assert.Equal(OneDriveServer.PageSize + 2, entries.Select(e => e.Name).Distinct().Count());
        Assert.IsAssignableFrom<ICloudFolder>(entries.Single(e => e.Name == "sub"));
        // 'x' is one byte in UTF-8, hence FileSize 1.
        Assert.Equal(1, ((ICloudFile)entries.First(e => e.Name == "f0.txt")).FileSize);
    }

    [Fact]
    public async Task SearchesTheFolderAndItsSubfolders()
    {
        var (service, folder, node) = await Folder();
        var sub = Seed(node, "sub");
        Seed(sub, "Report-2.txt", "b");
        Seed(node, "report-1.txt", "a");
        Seed(node, "other.txt", "c");
        // A matching file at the root, outside folder, must not be found: the search covers folder
        // and its subfolders only.
        Seed(Server.Drive.Root, TestUtil.Unique("report-outside.txt"), "d");
        var found = await ((ICloudFolderSearchFiles)folder).SearchFiles("report", new SearchOptions(), null).Within();
        // Matching ignores case, so report-1.txt and Report-2.txt both match 'report'.
        Assert.Equal(new[] { "report-1.txt", "Report-2.txt" }, found.Select(e => e.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        Assert.Equal(sub.Id, found.Single(e => e.Name == "Report-2.txt").Parent.Id);

        var listed = new System.Collections.Generic.List<ICloudEntry>();
        // An empty query with a callback hands folder's direct children to listed, without
        // Report-2.txt from sub, and returns an empty result.
        Assert.Empty(await ((ICloudFolderSearchFiles)folder).SearchFiles("", new SearchOptions(), listed.AddRange).Within());
        Assert.Equal(new[] { "other.txt", "report-1.txt", "sub" }, listed.Select(e => e.Name).OrderBy(n => n));

        var outside = Seed(Server.Drive.Root, TestUtil.Unique("needle.txt"), "e").Name;
        // A folder opened with a null id reaches the root: both searching it and listing it find
        // the file just seeded there.
        var byNullId = service.GetFolderById(null);
        Assert.Contains(outside, (await ((ICloudFolderSearchFiles)byNullId).SearchFiles(outside, new SearchOptions(), null).Within()).Select(e => e.Name));
        Assert.Contains(outside, (await byNullId.List().Within()).Select(e => e.Name));
    }

    [Fact]
    public async Task CreatesAFolderAndAnEmptyFile()
    {
        var (_, folder, node) = await Folder();
        var created = await folder.CreateFolder("new", CancellationToken.None).Within();
        // Checked on the server: the new folder is a folder, and the new empty file sits under
        // node with size 0.
        Assert.True(Server.Drive.Get(created.Id).IsFolder);
        var file = await folder.CreateFile("empty.txt", CancellationToken.None).Within();
        Assert.Equal(node, Server.Drive.Get(file.Id).Parent);
        Assert.Equal("empty.txt", file.Name);
        Assert.Equal(0, Server.Drive.Get(file.Id).Size);
    }

    [Fact]
    public async Task ErrorsMapToTheProvidersExceptions()
    {
        var (service, folder, node) = await Folder();
        Seed(node, "taken");
        // Server errors arrive as the library's exceptions: a taken name gives a duplicate error,
        // 'a:b' an invalid name, and an unknown id not found.
        await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => folder.CreateFolder("taken", CancellationToken.None).Within());
        await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => folder.CreateFolder("a:b", CancellationToken.None).Within());
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById("missing").Load().Within());
    }

    // Reading past failAt fails as a dropped connection does.
    class DroppingStream : MemoryStream
    {
        readonly long _failAt;
        public DroppingStream(byte[] data, long failAt) : base(data) { _failAt = failAt; }
        /// <summary>
        /// Each read is capped so the stream stops exactly at failAt; the read after that throws
        /// IOException wrapping a SocketException. Example: with 4 MiB + 1000 bytes and failAt at 4
        /// MiB, reads return the first 4,194,304 bytes and the next one fails.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position >= _failAt)
                throw new IOException("Connection lost", new SocketException(10054));
            return base.Read(buffer, offset, (int)Math.Min(count, _failAt - Position));
        }
    }

    [Fact]
    public async Task UploadsInChunksAndResumesAnInterruptedUpload()
    {
        var (_, folder, node) = await Folder();
        // 4 << 20 is 4,194,304, so failing there cuts the first attempt 1000 bytes short of the
        // end.
        var data = new byte[(4 << 20) + 1000];
        new Random(8).NextBytes(data);
        var upload = (ICloudFolderCreateFileUpload)folder;
        var failed = await Assert.ThrowsAsync<CloudConnectionClosedException>(() =>
            upload.CreateFileUpload("big.bin", new DroppingStream(data, 4 << 20), CancellationToken.None, _ => { }).Within());
        // The dropped read surfaces as CloudConnectionClosedException, and no big.bin is left on
        // the server.
        Assert.Null(Server.Drive.Child(node, "big.bin"));

        long sent = 0;
        // Passing failed.ResumableData resumes that upload. The stored content, the reported size
        // and the last progress value must all equal the full length.
        var file = await upload.CreateFileUpload("big.bin", new MemoryStream(data), CancellationToken.None, p => sent = p, failed.ResumableData).Within();
        Assert.Equal(data, Server.Drive.Get(file.Id).Content);
        Assert.Equal(data.Length, file.FileSize);
        Assert.Equal(data.Length, sent);
    }

    [Fact]
    public async Task OverwritesAFile()
    {
        var (service, _, node) = await Folder();
        var seeded = Seed(node, "o.txt", "old");
        // Uploading to an existing file keeps its id and replaces the content; 'newer' is 5 bytes.
        // A second upload from an empty stream leaves size 0 on both sides.
        var file = await ((ICloudFileDownloadUpload)service.GetFileById(seeded.Id)).Upload(new MemoryStream(Encoding.UTF8.GetBytes("newer")), CancellationToken.None, _ => { }).Within();
        Assert.Equal(seeded.Id, file.Id);
        Assert.Equal("newer", Text(seeded));
        Assert.Equal(5, file.FileSize);
        file = await ((ICloudFileDownloadUpload)file).Upload(new MemoryStream(), CancellationToken.None, _ => { }).Within();
        Assert.Equal(0, seeded.Size);
        Assert.Equal(0, file.FileSize);
    }

    [Fact]
    public async Task DownloadsWholeAndARange()
    {
        var (service, _, node) = await Folder();
        var file = service.GetFileById(Seed(node, "d.txt", "0123456789").Id);
        Assert.Equal("0123456789", await Download(file));
        Assert.Equal("345", await Download(file, 3, 3));
        // Offset 6 with size -1 reads to the end, giving '6789'.
        Assert.Equal("6789", await Download(file, 6));
    }

    [Fact]
    public async Task UploadsAndDownloadsExternally()
    {
        // This class has no constructor, so the desktop extension is installed here before the
        // external transfers.
        DesktopExtension.Install();
        var (_, folder, node) = await Folder();
        var file = await ((ICloudFolderCreateFileUploadExternal)folder).CreateFileUploadExternal("ext.txt", new MemoryStream(Encoding.UTF8.GetBytes("external")), CancellationToken.None, _ => { }).Within();
        Assert.Equal("external", Text(Server.Drive.Child(node, "ext.txt")));
        var target = new MemoryStream();
        await ((ICloudFileDownloadUploadExternal)file).DownloadExternal(target, CancellationToken.None, _ => { }).Within();
        Assert.Equal("external", Encoding.UTF8.GetString(target.ToArray()));
    }

    [Fact]
    public async Task RenamesMovesCopiesAndDeletes()
    {
        var (service, folder, node) = await Folder();
        var target = Seed(node, "target");
        var seeded = Seed(node, "f.txt", "data");
        var file = service.GetFileById(seeded.Id);

        // Rename changes the seeded node's name on the server, and Move changes its parent. Copy
        // into folder makes a second node whose download returns the same data.
        Assert.Equal("g.txt", (await file.Rename("g.txt").Within()).Name);
        Assert.Equal("g.txt", seeded.Name);
        await file.Move(service.GetFolderById(target.Id)).Within();
        Assert.Equal(target, seeded.Parent);
        var copy = (ICloudFile)await file.Copy(folder).Within();
        Assert.Equal(node, Server.Drive.Get(copy.Id).Parent);
        Assert.Equal("data", await Download(copy));
        // Delete only marks the node Trashed on the server; loading the file afterwards fails as
        // not found.
        await file.Delete().Within();
        Assert.True(seeded.Trashed);
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => file.Load().Within());
    }

    [Fact]
    public async Task SharesAReadLink()
    {
        var (service, _, node) = await Folder();
        var seeded = Seed(node, "s.txt", "s");
        var link = await service.GetFileById(seeded.Id).GetSharedLink().Within();
        // The link must be the server's SharedLink for the node, unchanged.
        Assert.Equal(seeded.SharedLink, link.ToString());
    }

    [Fact]
    public async Task GetsTheThumbnailOfAnImage()
    {
        var (service, _, node) = await Folder();
        var png = new MemoryStream();
        // A 400 × 200 PNG; the thumbnail must come back as 176 × 88, the same 2:1 shape.
        using (var image = new Bitmap(400, 200))
            image.Save(png, ImageFormat.Png);
        var seeded = Server.Drive.Add(node, "p.png", false, png.ToArray());
        using (var thumbnail = await ((ICloudFileThumbnail)service.GetFileById(seeded.Id)).GetThumbnail().Within())
            Assert.Equal(new Size(176, 88), thumbnail.Size);
    }

    [Fact]
    public async Task ListsAndWritesTheFilesSharedWithMe()
    {
        // Seeded in the server's Shared tree rather than in Drive, under a unique name.
        var shared = Server.Shared.Add(Server.Shared.Root, TestUtil.Unique("shared.txt"), false, Encoding.UTF8.GetBytes("theirs"));
        var service = await SignedIn();
        var root = await service.GetKnownFolder(KnownFolderKey.Root).Within();
        // The shared-with-me folder is reached from the root entry and reports itself as that
        // folder.
        var sharedFolder = ((ISharedWithMeEntry)root).GetShared2MeFolder("Shared with me");
        Assert.True(((ISharedWithMeEntry)sharedFolder).IsShared2MeFolder());

        var file = (ICloudFile)(await sharedFolder.List().Within()).Single(e => e.Name == shared.Name);
        Assert.True(((ISharedWithMeEntry)file).IsSharedWithMeFile());
        Assert.Equal("theirs", await Download(file));
        // Uploading to a shared file writes the other owner's node in place, so its content
        // becomes 'ours'.
        await ((ICloudFileDownloadUpload)file).Upload(new MemoryStream(Encoding.UTF8.GetBytes("ours")), CancellationToken.None, _ => { }).Within();
        Assert.Equal("ours", Text(shared));
    }

    [Fact]
    public async Task FindsTheLocalCopyOfTheOneDriveClient()
    {
        DesktopExtension.Install();
        // Builds a client layout under the temp directory: a user folder, and a settings directory
        // whose file is named after DriveId, written as UTF-16 and naming the user folder.
        string dir = Path.Combine(Path.GetTempPath(), TestUtil.Unique("onedrive-client"));
        string userFolder = Path.Combine(dir, "OneDrive"), client = Path.Combine(dir, "client");
        string settings = Path.Combine(client, @"settings\Personal");
        Directory.CreateDirectory(userFolder);
        Directory.CreateDirectory(settings);
        File.WriteAllText(Path.Combine(settings, OneDriveServer.DriveId + ".ini"), "library = 1\r\nMe personal \"" + userFolder + "\"\r\n", Encoding.Unicode);

        var seeded = Seed(Server.Drive.Root, TestUtil.Unique("cached.txt"), "in sync");
        string local = Path.Combine(userFolder, seeded.Name);
        // The local copy holds the same text as the cloud file.
        File.WriteAllText(local, "in sync");
        File.SetLastWriteTime(local, new DateTime(2001, 1, 1));   // not the cloud time: the SHA-1 decides
        try
        {
            // Values under the current user point to the client executable path and to the user
            // folder. The finally block deletes this key and the temp directory.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\OneDrive"))
            {
                key.SetValue("OneDriveTrigger", Path.Combine(client, "OneDrive.exe"));
                key.SetValue("UserFolder", userFolder);
            }
            var service = await SignedIn();
            var file = (ICloudFileLocalCache)service.GetFileById(seeded.Id);
            // Matching content gives the local file's path, and the root maps to the user folder
            // itself.
            Assert.Equal(local, await file.GetLocalCachePath(CancellationToken.None).Within());

            var root = (ICloudFileLocalCache)await service.GetKnownFolder(KnownFolderKey.Root).Within();
            Assert.Equal(userFolder, await root.GetLocalCachePath(CancellationToken.None).Within());
            // With OwnedByGroup on, no local path is given even for matching content; it is turned
            // off again before the next check.
            Server.OwnedByGroup = true;
            Assert.Null(await file.GetLocalCachePath(CancellationToken.None).Within());
            Server.OwnedByGroup = false;

            // One changed character keeps the length at seven but changes the content hash, so no
            // local path is given.
            File.WriteAllText(local, "in synC");
            File.SetLastWriteTime(local, new DateTime(2001, 1, 1));
            Assert.Null(await file.GetLocalCachePath(CancellationToken.None).Within());
        }
        finally
        {
            Server.OwnedByGroup = false;
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\OneDrive", false);
            Directory.Delete(dir, true);
        }
    }
}

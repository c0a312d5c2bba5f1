/*
 * Checks the Dropbox client against the in-process server, whose tree and failure switches are
 * shared by every test in the class. A static refresh token carries one sign-in across tests:
 * SignedIn starts each service from the saved token and saves the token the handler holds
 * afterwards. NewFolder creates a uniquely named folder through the client, and Node maps a client
 * entry to its server node by id. Tests act through the client and check the server tree, or the
 * reverse, covering paging, retries, chunked and resumed uploads, trash and restore, links,
 * thumbnails, and the desktop client's local copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using CloudStorageService.DesktopExtension;
using CloudStorageService.Dropbox;
using Xunit;
using DropboxFactory = CloudStorageService.Dropbox.ServiceFactory;

// The tests of one class run one at a time: they share the Dropbox stand-in and one browser sign-in.
public class DropboxTests
{
    /// <summary>
    /// Static and shared by all tests, so server-wide switches such as RateLimited, Failing and
    /// TeamUsedByOthers are put back in finally blocks.
    /// </summary>
    static readonly DropboxServer Server = CloudServerHost.Provider<DropboxServer>();
    /// <summary>
    /// Null until the first SignedIn; later calls reuse the latest token.
    /// </summary>
    static string _refreshToken;

    /// <summary>
    /// Runs once, before any test in the class, so the desktop extension is installed before any
    /// external transfer.
    /// </summary>
    static DropboxTests() { DesktopExtension.Install(); }

    static ICloudService Create(TestAuthHandler handler) => DropboxFactory.Create(handler, "en", "enu");

    static async Task<ICloudService> SignedIn()
    {
        var handler = new TestAuthHandler { RefreshToken = _refreshToken };
        var service = Create(handler);
        await service.Login().Within();
        // Login may leave the handler with a renewed token; saving it keeps the next SignedIn
        // valid.
        _refreshToken = handler.RefreshToken;
        return service;
    }

    static async Task<ICloudFolder> NewFolder()
    {
        var root = await (await SignedIn()).GetKnownFolder(KnownFolderKey.Root).Within();
        return await root.CreateFolder(TestUtil.Unique("dir"), CancellationToken.None).Within();
    }

    /// <summary>
    /// Dropbox client ids are server node ids as they stand, with no colon chain.
    /// </summary>
    static Node Node(ICloudEntry entry) => Server.Tree.Get(entry.Id);

    static byte[] Bytes(int length)
    {
        var bytes = new byte[length];
        // Seeded with the length, so one length always gives the same bytes.
        new Random(length).NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public async Task SignsInThroughTheBrowserThenSilentlyRefreshesAndSignsOut()
    {
        var handler = new TestAuthHandler();
        await Create(handler).Login().Within();
        // A handler without a token signs in through the browser exactly once.
        Assert.Equal(1, handler.WebAuthenticateCount);

        var again = new TestAuthHandler { RefreshToken = handler.RefreshToken };
        var service = Create(again);
        await service.Login().Within();
        Assert.Equal(0, again.WebAuthenticateCount);
        // With access tokens expired, the following call succeeding shows the service renews
        // access from the refresh token without a browser sign-in.
        Server.OAuth.ExpireAccessTokens();
        Assert.Equal(Server.AccountId, (await service.GetAccountInfo().Within()).userId);

        await service.Logout().Within();
        // Logout clears the stored token, and calls after it are refused as unauthorized.
        Assert.Null(again.RefreshToken);
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetAccountInfo().Within());
    }

    [Fact]
    public async Task GivesTheAccountAndItsQuota()
    {
        await (await NewFolder()).Write("used.txt", "used").Within();
        var service = await SignedIn();
        var info = await service.GetAccountInfo().Within();
        Assert.Equal((Server.DisplayName, Server.Email, Server.Country, Server.AccountId), (info.userName, info.email, info.countryId, info.userId));

        var quota = await service.GetQuota().Within();
        // Used is summed over the whole server tree, since the shared tree also holds other tests'
        // files.
        long used = Server.Tree.Descendants(Server.Tree.Root).Sum(n => n.Size);
        Assert.Equal((used, Server.Allocated, Server.Allocated - used), (quota.used, quota.total.Value, quota.available));

        // a team's member: the team's usage, which holds the user's own
        Server.TeamUsedByOthers = 1000;
        try
        {
            quota = await service.GetQuota().Within();
            Assert.Equal((used + 1000, Server.Allocated - used - 1000), (quota.used, quota.available));
        }
        finally
        {
            // Setting -1 takes the account out of the team again for the tests that follow.
            Server.TeamUsedByOthers = -1;
        }
    }

    [Fact]
    public async Task RootAndPersonalAreTheDropboxRoot()
    {
        var folder = await NewFolder();
        var service = await SignedIn();
        // Both supported keys resolve to the same root folder, whose id is "Dropbox".
        Assert.Equal(KnownFolderKey.Root | KnownFolderKey.Personal, service.SupportedFolders);
        foreach (var key in new[] { KnownFolderKey.Root, KnownFolderKey.Personal })
        {
            var root = await service.GetKnownFolder(key).Within();
            Assert.Equal("Dropbox", root.Id);
            Assert.NotNull(await root.Child(folder.Name));
        }
    }

    [Fact]
    public async Task GetsEntriesById()
    {
        var folder = await NewFolder();
        var file = await folder.Write("a.txt", "alpha").Within();
        var service = await SignedIn();

        var byId = service.GetFileById(file.Id);
        await byId.Load().Within();
        // Load fills in the name and the size, 5 being the byte length of "alpha".
        Assert.Equal(("a.txt", 5L), (byId.Name, byId.FileSize));
        Assert.Equal("a.txt", (await service.GetFolderById(folder.Id).List().Within()).Single().Name);
        // An empty id stands for the root.
        Assert.Equal("Dropbox", service.GetFolderById("").Id);
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById("id:missing").Load().Within());
    }

    [Fact]
    public async Task ListsAFolderOfMoreThanOnePage()
    {
        var folder = await NewFolder();
        // PageSize+2 entries force a second page; even indices are folders.
        for (int i = 0; i < DropboxServer.PageSize + 2; i++)
            Server.Tree.Add(Node(folder), "entry" + i, i % 2 == 0);

        var entries = await folder.List().Within();
        // Distinct names equal the entry count, so no entry is lost or repeated across the pages.
        Assert.Equal(DropboxServer.PageSize + 2, entries.Select(e => e.Name).Distinct().Count());
        // Indices 0 to PageSize+1 hold PageSize/2+1 even ones when PageSize is even, which is what
        // the assertion expects.
        Assert.Equal(DropboxServer.PageSize / 2 + 1, entries.OfType<ICloudFolder>().Count());
    }

    [Fact]
    public async Task FindsAChildByName()
    {
        var folder = await NewFolder();
        await folder.Write("needle.txt", "x").Within();
        var find = (ICloudFolderFind)folder;
        // The single match is the file, and its size 1 is the byte length of "x".
        Assert.Equal(1, ((ICloudFile)(await find.Find("needle.txt").Within()).Single()).FileSize);
        Assert.Empty(await find.Find("none.txt").Within());
    }

    [Fact]
    public async Task CreatesAFolderInAFolderKnownOnlyByItsId()
    {
        var folder = await NewFolder();
        // The folder is known only by its id, yet the sub lands at the folder's server path plus
        // "/sub".
        var sub = await (await SignedIn()).GetFolderById(folder.Id).CreateFolder("sub", CancellationToken.None).Within();
        Assert.Equal(Server.Tree.PathOf(Node(folder)) + "/sub", Server.Tree.PathOf(Node(sub)));
        // A name ending in a space is refused as invalid.
        await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => folder.CreateFolder("trailing ", CancellationToken.None).Within());
    }

    [Fact]
    public async Task ARateLimitedCallIsSentAgainAfterItsRetryAfter()
    {
        var folder = await NewFolder();
        // The server refuses one call as rate limited; the create still succeeds, and the counter
        // back at 0 shows the refusal was used up.
        Server.RateLimited = 1;
        var sub = await folder.CreateFolder("later", CancellationToken.None).Within();
        Assert.Equal(0, Server.RateLimited);
        Assert.Equal("later", Node(sub).Name);
    }

    [Fact]
    public async Task ACallTheServerKeepsFailingIsSentAgainAfterAPauseUntilItIsCanceled()
    {
        var folder = await NewFolder();
        var cancel = new CancellationTokenSource(1000);
        Server.Failing = 1000;
        try
        {
            // The server fails every call and the token fires after one second; 999 left means
            // exactly one attempt reached the server, so the pause before a retry outlasted the
            // rest of that second.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => folder.CreateFolder("never", cancel.Token).Within(10));
            Assert.Equal(999, Server.Failing);
        }
        finally
        {
            Server.Failing = 0;
        }
    }

    [Fact]
    public async Task CreatesAnEmptyFile()
    {
        var file = await (await NewFolder()).CreateFile("empty.txt", CancellationToken.None).Within();
        Assert.Equal("empty.txt", Node(file).Name);
        Assert.Equal(0, Node(file).Size);
    }

    [Fact]
    public async Task UploadsASmallStreamAtOnceAndALargeOneInChunks()
    {
        var folder = (ICloudFolderCreateFileUpload)await NewFolder();
        var small = Bytes(1000);
        var file = await folder.CreateFileUpload("small.bin", new MemoryStream(small), CancellationToken.None, null).Within();
        Assert.Equal(small, Node(file).Content);

        var large = Bytes(2 * 4194304 + 1); // a first, a middle and a last chunk
        long sent = 0;
        // The progress callback's last value equals the full length.
        file = await folder.CreateFileUpload("large.bin", new MemoryStream(large), CancellationToken.None, n => sent = n).Within();
        Assert.True(large.SequenceEqual(Node(file).Content));
        Assert.Equal(large.Length, sent);

        // a stream under one chunk through the chunked upload too: its session is finished at its end
        var uploaded = await DropboxChunkedUpload.ChunkedUpload(((ICloudEntry)folder).Id + "/chunked-small.bin", new MemoryStream(small), CancellationToken.None, null,
            (CloudStorageService.OAuth2.OAuth2Service)await SignedIn(), null).Within();
        // The returned id names the server node that holds the uploaded bytes.
        Assert.Equal(small, Server.Tree.Get(uploaded.id).Content);
    }

    [Fact]
    public async Task ResumesAChunkedUploadFromItsSession()
    {
        var service = await SignedIn();
        var folder = (ICloudFolderCreateFileUpload)await NewFolder();
        var large = Bytes(4194304 + 10);
        // A session opened with the first 4194304 bytes; offset is set to the bytes already sent,
        // so a later upload can continue from there.
        var info = await DropboxAPI.UploadSessionStart(new MemoryStream(large, 0, 4194304), null, (CloudStorageService.OAuth2.OAuth2Service)service, CancellationToken.None).Within();
        info.offset = 4194304;
        // an append canceled once its chunk is sent ends canceled
        var cancel = new CancellationTokenSource();
        var other = await DropboxAPI.UploadSessionStart(new MemoryStream(large, 0, 10), null, (CloudStorageService.OAuth2.OAuth2Service)service, CancellationToken.None).Within();
        other.offset = 10;
        // The progress callback cancels the token, and the append must then end cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DropboxAPI.UploadSessionAppend(other, new MemoryStream(large, 10, 10), n => cancel.Cancel(), (CloudStorageService.OAuth2.OAuth2Service)service, cancel.Token).Within());
        // Given the session info, the upload continues from its offset and sends the last 10
        // bytes, and the server file holds the whole array.
        var file = await folder.CreateFileUpload("resumed.bin", new MemoryStream(large), CancellationToken.None, null, info).Within();
        Assert.True(large.SequenceEqual(Node(file).Content));
    }

    [Fact]
    public async Task OverwritesAFile()
    {
        var file = await (await NewFolder()).Write("f.txt", "first").Within();
        var bytes = Encoding.UTF8.GetBytes("second");
        var written = await ((ICloudFileReadWrite)file).WriteStream(bytes.Length, (n, s) => s.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None).Within();
        // Overwriting keeps the file's id.
        Assert.Equal(file.Id, written.Id);
        Assert.Equal("second", await file.Read());
    }

    [Fact]
    public async Task DownloadsAFileWholeAndInRanges()
    {
        var file = await (await NewFolder()).Write("d.txt", "0123456789").Within();
        Assert.Equal("0123456789", await file.Read());
        Assert.Equal("345", await file.Read(3, 3));
        // Read with only an offset reads to the end: from 7, "789".
        Assert.Equal("789", await file.Read(7));
    }

    [Fact]
    public async Task UploadsAndDownloadsThroughTheExternalTransfers()
    {
        var folder = (ICloudFolderCreateFileUploadExternal)await NewFolder();
        var content = Bytes(100000);
        var file = await folder.CreateFileUploadExternal("ext.bin", new MemoryStream(content), CancellationToken.None, null).Within();
        var target = new MemoryStream();
        await ((ICloudFileDownloadUploadExternal)file).DownloadExternal(target, CancellationToken.None, null).Within();
        // 100000 random bytes make the same round trip through the external upload and download.
        Assert.Equal(content, target.ToArray());
    }

    [Fact]
    public async Task RenamesMovesAndCopies()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var file = await folder.Write("f.txt", "data").Within();
        await folder.Write("taken.txt", "x").Within();
        await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => file.Rename("taken.txt").Within());

        var renamed = await file.Rename("g.txt").Within();
        // Rename keeps the id, so the old entry's node already carries the new name.
        Assert.Equal((file.Id, "g.txt"), (renamed.Id, Node(file).Name));
        var moved = await renamed.Move(target).Within();
        Assert.Same(Node(target), Node(moved).Parent);
        var copy = (ICloudFile)await moved.Copy(folder).Within();
        Assert.Equal(Node(folder), Node(copy).Parent);
        Assert.Equal("data", await copy.Read());
    }

    [Fact]
    public async Task DeletesAFileAndAFolder()
    {
        var folder = await NewFolder();
        var file = await folder.Write("f.txt", "x").Within();
        // After deletion, Find no longer sees the file.
        await file.Delete().Within();
        Assert.Empty(await ((ICloudFolderFind)folder).Find("f.txt").Within());
        await folder.Delete().Within();
        // Once the folder is deleted, both trashing it and loading it throw not found, while
        // listing it returns an empty result.
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => folder.MoveToRecycleBin(IntPtr.Zero).Within(10));
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => folder.Load().Within());
        Assert.Empty(await folder.List().Within());
    }

    [Fact]
    public async Task MovesAFolderTreeToTheRecycleBinAndRestoresIt()
    {
        var folder = await NewFolder();
        var top = await folder.CreateFolder("top", CancellationToken.None).Within();
        await top.Write("a.txt", "alpha").Within();
        var sub = await top.CreateFolder("sub", CancellationToken.None).Within();
        await sub.Write("b.txt", "beta").Within();

        // Trashing the top folder hides it from its parent; Restore brings back the whole tree,
        // nested folder and file contents included.
        await top.MoveToRecycleBin(IntPtr.Zero).Within();
        Assert.Null(await folder.Child("top"));
        var restored = (ICloudFolder)await top.Restore().Within();
        Assert.Equal("alpha", await ((ICloudFile)await restored.Child("a.txt")).Read());
        var restoredSub = (ICloudFolder)await restored.Child("sub");
        Assert.Equal("beta", await ((ICloudFile)await restoredSub.Child("b.txt")).Read());
    }

    [Fact]
    public async Task RestoresADeletedFile()
    {
        var folder = await NewFolder();
        var file = await folder.Write("f.txt", "kept").Within();
        await file.MoveToRecycleBin(IntPtr.Zero).Within();
        Assert.Null(await folder.Child("f.txt"));
        var restored = (ICloudFile)await file.Restore().Within();
        Assert.Equal("kept", await restored.Read());
    }

    [Fact]
    public async Task SearchesAFolderKnownByIdPageByPage()
    {
        var folder = await NewFolder();
        string name = TestUtil.Unique("hit");
        // PageSize+2 files match the unique name and "other.txt" does not, so the search has two
        // pages.
        for (int i = 0; i < DropboxServer.PageSize + 2; i++)
            Server.Tree.Add(Node(folder), name + i + ".txt", false);
        Server.Tree.Add(Node(folder), "other.txt", false);

        var pages = new List<ICloudEntry[]>();
        var byId = (ICloudFolderSearchFiles)(await SignedIn()).GetFolderById(folder.Id);
        // Through the page callback the returned array is empty, and the pages hold PageSize and
        // then 2 entries.
        Assert.Empty(await byId.SearchFiles(name, new SearchOptions(), pages.Add).Within());
        Assert.Equal(new[] { DropboxServer.PageSize, 2 }, pages.Select(p => p.Length));
    }

    [Fact]
    public async Task SharesALinkAndGivesTheSameOneAgain()
    {
        var file = await (await NewFolder()).Write("s.txt", "x").Within();
        // The file has no shared link until GetSharedLink is called; the first call creates one,
        // and the second returns the same link.
        Assert.Null(await DropboxAPI.GetSharedLink(file.Id, (CloudStorageService.OAuth2.OAuth2Service)await SignedIn()).Within());
        var link = await file.GetSharedLink().Within();
        Assert.Equal(Node(file).SharedLink, link.AbsoluteUri);
        Assert.Equal(link, await file.GetSharedLink().Within());
    }

    [Fact]
    public async Task GivesAThumbnail()
    {
        var png = new MemoryStream();
        using (var image = new Bitmap(200, 100))
            image.Save(png, ImageFormat.Png);
        png.Position = 0;
        var file = await ((ICloudFolderCreateFileUpload)await NewFolder()).CreateFileUpload("p.png", png, CancellationToken.None, null).Within();
        using (var thumbnail = await ((ICloudFileThumbnail)file).GetThumbnail().Within())
            Assert.Equal(new Size(64, 32), thumbnail.Size);
    }

    [Fact]
    public async Task FindsTheLocalCopyOfTheDesktopClient()
    {
        var file = await (await NewFolder()).Write("c.txt", "cached").Within();
        string sync = Path.Combine(Path.GetTempPath(), TestUtil.Unique("dropbox"));
        // The server path starts with "/", so splitting on "/" yields an empty first part, which
        // is skipped: "/dir/c.txt" becomes sync\dir\c.txt.
        string local = Path.Combine(new[] { sync }.Concat(Server.Tree.PathOf(Node(file)).Split('/').Skip(1)).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        System.IO.File.WriteAllText(local, "cached");
        // The local copy's time is set to the cloud modification date so that it matches the cloud
        // file.
        System.IO.File.SetLastWriteTime(local, file.ModifiedDate);
        string info = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Dropbox\info.json");
        Directory.CreateDirectory(Path.GetDirectoryName(info));
        // The info.json personal path tells the client where the sync folder lies; backslashes are
        // doubled for JSON.
        System.IO.File.WriteAllText(info, "{\"personal\":{\"path\":\"" + sync.Replace("\\", "\\\\") + "\"}}");
        try
        {
            var cache = (ICloudFileLocalCache)file;
            Assert.Equal(local, await cache.GetLocalCachePath(CancellationToken.None).Within());
            System.IO.File.AppendAllText(local, " and changed");
            // Once the local file is changed, it no longer matches the cloud file, and no local
            // copy is reported.
            Assert.Null(await cache.GetLocalCachePath(CancellationToken.None).Within());
        }
        finally
        {
            // Removes the info.json and the sync folder so the next run starts without them.
            System.IO.File.Delete(info);
            Directory.Delete(sync, true);
        }
    }
}

/*
 * Exercises the MediaFire client end to end against an in-process MediaFireServer from
 * CloudServerHost. Each test gets a fresh account with a unique e-mail, signs in through
 * TestAuthHandler, then drives the service through its ICloudService, folder and file interfaces.
 * TestAuthHandler supplies scripted login answers and keeps the refresh token and the counts of
 * dialogs and refusals. Results are checked by reading the account's server-side Tree through
 * Stored, so each assertion compares the client's answer with what the server holds. One test
 * raises the server's Verifying delay and resets it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using CloudStorageService.DesktopExtension;
using CloudStorageService.MediaFire;
using Xunit;
using MediaFireFactory = CloudStorageService.MediaFire.ServiceFactory;
using MediaFireResources = CloudStoragePicker.MediaFire.Resources;

public class MediaFireTests
{
    const string Password = "mf-secret";
    /// <summary>
    /// Each test adds its own account to this server in the constructor, so tests don't see each
    /// other's files.
    /// </summary>
    readonly MediaFireServer _server = CloudServerHost.Provider<MediaFireServer>();
    readonly MediaFireAccount _account;

    public MediaFireTests()
    {
        // xUnit builds a new instance for every test, so this runs before each one, ahead of any
        // service being created.
        DesktopExtension.Install();
        _account = _server.AddAccount(TestUtil.Unique("user") + "@example.com", Password);
    }

    /// <summary>
    /// One scripted login, e-mail then password. Passing another password scripts an attempt the
    /// server will refuse.
    /// </summary>
    string[] Login(string password = Password) => new[] { _account.Email, password };

    /// <summary>
    /// Uses the given handler, or one scripted with the correct login, and awaits Login so callers
    /// always receive a signed-in service.
    /// </summary>
    async Task<ICloudService> SignedIn(TestAuthHandler handler = null)
    {
        var service = MediaFireFactory.Create(handler ?? new TestAuthHandler(Login()));
        await service.Login().Within();
        return service;
    }

    /// <summary>
    /// Signs in afresh and creates a uniquely named folder under the root, so each test works in
    /// its own folder.
    /// </summary>
    async Task<ICloudFolder> NewFolder()
    {
        var root = await (await SignedIn()).GetKnownFolder(KnownFolderKey.Root).Within();
        return await root.CreateFolder(TestUtil.Unique("dir"), CancellationToken.None).Within();
    }

    /// <summary>
    /// Looks the entry's id up in the server's tree, giving the stored node rather than the
    /// client's own view of it.
    /// </summary>
    Node Stored(ICloudEntry entry) => _account.Tree.Get(entry.Id);

    /// <summary>
    /// Random is seeded with the count, so equal counts always give equal bytes: Bytes(100) called
    /// twice yields the same array. Tests can therefore compare stored content against a fresh call
    /// instead of keeping the original.
    /// </summary>
    static byte[] Bytes(int count)
    {
        var bytes = new byte[count];
        new Random(count).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// The cast is needed because uploading lives on ICloudFolderCreateFileUpload. No callback is
    /// passed.
    /// </summary>
    static Task<ICloudFile> Upload(ICloudFolder folder, string name, byte[] content) =>
        ((ICloudFolderCreateFileUpload)folder).CreateFileUpload(name, new MemoryStream(content), CancellationToken.None, null).Within();

    /// <summary>
    /// A size of -1 reads from offset to the end. The bytes are decoded as UTF-8 so that range
    /// tests can compare strings.
    /// </summary>
    static async Task<string> Download(ICloudFile file, long offset = 0, long size = -1)
    {
        var target = new MemoryStream();
        await ((ICloudFileDownloadUpload)file).Download(offset, size, target, CancellationToken.None, null).Within();
        return Encoding.UTF8.GetString(target.ToArray());
    }

    [Fact]
    public async Task SignsInWithEmailAndPasswordAfterAWrongPasswordIsRefused()
    {
        // The first scripted login has a wrong password, so sign-in succeeds only on the second
        // dialog and exactly one refusal is recorded.
        var handler = new TestAuthHandler(Login("wrong"), Login());
        var service = await SignedIn(handler);
        Assert.IsType<CloudUnauthorizedAccessException>(handler.Refusals.Single());
        // The kept refresh token begins with the e-mail and the password joined by '|', followed
        // by a further field.
        Assert.StartsWith(_account.Email + "|" + Password + "|", handler.RefreshToken);
        Assert.Equal(_account.Email, (await service.GetAccountInfo().Within()).email);
    }

    [Fact]
    public async Task SignsInSilentlyFromTheStoredCredentialsUnlessTheirSignatureIsWrong()
    {
        var first = new TestAuthHandler(Login());
        await SignedIn(first);
        // This handler holds only the saved token and has no scripted logins. GetQuota succeeding
        // with no dialog shows the token alone signs in.
        var again = new TestAuthHandler { RefreshToken = first.RefreshToken };
        await (await SignedIn(again)).GetQuota().Within();
        Assert.Equal(0, again.DialogCount);

        // This token has the same e-mail and password but a replaced last field. The service
        // rejects it and falls back to the scripted dialog, counted once.
        var tampered = new TestAuthHandler(Login()) { RefreshToken = _account.Email + "|" + Password + "|0BAD" };
        await SignedIn(tampered);
        Assert.Equal(1, tampered.DialogCount);
    }

    [Fact]
    public async Task RenewsTheSessionSilentlyWhenItsSixMinutesAreOver()
    {
        var handler = new TestAuthHandler(Login());
        var service = await SignedIn(handler);
        // Expiring the session on the server alone isn't noticed by the client: the next call is
        // refused rather than renewed.
        _server.ExpireSessionTokens();
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetQuota().Within());

        // the client's clock: six minutes have passed
        service.GetType().GetField("_tokenValidEnd", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, Environment.TickCount);
        // With _tokenValidEnd set to the current tick count, the client treats its session as over
        // and renews it from the stored credentials. A DialogCount still at 1 shows no further
        // dialog was shown.
        Assert.Equal(_account.Email, (await service.GetAccountInfo().Within()).email);
        Assert.Equal(1, handler.DialogCount);
    }

    [Fact]
    public async Task SignOutForgetsTheCredentials()
    {
        var handler = new TestAuthHandler(Login());
        var service = await SignedIn(handler);
        // Logout clears the handler's refresh token, and later calls are refused instead of
        // signing in again.
        await service.Logout().Within();
        Assert.Null(handler.RefreshToken);
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetAccountInfo().Within());
    }

    [Fact]
    public async Task AccountInfoTellsProFromFree()
    {
        // The constructor's account is a free one; its display name comes back as userName.
        var info = await (await SignedIn()).GetAccountInfo().Within();
        Assert.Equal(_account.DisplayName, info.userName);
        Assert.Equal(MediaFireResources.MEDIAFIRE_FREE_ACCOUNT, info.accountType);

        // premium: true adds a second account on the same server, and that account must report the
        // pro resource string.
        var pro = _server.AddAccount(TestUtil.Unique("pro") + "@example.com", Password, premium: true);
        var proInfo = await (await SignedIn(new TestAuthHandler(new[] { pro.Email, Password }))).GetAccountInfo().Within();
        Assert.Equal(MediaFireResources.MEDIAFIRE_PRO_ACCOUNT, proInfo.accountType);
    }

    [Fact]
    public async Task QuotaCountsTheFilesAndMaxUploadSizeComesFromTheLimits()
    {
        var service = await SignedIn();
        // One 1000-byte upload on a new, empty account makes used exactly 1000, so available must
        // be StorageLimit minus 1000.
        await Upload(await service.GetKnownFolder(KnownFolderKey.Root).Within(), "q.bin", Bytes(1000));
        var quota = await service.GetQuota().Within();
        Assert.Equal(1000, quota.used);
        Assert.Equal(_account.StorageLimit, quota.total);
        Assert.Equal(_account.StorageLimit - 1000, quota.available);
        // The maximum upload size is the server's MaxChunkFileSize, not the storage limit.
        Assert.Equal(MediaFireServer.MaxChunkFileSize, await service.GetMaxUploadSize().Within());
    }

    [Fact]
    public async Task TheRootFolderIsMyFiles()
    {
        // Seeds a four-byte file straight into the server tree before signing in, so the root
        // listing below must return exactly it with FileSize 4.
        _account.Tree.Add(_account.Tree.Root, "seed.txt", false, Encoding.UTF8.GetBytes("seed"));
        var service = await SignedIn();
        var root = await service.GetKnownFolder(KnownFolderKey.Root).Within();
        // MyDocuments resolves to id myfiles, the same id other tests see as the parent of
        // top-level folders.
        Assert.Equal("myfiles", (await service.GetKnownFolder(KnownFolderKey.MyDocuments).Within()).Id);
        Assert.Equal("www.mediafire.com", ((IEDPService)service).GetDomain(root));
        Assert.Equal(4, ((ICloudFile)(await root.List().Within()).Single()).FileSize);
        // Photos isn't served, so asking for it raises ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.GetKnownFolder(KnownFolderKey.Photos));
    }

    [Fact]
    public async Task GetsAFileAndAFolderByIdAndMissingOnesFail()
    {
        var dir = _account.Tree.Add(_account.Tree.Root, "dir", true);
        var seeded = _account.Tree.Add(dir, "f.txt", false, Encoding.UTF8.GetBytes("hello"));
        var service = await SignedIn();

        // The id may carry a 'mediafire:' prefix and still resolve to the seeded node once loaded.
        var file = service.GetFileById("mediafire:" + seeded.Id);
        await file.Load().Within();
        Assert.Equal(new[] { "f.txt", dir.Id }, new[] { file.Name, file.Parent.Id });
        Assert.Equal(5, file.FileSize);
        var folder = service.GetFolderById(dir.Id);
        await folder.Load().Within();
        // A top-level folder's parent is myfiles.
        Assert.Equal(new[] { "dir", "myfiles" }, new[] { folder.Name, folder.Parent.Id });

        // Unknown ids fail only when loaded. An empty folder id fails at once, hence Assert.Throws
        // rather than ThrowsAsync.
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById("nosuchfile").Load().Within());
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFolderById("nosuchdir").Load().Within());
        Assert.Throws<CloudFileNotFoundException>(() => service.GetFolderById(""));
    }

    [Fact]
    public async Task ListsFoldersThenFilesOverSeveralChunks()
    {
        var dir = _account.Tree.Add(_account.Tree.Root, "many", true);
        // ChunkSize + 1 entries of each kind means neither the folders nor the files fit in one
        // chunk, so List must fetch more than one.
        int count = MediaFireServer.ChunkSize + 1;
        for (int i = 0; i < count; i++)
        {
            _account.Tree.Add(dir, "d" + i, true);
            _account.Tree.Add(dir, "f" + i, false, new byte[] { 1 });
        }
        var listed = await (await SignedIn()).GetFolderById(dir.Id).List().Within();
        // 2 * count distinct names shows no chunk was lost or repeated. The first count entries
        // must then be folders and the rest files.
        Assert.Equal(2 * count, listed.Select(e => e.Name).Distinct().Count());
        Assert.All(listed.Take(count), e => Assert.IsAssignableFrom<ICloudFolder>(e));
        Assert.All(listed.Skip(count), e => Assert.IsAssignableFrom<ICloudFile>(e));
    }

    [Fact]
    public async Task SearchesSubFoldersByNameOfThreeCharactersOrMore()
    {
        var tree = _account.Tree;
        var dir = tree.Add(tree.Root, "search", true);
        // Needle.txt lies one level down inside sub, so finding it shows the search reaches
        // subfolders and ignores case. hay.txt must not match.
        tree.Add(tree.Add(dir, "sub", true), "Needle.txt", false);
        tree.Add(dir, "needle-dir", true);
        tree.Add(dir, "hay.txt", false);
        var folder = (ICloudFolderSearchFiles)(await SignedIn()).GetFolderById(dir.Id);

        var found = await folder.SearchFiles("needle", new SearchOptions(), null).Within();
        Assert.Equal(new[] { "needle-dir", "Needle.txt" }, found.Select(e => e.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        Assert.IsAssignableFrom<ICloudFile>(found.Single(e => e.Name == "Needle.txt"));
        ICloudEntry[] page = null;
        // With a callback, matches go to it and the returned set is empty; here a single page
        // holds both matches.
        Assert.Empty(await folder.SearchFiles("needle", new SearchOptions(), entries => page = entries).Within());
        Assert.Equal(2, page.Length);
        // A two-character query is refused before any search runs.
        await Assert.ThrowsAsync<CloudSearchLengthLimitException>(() => folder.SearchFiles("ne", new SearchOptions(), null));
    }

    [Fact]
    public async Task CreatesAFolderAndAnEmptyFile()
    {
        var folder = await NewFolder();
        // Checked on the server: the new entry is a folder whose parent is myfiles.
        Assert.True(Stored(folder).IsFolder);
        Assert.Equal("myfiles", Stored(folder).Parent.Id);
        var file = await folder.CreateFile("empty.txt", CancellationToken.None).Within();
        Assert.Equal("empty.txt", Stored(file).Name);
        Assert.Equal(new byte[] { 0 }, Stored(file).Content);   // MediaFire keeps an empty file as one byte
    }

    [Fact]
    public async Task UploadsASmallFileAndOverwritesIt()
    {
        var folder = await NewFolder();
        var file = await Upload(folder, "small.bin", Bytes(100));
        Assert.Equal(Bytes(100), Stored(file).Content);
        Assert.Equal(100, file.FileSize);

        // Uploading to an existing file replaces its content in place and returns an entry with
        // the same id.
        var updated = await ((ICloudFileDownloadUpload)file).Upload(new MemoryStream(Bytes(50)), CancellationToken.None, null).Within();
        Assert.Equal(file.Id, updated.Id);
        Assert.Equal(Bytes(50), Stored(file).Content);

        // cancelled while the service still verifies the upload
        _server.Verifying = TimeSpan.FromMinutes(10);
        try
        {
            // The token cancels after one second while the server holds verification for ten
            // minutes, so only cancellation can end the call. The finally resets Verifying so
            // later uploads aren't held.
            var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ((ICloudFileDownloadUpload)file).Upload(new MemoryStream(Bytes(60)), cancel.Token, null).Within(20));
        }
        finally { _server.Verifying = TimeSpan.Zero; }
    }

    [Fact]
    public async Task UploadsALargeFileInUnitsAndTheSameContentAgainAtOnce()
    {
        var folder = await NewFolder();
        var large = Bytes(4 * 1024 * 1024 + 10);
        var file = await Upload(folder, "large.bin", large);
        Assert.True(large.SequenceEqual(Stored(file).Content));

        var other = await folder.CreateFolder("other", CancellationToken.None).Within();
        // The same bytes uploaded again into another folder must arrive whole and under that
        // folder, checked through the stored node's parent.
        var copy = await Upload(other, "copy.bin", large);
        Assert.True(large.SequenceEqual(Stored(copy).Content));
        Assert.Equal(other.Id, Stored(copy).Parent.Id);

        // the service already holds the last unit (sent first by another upload): the rest are sent, and no more
        var resumed = Bytes(4 * 1024 * 1024 + 20);
        var url = string.Format(MediaFireAPI.MediaFireUploadAPIURL, "resumable") + "&folder_key=" + folder.Id;
        // Builds a resumable context for resumed.bin in folder from the content's hash and the
        // server's UnitSize. It uploads through that context with a separately signed-in service,
        // so the server already holds part of this content when the ordinary upload below begins.
        var lastUnit = new ResumableUploadContext(url, "resumed.bin", MediaFireAPI.CalculateFileHash(new MemoryStream(resumed)), MediaFireServer.UnitSize, 5, new[] { 0xF });
        await MediaFireAPI.UploadResumableByUnit(lastUnit, new MemoryStream(resumed), CancellationToken.None, null, (MediaFireService)await SignedIn()).Within();
        // The ordinary upload must complete the file from what the server holds, and the stored
        // content must equal every byte.
        var file2 = await Upload(folder, "resumed.bin", resumed);
        Assert.True(resumed.SequenceEqual(Stored(file2).Content));
    }

    [Fact]
    public async Task UploadsAndDownloadsThroughTheExternalTransfers()
    {
        var folder = await NewFolder();
        // Created through the external interface; the stored node must hold all 3000 bytes.
        var file = await ((ICloudFolderCreateFileUploadExternal)folder).CreateFileUploadExternal("ext.bin", new MemoryStream(Bytes(3000)), CancellationToken.None, null).Within();
        Assert.Equal(Bytes(3000), Stored(file).Content);

        var external = (ICloudFileDownloadUploadExternal)file;
        // An external upload overwrites the same node, and DownloadExternal then returns the new
        // 2000 bytes.
        await external.UploadExternal(new MemoryStream(Bytes(2000)), CancellationToken.None, null).Within();
        Assert.Equal(Bytes(2000), Stored(file).Content);
        var target = new MemoryStream();
        await external.DownloadExternal(target, CancellationToken.None, null).Within();
        Assert.Equal(Bytes(2000), target.ToArray());

        _account.Tree.Delete(Stored(file));   // removed at the service meanwhile
        // Once the node is gone on the server, the external upload fails with
        // CloudFileNotFoundException.
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => external.UploadExternal(new MemoryStream(Bytes(10)), CancellationToken.None, null).Within());
    }

    [Fact]
    public async Task DownloadsAFileWholeAndARange()
    {
        var folder = await NewFolder();
        var file = await Upload(folder, "d.txt", Encoding.UTF8.GetBytes("0123456789"));
        // Offset 3 with size 3 gives '345'. Offset 7 with the default size of -1 reads to the end,
        // giving '789'.
        Assert.Equal("0123456789", await Download(file));
        Assert.Equal("345", await Download(file, 3, 3));
        Assert.Equal("789", await Download(file, 7));
        // GetFileById returns an entry without awaiting anything, so the missing id only fails
        // once the download runs.
        var missing = (await SignedIn()).GetFileById("nosuchfile");
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => Download(missing));
    }

    [Fact]
    public async Task RenamesMovesDeletesAndRestoresAFile()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var file = await Upload(folder, "f.txt", Bytes(10));

        // 'ab' is refused as an invalid name, and 256 characters as too long.
        await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => file.Rename("ab").Within());
        await Assert.ThrowsAsync<CloudNameTooLongException>(() => file.Rename(new string('n', 256)).Within());
        // Rename, Move and Restore each return the entry used next. The server node, looked up by
        // the unchanged id, reflects every step.
        var renamed = await file.Rename("g.txt").Within();
        Assert.Equal("g.txt", Stored(file).Name);
        var moved = await renamed.Move(target).Within();
        Assert.Equal(target.Id, Stored(file).Parent.Id);
        // After Delete the target lists nothing, and Restore brings g.txt back into target, not
        // into the first folder.
        await moved.Delete().Within();
        Assert.Empty(await target.List().Within());
        await moved.Restore().Within();
        Assert.Equal("g.txt", (await target.List().Within()).Single().Name);
    }

    [Fact]
    public async Task RenamesMovesDeletesAndRestoresAFolder()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();

        // A slash in a folder name is refused.
        await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => sub.Rename("a/b").Within());
        var renamed = await sub.Rename("sub2").Within();
        Assert.Equal("sub2", Stored(sub).Name);
        var moved = await renamed.Move(target).Within();
        Assert.Equal(target.Id, Stored(sub).Parent.Id);
        await moved.Delete().Within();
        Assert.Empty(await target.List().Within());
        await moved.Restore().Within();
        Assert.Equal("sub2", (await target.List().Within()).Single().Name);
    }

    [Fact]
    public async Task SharesAFileButNotAFolder()
    {
        var folder = await NewFolder();
        var file = await Upload(folder, "s.txt", Bytes(5));
        // The link names the service's host and carries the file id in its path. A folder asked
        // for a link throws CloudShareFolderNotSupportException.
        var link = await file.GetSharedLink().Within();
        Assert.Equal("www.mediafire.com", link.Host);
        Assert.Contains(file.Id, link.AbsolutePath);
        await Assert.ThrowsAsync<CloudShareFolderNotSupportException>(() => folder.GetSharedLink().Within());
    }
}

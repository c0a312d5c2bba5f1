/*
 * Tests the Box cloud service against a local BoxServer obtained from CloudServerHost. BoxFixture
 * signs in once, and most tests share that server and service. They seed entries straight into the
 * server's Tree and change token state through its OAuth settings, so these changes are undone in
 * finally blocks. Tests about sign-in or token rotation build their own service over a fresh
 * TestAuthHandler, so their tokens stay apart from the shared session. Each test works in its own
 * uniquely named folder under root, so entries left by other tests never show in its lists or
 * clash with its names.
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
using CloudStorageService.Box;
using CloudStorageService.DesktopExtension;
using Xunit;
using BoxFactory = CloudStorageService.Box.ServiceFactory;

// Box signed in once through the browser; the tests share its server, whose token settings some of them change.
public class BoxFixture
{
    /// <summary>
    /// Tests reach this server directly to seed entries, expire access tokens or change token
    /// lifetimes. Those changes affect the shared service as well.
    /// </summary>
    public readonly BoxServer Server = CloudServerHost.Provider<BoxServer>();
    public readonly ICloudService Service = BoxFactory.Create(new TestAuthHandler());

    public BoxFixture()
    {
        DesktopExtension.Install();
        // Signs in once for the whole class, so tests using _service start authenticated. Wait
        // blocks because a constructor cannot await.
        Service.Login().Within().Wait();
    }
}

/// <summary>
/// One BoxFixture is shared by every test in the class, so server settings a test changes must be
/// restored before it ends.
/// </summary>
public class BoxTests : IClassFixture<BoxFixture>
{
    readonly BoxServer _box;
    readonly ICloudService _service;

    public BoxTests(BoxFixture fixture)
    {
        _box = fixture.Server;
        _service = fixture.Service;
    }

    /// <summary>
    /// Creates a fresh child of root with a unique name. Tests that count or list entries then see
    /// only their own.
    /// </summary>
    async Task<ICloudFolder> NewFolder()
    {
        var root = await _service.GetKnownFolder(KnownFolderKey.Root).Within();
        return await root.CreateFolder(TestUtil.Unique("box"), CancellationToken.None).Within();
    }

    /// <summary>
    /// The upload interface is reached by a cast. The progress callback gets the bytes sent so far,
    /// so an 8-byte body reports 8.
    /// </summary>
    static Task<ICloudFile> Upload(ICloudFolder folder, string name, byte[] bytes, Action<long> progress = null)
    {
        return ((ICloudFolderCreateFileUpload)folder).CreateFileUpload(name, new MemoryStream(bytes), CancellationToken.None, progress).Within();
    }

    static Task<ICloudFile> Overwrite(ICloudFile file, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        // WriteStream gets the length up front, then a callback that writes the bytes into the
        // stream it is handed. The callback's first argument is unused here.
        return ((ICloudFileReadWrite)file).WriteStream(bytes.Length, (n, s) => s.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None).Within();
    }

    [Fact]
    public async Task SignInThroughTheBrowserAndSignOutRevokesTheRefreshToken()
    {
        // A fresh handler holds no refresh token, so Login has to go through the browser exactly
        // once.
        var handler = new TestAuthHandler();
        var service = BoxFactory.Create(handler);
        await service.Login().Within();
        Assert.Equal(1, handler.WebAuthenticateCount);
        string refreshToken = handler.RefreshToken;
        Assert.NotNull(refreshToken);

        await service.Logout().Within();
        Assert.Null(handler.RefreshToken);
        // After Logout clears the token, a new handler given the old token still needs the
        // browser. This shows the server no longer accepts the revoked token.
        var again = new TestAuthHandler { RefreshToken = refreshToken };
        await BoxFactory.Create(again).Login().Within();
        Assert.Equal(1, again.WebAuthenticateCount);
    }

    [Fact]
    public async Task SilentSignInFromTheStoredRefreshTokenRotatesIt()
    {
        var first = new TestAuthHandler();
        await BoxFactory.Create(first).Login().Within();
        // Seeded with the first sign-in's refresh token, this login needs no browser step. The
        // server hands back a new refresh token in its place.
        var again = new TestAuthHandler { RefreshToken = first.RefreshToken };
        var service = BoxFactory.Create(again);
        await service.Login().Within();
        Assert.Equal(0, again.WebAuthenticateCount);
        Assert.NotEqual(first.RefreshToken, again.RefreshToken);
        // Box's root folder has id "0", so reading it proves the silent session works.
        Assert.Equal("0", (await service.GetKnownFolder(KnownFolderKey.Root).Within()).Id);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedBeforeTheCallOrOnceForCallsRefusedWith401()
    {
        var handler = new TestAuthHandler();
        var service = BoxFactory.Create(handler);
        // With a 30-second lifetime, the test expects the client to refresh before GetQuota.
        // Refreshing rotates the refresh token, which the assertion detects.
        _box.OAuth.AccessTokenLifetime = TimeSpan.FromSeconds(30);
        try
        {
            await service.Login().Within();
            string signedIn = handler.RefreshToken;
            await service.GetQuota().Within();
            Assert.NotEqual(signedIn, handler.RefreshToken);
        }
        finally
        {
            // Restored in finally because the server is shared with the other tests in the class.
            _box.OAuth.AccessTokenLifetime = TimeSpan.FromHours(1);
        }

        await service.GetQuota().Within();
        string beforeExpiry = handler.RefreshToken;
        // Expiring the tokens on the server, without the client knowing, makes the next calls come
        // back with 401. Four loads then run at once and all must succeed through a refresh, which
        // rotates the refresh token.
        _box.OAuth.ExpireAccessTokens();
        await Task.WhenAll(Enumerable.Range(0, 4).Select(i => service.GetFolderById("0").Load())).Within();
        Assert.NotEqual(beforeExpiry, handler.RefreshToken);
    }

    [Fact]
    public async Task AccountInfoQuotaAndMaxUploadSize()
    {
        var service = BoxFactory.Create(new TestAuthHandler());
        await service.Login().Within();
        var info = await service.GetAccountInfo().Within();
        Assert.Equal("tester@box.example", info.email);
        Assert.Equal("America/Los_Angeles", info.countryId);
        var quota = await service.GetQuota().Within();
        Assert.Equal(_box.SpaceAmount, quota.total);
        // Available space is derived as total minus used. For example, total 100 and used 30 give
        // 70.
        Assert.Equal(quota.total - quota.used, quota.available);
        Assert.Equal(_box.MaxUploadSize, await service.GetMaxUploadSize().Within());
    }

    [Fact]
    public async Task RootGetByIdAndAListOfMoreThanOnePage()
    {
        var root = await _service.GetKnownFolder(KnownFolderKey.Root).Within();
        Assert.True(root.Loaded);
        // Root is a known folder here, but Recycle is not, and asking for it throws
        // ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _service.GetKnownFolder(KnownFolderKey.Recycle));
        var folder = await NewFolder();
        var node = _box.Tree.Get(folder.Id);
        // Seeds 1001 entries straight into the server tree, with item i holding i bytes. List must
        // then go past a single page, and item7.txt must load with size 7.
        for (int i = 0; i < 1001; i++)
            _box.Tree.Add(node, "item" + i + ".txt", false, new byte[i]);

        var entries = await _service.GetFolderById(folder.Id).List().Within();
        Assert.Equal(1001, entries.Select(e => e.Name).Distinct().Count());
        var file = _service.GetFileById(entries.First(e => e.Name == "item7.txt").Id);
        await file.Load().Within();
        Assert.Equal(7, file.FileSize);
        Assert.Equal(folder.Id, file.Parent.Id);
    }

    [Fact]
    public async Task CreatesAFolderAndRefusesATakenName()
    {
        var folder = await NewFolder();
        var child = await folder.CreateFolder("child", CancellationToken.None).Within();
        Assert.Equal("child", (await folder.Child("child")).Name);
        Assert.Equal(folder.Id, child.Parent.Id);
        // CHILD differs from child only in case, and the test expects it to count as a taken name.
        await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => folder.CreateFolder("CHILD", CancellationToken.None).Within());
    }

    [Fact]
    public async Task CreatesEmptyWrittenAndUploadedFiles()
    {
        var folder = await NewFolder();
        Assert.Equal(0, (await folder.CreateFile("empty.txt", CancellationToken.None).Within()).FileSize);
        Assert.Equal("written", await (await folder.Write("written.txt", "written")).Read());
        long sent = 0;
        var uploaded = await Upload(folder, "uploaded.txt", Encoding.UTF8.GetBytes("uploaded"), n => sent = n);
        Assert.Equal(8, sent);
        Assert.Equal("uploaded", await uploaded.Read());
    }

    [Fact]
    public async Task UploadsOf50MBGoInPartsThroughTokenRefreshesAndResumeAfterAFailure()
    {
        var handler = new TestAuthHandler();
        var service = BoxFactory.Create(handler);
        await service.Login().Within();
        var root = await service.GetKnownFolder(KnownFolderKey.Root).Within();
        var folder = (ICloudFolderCreateFileUpload)await root.CreateFolder(TestUtil.Unique("box"), CancellationToken.None).Within();
        // 50 MB and a byte, in a pattern whose period (251) no part size divides; the server checks the file's digest.
        var big = new byte[50 * 1024 * 1024 + 1];
        // Writes the pattern 0 to 250 once. The loop below then doubles the filled prefix by
        // copying it onto itself: 251 bytes become 502, then 1004, and so on, with the last copy
        // cut to the bytes left.
        for (int i = 0; i < 251; i++)
            big[i] = (byte)i;
        for (int done = 251; done < big.Length; done *= 2)
            Buffer.BlockCopy(big, 0, big, done, Math.Min(done, big.Length - done));
        // Progress thresholds step by 8 MiB (8 << 20 = 8,388,608 bytes), so the first check fires
        // once more than 8,388,608 bytes have been reported.
        const long part = 8 << 20;
        string refreshToken = null;
        bool expired = false;
        Action<long> interrupt = n =>
        {
            // The flag makes the expiry happen only once. Without it, every later progress report
            // would expire the tokens again.
            if (n > part && !expired)
            {
                expired = true;         // the second part is refused and sent again after a refresh
                _box.OAuth.ExpireAccessTokens();
            }
            // Past 3 × 8 MiB = 25,165,824 bytes, the real refresh token is saved and replaced
            // before expiring. The refresh then fails, and the upload throws with resume data.
            if (n > 3 * part && refreshToken == null)
            {
                refreshToken = handler.RefreshToken;    // the fourth part is refused, and so is the refresh
                handler.RefreshToken = "revoked";
                _box.OAuth.ExpireAccessTokens();
            }
        };
        var failed = await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => folder.CreateFileUpload("big \"quoted\".bin", new MemoryStream(big), CancellationToken.None, interrupt).Within(120));

        // Putting the saved token back lets the resumed upload refresh. Passing ResumableData
        // makes it continue, so its first progress report falls between 25,165,825 and 33,554,432
        // bytes.
        handler.RefreshToken = refreshToken;
        long first = -1, sent = 0;
        var file = await folder.CreateFileUpload("big \"quoted\".bin", new MemoryStream(big), CancellationToken.None, n => { if (first < 0) first = n; sent = n; }, failed.ResumableData).Within(120);
        Assert.InRange(first, 3 * part + 1, 4 * part);
        Assert.Equal(big.Length, sent);
        Assert.Equal(big.Length, file.FileSize);
        // A name holding double quotes must come back unchanged after the upload.
        Assert.Equal("big \"quoted\".bin", file.Name);
    }

    [Fact]
    public async Task OverwritesWithANewVersionAfterReloadingAStaleOne()
    {
        var folder = await NewFolder();
        var file = await folder.Write("v.txt", "one");
        // Writes through a second handle, which leaves file holding a stale version. The next
        // overwrite goes through that stale object and must still land as the newest content.
        await Overwrite(_service.GetFileById(file.Id), "two");
        await Overwrite(file, "three");
        Assert.Equal("three", await _service.GetFileById(file.Id).Read());
    }

    [Fact]
    public async Task DownloadsWholeAndRanged()
    {
        var folder = await NewFolder();
        var file = await folder.Write("range.txt", "0123456789");
        Assert.Equal("0123456789", await file.Read());
        // Read(3, 3) on 0123456789 gives the three characters from offset 3, "345". Read(7) reads
        // from offset 7 to the end, "789".
        Assert.Equal("345", await file.Read(3, 3));
        Assert.Equal("789", await file.Read(7));
    }

    [Fact]
    public async Task UploadsAndDownloadsThroughTheExternalTransfers()
    {
        var folder = await NewFolder();
        var file = await ((ICloudFolderCreateFileUploadExternal)folder).CreateFileUploadExternal("ext.txt", new MemoryStream(Encoding.UTF8.GetBytes("external")), CancellationToken.None, null).Within();
        // The overwrite through another handle makes file stale before UploadExternal, which must
        // still store "newest".
        await Overwrite(_service.GetFileById(file.Id), "newer");
        await ((ICloudFileDownloadUploadExternal)file).UploadExternal(new MemoryStream(Encoding.UTF8.GetBytes("newest")), CancellationToken.None, null).Within();
        var target = new MemoryStream();
        await ((ICloudFileDownloadUploadExternal)file).DownloadExternal(target, CancellationToken.None, null).Within();
        Assert.Equal("newest", Encoding.UTF8.GetString(target.ToArray()));
    }

    [Fact]
    public async Task RenamesMovesAndCopiesFilesAndFolders()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();
        var file = await sub.Write("a.txt", "a");

        Assert.Equal("b.txt", (await file.Rename("b.txt").Within()).Name);
        Assert.Equal("sub2", (await sub.Rename("sub2").Within()).Name);
        var moved = await file.Move(target).Within();
        Assert.Equal(target.Id, moved.Parent.Id);
        var copied = (ICloudFile)await moved.Copy(sub).Within();
        Assert.NotEqual(moved.Id, copied.Id);
        Assert.Equal("a", await copied.Read());
        Assert.Equal(target.Id, (await sub.Move(target).Within()).Parent.Id);
        var copiedFolder = (ICloudFolder)await sub.Copy(folder).Within();
        Assert.Equal("b.txt", (await copiedFolder.List().Within()).Single().Name);
        // Copying into target, where moved already sits as b.txt, is refused as a duplicate name.
        await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => moved.Copy(target).Within());
    }

    [Fact]
    public async Task DeletesToTheTrashAndRestores()
    {
        var folder = await NewFolder();
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();
        var file = await folder.Write("f.txt", "f");
        var inSub = await sub.Write("g.txt", "g");

        await file.Delete().Within();
        // After deleting the file and moving the folder to the trash, the folder lists empty. The
        // trashed folder's child also fails to load by id.
        await sub.MoveToRecycleBin(IntPtr.Zero).Within();
        Assert.Empty(await folder.List().Within());
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => _service.GetFileById(inSub.Id).Load().Within());

        await file.Restore().Within();
        await sub.Restore().Within();
        // After both restores, the list gives the folder before the file. Loading by id finds
        // g.txt again with its content.
        Assert.Equal(new[] { "sub", "f.txt" }, (await folder.List().Within()).Select(e => e.Name));
        Assert.Equal("g", await _service.GetFileById(inSub.Id).Read());
    }

    [Fact]
    public async Task SearchesPageByPageWithAndWithoutTheCallback()
    {
        var folder = (ICloudFolderSearchFiles)await NewFolder();
        var node = _box.Tree.Get(((ICloudFolder)folder).Id);
        // Seeds 201 names that match "needle", then one file that matches only by content.
        for (int i = 0; i < 201; i++)
            _box.Tree.Add(node, "needle" + i + ".txt", false);
        _box.Tree.Add(node, "hay.txt", false, Encoding.UTF8.GetBytes("a needle inside"));

        // A name search ignores case. Without a callback, it returns all 201 matches in one array.
        Assert.Equal(201, (await folder.SearchFiles("NEEDLE", new SearchOptions(), null).Within()).Length);
        var pages = new List<ICloudEntry[]>();
        // With a callback, results go to pages.Add and the returned array is empty. Content search
        // adds hay.txt, so the 202 results arrive as pages of 200 and 2.
        Assert.Empty(await folder.SearchFiles("needle", new SearchOptions { IsSearchContent = true }, pages.Add).Within());
        Assert.Equal(new[] { 200, 2 }, pages.Select(p => p.Length));
        Assert.Contains(pages[1].Concat(pages[0]), e => e.Name == "hay.txt");
    }

    [Fact]
    public async Task SharesAFileAndAFolderByAnOpenLink()
    {
        var folder = await NewFolder();
        var file = await folder.Write("shared.txt", "s");
        var link = await file.GetSharedLink().Within();
        Assert.Equal("app.box.com", link.Host);
        // Asking again through a new handle gives the same link for the file, while the folder
        // gets a link of its own.
        Assert.Equal(link, await _service.GetFileById(file.Id).GetSharedLink().Within());
        Assert.NotEqual(link, await folder.GetSharedLink().Within());
    }

    [Fact]
    public async Task ThumbnailsAnImageOnceItIsMadeAndNothingElse()
    {
        var folder = await NewFolder();
        var png = new MemoryStream();
        using (var image = new Bitmap(200, 100))
            image.Save(png, ImageFormat.Png);
        var picture = await Upload(folder, "pic.png", png.ToArray());
        using (var thumbnail = await ((ICloudFileThumbnail)picture).GetThumbnail().Within())
            Assert.Equal(new Size(64, 32), thumbnail.Size);
        var text = await folder.Write("text.txt", "no picture");
        // A file that is not an image gives null rather than throwing.
        Assert.Null(await ((ICloudFileThumbnail)text).GetThumbnail().Within());
    }

    [Fact]
    public async Task TheLocalCachePathIsTheDesktopClientsCopyWhileItIsTheSame()
    {
        var folder = await NewFolder();
        var file = await folder.Write("cached.txt", "cached");
        // The desktop client's folder is Box under the user profile. made records whether the test
        // created it, so the finally block deletes only what the test added.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Box");
        bool made = !Directory.Exists(root);
        string localFolder = Path.Combine(root, folder.Name), localFile = Path.Combine(localFolder, "cached.txt");
        try
        {
            Directory.CreateDirectory(localFolder);
            System.IO.File.WriteAllText(localFile, "cached");
            // The content and write time are set to match the cloud file, so the local copy counts
            // as current.
            System.IO.File.SetLastWriteTime(localFile, file.ModifiedDate);
            Assert.True(BoxLocalCache.DetectLocalCacheEnable());

            Assert.Equal(localFile, await ((ICloudFileLocalCache)_service.GetFileById(file.Id)).GetLocalCachePath(CancellationToken.None).Within());
            Assert.Equal(localFolder, await ((ICloudFileLocalCache)_service.GetFolderById(folder.Id)).GetLocalCachePath(CancellationToken.None).Within());
            await Overwrite(file, "changed since");
            // Once the cloud file changes, the local copy no longer matches, and no path is
            // returned.
            Assert.Null(await ((ICloudFileLocalCache)_service.GetFileById(file.Id)).GetLocalCachePath(CancellationToken.None).Within());
        }
        finally
        {
            Directory.Delete(made ? root : localFolder, true);
        }
    }

    [Fact]
    public async Task AMissingFileFailsWithFileNotFound()
    {
        // An id the server does not know makes Load fail with CloudFileNotFoundException.
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => _service.GetFileById("404404", "gone.txt").Load().Within());
    }
}

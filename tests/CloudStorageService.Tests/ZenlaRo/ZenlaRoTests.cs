/*
 * Tests the ZenlaRo cloud client against an in-process server that holds one fresh account per
 * test, created in the constructor with a unique email. Each test signs in through a
 * TestAuthHandler, which answers sign-in dialogs from queued email/password pairs and keeps the
 * refresh token. The test then works through the root folder, the "SharedFiles" folder or ids,
 * casting entries to optional interfaces such as read-write, reshare and search. Results are
 * checked both through the client and directly against the account's server-side tree, and share
 * links are fetched over plain HTTP.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using Xunit;
using ZenlaRoFactory = CloudStorageService.ZenlaRo.ServiceFactory;

public class ZenlaRoTests
{
    /// <summary>
    /// Default password for both the account and Login(); a successful sign-in stores it in the
    /// refresh token as "email|password".
    /// </summary>
    const string Password = "zr-secret";
    readonly ZenlaRoServer _server = CloudServerHost.Provider<ZenlaRoServer>();
    readonly ZenlaRoServer.Account _account;

    public ZenlaRoTests()
    {
        // xUnit builds a new instance for every test, so each test gets its own account and tree
        // on the shared server.
        _account = _server.AddAccount(TestUtil.Unique("user") + "@example.com", Password);
    }

    /// <summary>
    /// The pair a handler hands to one sign-in dialog, email first. Passing several pairs queues
    /// retries, as in the wrong-then-right sign-in test.
    /// </summary>
    string[] Login(string password = Password) => new[] { _account.Email, password };

    async Task<ICloudService> SignedIn(TestAuthHandler handler = null)
    {
        // Without a handler, one correct login is queued.
        var service = ZenlaRoFactory.Create(handler ?? new TestAuthHandler(Login()));
        await service.Login().Within();
        return service;
    }

    async Task<ICloudFolder> Root(ICloudService service = null) =>
        await (service ?? await SignedIn()).GetKnownFolder(KnownFolderKey.Root).Within();

    /// <summary>
    /// Only the part of the client's entry id before the first ';' is looked up in the account
    /// tree, so "abc;xyz" finds node "abc". The result is null once the file is deleted.
    /// </summary>
    Node Stored(ICloudEntry file) => _account.Tree.Get(file.Id.Split(';')[0]);

    static Task<ICloudFile> Overwrite(ICloudFile file, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        // The total length is given up front and the callback writes the whole buffer in one call.
        // The task yields the file entry returned by the write.
        return ((ICloudFileReadWrite)file).WriteStream(bytes.Length, (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None).Within();
    }

    /// <summary>
    /// Turns an existing share link (plain or tracked) into a new tracked link for the file.
    /// </summary>
    static Task<Uri> Reshare(ICloudFile file, Uri uri) => ((ICloudFileReShare)file).GetReShareUri(uri).Within();

    // what a browser gets from a share link
    static async Task<string> Fetch(Uri uri)
    {
        // An unauthenticated GET that returns the body as text. A non-success status surfaces as a
        // WebException, which the stop-share test relies on.
        using (var response = await uri.CreateHttpWebRequestWithTimeout().GetResponseAsync(CancellationToken.None).Within())
        using (var reader = new StreamReader(response.GetResponseStream()))
            return reader.ReadToEnd();
    }

    /// <summary>
    /// Sorted, so comparisons do not depend on listing order.
    /// </summary>
    static string[] Names(ICloudEntry[] entries) => entries.Select(e => e.Name).OrderBy(n => n).ToArray();

    [Fact]
    public async Task SignsInWithEmailAndPasswordAfterAWrongPasswordIsRefused()
    {
        // The first dialog answer is refused and recorded once, then the second succeeds and its
        // credentials become the refresh token.
        var handler = new TestAuthHandler(Login("wrong"), Login());
        await SignedIn(handler);
        Assert.IsType<CloudUnauthorizedAccessException>(handler.Refusals.Single());
        Assert.Equal(_account.Email + "|" + Password, handler.RefreshToken);

        // A handler holding only that token signs in with no dialog at all.
        var again = new TestAuthHandler { RefreshToken = handler.RefreshToken };
        await SignedIn(again);
        Assert.Equal(0, again.DialogCount);

        // A token with an outdated password is refused. One dialog follows and replaces it with
        // the current credentials.
        var stale = new TestAuthHandler(Login()) { RefreshToken = _account.Email + "|old-password" };
        await SignedIn(stale);
        Assert.Equal(1, stale.DialogCount);
        Assert.Equal(handler.RefreshToken, stale.RefreshToken);
    }

    [Fact]
    public async Task RenewsTheTokenFromTheStoredCredentialsWhenItExpires()
    {
        _account.TokenLifetime = TimeSpan.FromSeconds(30);   // less than the minute the client keeps in hand
        var handler = new TestAuthHandler(Login());
        var service = await SignedIn(handler);
        // The next call must sign in again from the stored credentials: SignIns reaches 2 while
        // the user saw only the first dialog.
        _server.ExpireTokens(_account);
        Assert.Equal(_account.Email, (await service.GetAccountInfo().Within()).email);
        Assert.Equal(2, _account.SignIns);
        Assert.Equal(1, handler.DialogCount);
    }

    [Fact]
    public async Task SignOutForgetsTheCredentials()
    {
        var handler = new TestAuthHandler(Login());
        var service = await SignedIn(handler);
        await service.Logout().Within();
        // Logout clears the handler's token, and later calls fail as unauthorized instead of
        // prompting.
        Assert.Null(handler.RefreshToken);
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetQuota().Within());
    }

    [Fact]
    public async Task AccountInfoQuotaAndMaxUploadSizeComeFromTheUser()
    {
        _account.SubscriptionType = "Premium";
        _account.TotalSpace = 5000;
        _account.MaxUpload = 1000;
        var service = await SignedIn();
        var root = await Root(service);
        await root.Write(TestUtil.Unique("a.txt"), "12345").Within();

        var info = await service.GetAccountInfo().Within();
        Assert.Equal(_account.Email, info.email);
        Assert.Equal("Premium", info.accountType);
        var quota = await service.GetQuota().Within();
        // Used is the 5 bytes of "12345", so available is 5000 - 5 = 4995.
        Assert.Equal((5000L, 5L, 4995L), (quota.total.Value, quota.used, quota.available));
        Assert.Equal(1000, await service.GetMaxUploadSize().Within());
        Assert.Equal("api.zenlaro.com", ((IEDPService)service).GetDomain(root));
    }

    [Fact]
    public async Task UploadsPastTheMaxUploadSizeOrTheQuotaAreRefused()
    {
        _account.MaxUpload = 10;
        _account.TotalSpace = 15;
        var root = await Root();
        // 11 bytes exceed MaxUpload 10. The 10-byte file then fits, but 6 more would make 16 >
        // TotalSpace 15. The listing shows that neither refused upload left a file.
        await Assert.ThrowsAsync<CloudRequestEntityTooLargeException>(() => root.Write("big.txt", new string('x', 11)).Within());
        await root.Write("ten.txt", new string('x', 10)).Within();
        await Assert.ThrowsAsync<CloudNoEnoughSpaceException>(() => root.Write("six.txt", new string('x', 6)).Within());
        Assert.Equal(new[] { "ten.txt" }, Names(await root.List().Within()));
    }

    [Fact]
    public async Task ListsTheSharedFilesInTheRoot()
    {
        var root = await Root();
        await root.Write("alpha.txt", "alpha").Within();
        await root.Write("beta.txt", "be").Within();

        var entries = await root.List().Within();
        Assert.Equal(new[] { "alpha.txt", "beta.txt" }, Names(entries));
        var alpha = (ICloudFile)entries.Single(e => e.Name == "alpha.txt");
        Assert.Equal(5, alpha.FileSize);
        // File entries in the root report "ZenlaRo" as their parent id, while the root itself has
        // no parent.
        Assert.Equal("ZenlaRo", alpha.Parent.Id);
        Assert.Null(root.Parent);
        // Move and Copy are not supported, and the folders take no action
        Assert.Equal(EntryCapability.Delete | EntryCapability.Rename | EntryCapability.ReadStream | EntryCapability.WriteStream, alpha.Capability);
        Assert.Equal(EntryCapability.None, root.Capability);
    }

    [Fact]
    public async Task ListsTrackedShareLinksUnderSharedFilesAndWorksOnTheirFiles()
    {
        var service = await SignedIn();
        var file = await (await Root(service)).Write("tracked.txt", "tracked content").Within();
        var tracked = await Reshare(file, await file.GetSharedLink().Within());

        // This folder lists one entry per tracked link rather than per file.
        var sharedFiles = service.GetFolderById("SharedFiles");
        var entry = (ICloudFile)(await sharedFiles.List().Within()).Single();
        Assert.Equal("tracked.txt", entry.Name);
        // Size is the file's 15 bytes of "tracked content".
        Assert.Equal(15, entry.FileSize);
        Assert.True(((ICloudFileTrackedFile)entry).IsTrackedFile);
        Assert.Equal(tracked, await entry.GetSharedLink().Within());
        Assert.Equal("SharedFiles", entry.Parent.Id);

        // file operations take the file's id, not the link's
        Assert.Equal("tracked content", await entry.Read());
        var renamed = await entry.Rename("renamed.txt").Within();
        // Renaming the link entry renames the stored file node itself.
        Assert.Equal("renamed.txt", Stored(file).Name);
        await renamed.Delete().Within();
        Assert.Null(Stored(file));
        Assert.Empty(await sharedFiles.List().Within());
    }

    [Fact]
    public async Task SearchFilesMatchesStarAndQuestionMark()
    {
        var root = await Root();
        foreach (var name in new[] { "report-1.txt", "report-22.txt", "notes.doc" })
            await root.Write(name, name).Within();
        var search = (ICloudFolderSearchFiles)root;

        // "*.TXT" matches the lower-case names, so the match ignores case. "?" stands for exactly
        // one character, which excludes "report-22.txt".
        Assert.Equal(new[] { "report-1.txt", "report-22.txt" }, Names(await search.SearchFiles("*.TXT", new SearchOptions(), null).Within()));
        Assert.Equal(new[] { "report-1.txt" }, Names(await search.SearchFiles("report-?.txt", new SearchOptions(), null).Within()));

        ICloudEntry[] pushed = null;
        // With a callback, matches arrive through it and the returned array is empty.
        Assert.Empty(await search.SearchFiles("notes.*", new SearchOptions(), page => pushed = page).Within());
        Assert.Equal(new[] { "notes.doc" }, Names(pushed));
    }

    [Fact]
    public async Task SearchFileFindsAFileOfZenlaRosOwnCloudByName()
    {
        var root = await Root();
        var roaming = await root.Write("settings.roaming", "r").Within();
        await root.Write("plain.txt", "p").Within();
        var search = (ICloudFolderSearch)root;

        // SearchFile only finds ".roaming" files; an existing plain file still counts as not
        // found.
        Assert.Equal(roaming.Id, (await search.SearchFile("settings.roaming").Within()).Id);
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => search.SearchFile("plain.txt").Within());
    }

    [Fact]
    public async Task UploadsANewFileAndOverwritesItRoamingFilesStraightIntoZenlaRosCloud()
    {
        var root = await Root();
        var file = await root.Write("doc.txt", "first").Within();
        var node = Stored(file);
        // An ordinary file is stored with these flags, and overwriting reuses the same node
        // instead of adding one.
        Assert.Equal(("dropbox", "false", "true"), (node.Extra["cloud"], node.Extra["direct"], node.Extra["metadata"]));
        var again = await Overwrite(file, "second version");
        Assert.Same(node, Stored(again));
        Assert.Equal("second version", await again.Read());

        // The upper-case extension still takes the roaming path: content lands in the node
        // directly with the other flags.
        var roaming = await root.Write("app.ROAMING", "r1").Within();
        await Overwrite(roaming, "r2");
        var stored = Stored(roaming);
        Assert.Equal("r2", Encoding.UTF8.GetString(stored.Content));
        Assert.Equal(("zenlaro", "true", "false"), (stored.Extra["cloud"], stored.Extra["direct"], stored.Extra["metadata"]));
        // Overwrites added no entries, so two files remain.
        Assert.Equal(2, (await root.List().Within()).Length);
    }

    [Fact]
    public async Task DownloadsWholeAndRanged()
    {
        var file = await (await Root()).Write("digits.txt", "0123456789").Within();
        Assert.Equal("0123456789", await file.Read());
        // Read(3, 3) takes 3 characters from offset 3, giving "345". Read(7) runs from offset 7 to
        // the end, giving "789".
        Assert.Equal("345", await file.Read(3, 3));
        Assert.Equal("789", await file.Read(7));
    }

    [Fact]
    public async Task RenamesAFileUnlessTheNameIsInvalidOrTooLong()
    {
        var file = await (await Root()).Write("old.txt", "x").Within();
        var renamed = await file.Rename("new.txt").Within();
        Assert.Equal("new.txt", renamed.Name);
        Assert.Equal("new.txt", Stored(file).Name);
        // A name containing '/' is invalid, and a 124-character name is too long.
        await Assert.ThrowsAsync<CloudInvaildFileNameException>(() => renamed.Rename("a/b.txt").Within());
        await Assert.ThrowsAsync<CloudNameTooLongException>(() => renamed.Rename(new string('n', 124)).Within());
    }

    [Fact]
    public async Task DeletesAFile()
    {
        var file = await (await Root()).Write("gone.txt", "x").Within();
        await file.Delete().Within();
        Assert.Null(Stored(file));
        // Reading a deleted entry fails as not found rather than returning stale content.
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => file.Read());
    }

    [Fact]
    public async Task GivesTheSharedLinkOfAFileAlsoByItsId()
    {
        var service = await SignedIn();
        var file = await (await Root(service)).Write("shared.txt", "shared content").Within();
        var link = await file.GetSharedLink().Within();
        Assert.Equal("shared content", await Fetch(link));

        // An entry built only from the stored id and a name yields the same link as the written
        // entry.
        var byId = service.GetFileById(Stored(file).Id, "shared.txt");
        Assert.Equal(link, await byId.GetSharedLink().Within());
    }

    [Fact]
    public async Task StopsSharingATrackedFile()
    {
        var service = await SignedIn();
        var file = await (await Root(service)).Write("stop.txt", "content").Within();
        var tracked = await Reshare(file, await file.GetSharedLink().Within());
        var sharedFiles = service.GetFolderById("SharedFiles");

        // Stopping the share removes the tracked link from SharedFiles and makes it answer 404,
        // but the file and its content stay.
        await ((ICloudFileStopShare)(await sharedFiles.List().Within()).Single()).StopShare().Within();
        Assert.Empty(await sharedFiles.List().Within());
        var refused = await Assert.ThrowsAsync<WebException>(() => Fetch(tracked));
        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)refused.Response).StatusCode);
        Assert.Equal("content", await file.Read());
    }

    [Fact]
    public async Task ResharesAShareLinkOrATrackedLinkAsANewTrackedLink()
    {
        var service = await SignedIn();
        var file = await (await Root(service)).Write("reshare.txt", "reshared content").Within();
        var link = await file.GetSharedLink().Within();

        var tracked = await Reshare(file, link);
        // Resharing always mints a distinct tracked link. Resharing a tracked link mints another,
        // and both are listed. An unknown link fails as not found.
        Assert.NotEqual(link, tracked);
        Assert.Equal("reshared content", await Fetch(tracked));
        var again = await Reshare(file, tracked);
        var listed = await Task.WhenAll((await service.GetFolderById("SharedFiles").List().Within()).Select(e => e.GetSharedLink()));
        Assert.Equal(new[] { tracked, again }.OrderBy(u => u.AbsoluteUri), listed.OrderBy(u => u.AbsoluteUri));
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => Reshare(file, new Uri("https://api.zenlaro.com/s/unknown")));
    }

    [Fact]
    public async Task CreateFolderIsRefused()
    {
        var root = await Root();
        // Creating a folder in the root is refused with its own exception type.
        await Assert.ThrowsAsync<CloudCreateFolderNotSupportException>(() => root.CreateFolder("folder", CancellationToken.None));
    }
}

/*
 * Runs the FTP cloud service against the live server of FtpServerFixture and checks sign-in,
 * account info, listing and file and folder operations, often by looking at the server's folder on
 * disk. Each test signs in through a TestAuthHandler, which is given one string array of answers
 * per login form, counts dialogs, records refusals and keeps the refresh token. Most tests work in
 * a fresh uniquely named folder under the root, so they don't see each other's entries. Entry ids
 * are paths below the server root joined with '/', and the root's id is empty, so
 * Path.Combine(_ftp.Root, id) finds an entry on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Xunit;
using FTPFactory = CloudStorageService.FTP.ServiceFactory;

public class FtpTests : IClassFixture<FtpServerFixture>
{
    readonly FtpServerFixture _ftp;

    public FtpTests(FtpServerFixture ftp) { _ftp = ftp; }

    /// <summary>
    /// The answers are site, user, password and the folder to start in, then a trailing "1". Pass
    /// subDir to start below the root.
    /// </summary>
    string[] Login(string subDir = "") => new[] { _ftp.Site, FtpServerFixture.User, FtpServerFixture.Password, subDir, "1" };

    /// <summary>
    /// Uses a fresh handler with the default answers unless one is given, so tests that inspect
    /// dialogs or tokens pass their own.
    /// </summary>
    async Task<ICloudService> SignedIn(TestAuthHandler handler = null)
    {
        var service = FTPFactory.Create(handler ?? new TestAuthHandler(Login()));
        await service.Login().Within();
        return service;
    }

    /// <summary>
    /// Runs a program as the test process and waits for it, to change the server's folder behind
    /// the service's back.
    /// </summary>
    static void Shell(string file, params string[] args)
    {
        using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, string.Join(" ", args)) { UseShellExecute = false }))
            p.WaitForExit();
    }

    // the connections open to the server (Linux's table of IPv4 sockets)
    int OpenConnections() => File.ReadLines("/proc/net/tcp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        .Count(f => f[3] == "01" && f[2].EndsWith(":" + new Uri(_ftp.Site).Port.ToString("X4")));

    /// <summary>
    /// Signs in anew and makes a uniquely named folder in the root, so each test keeps to its own
    /// entries on the shared server.
    /// </summary>
    async Task<ICloudFolder> NewFolder()
    {
        var service = await SignedIn();
        return await service.GetFolderById("").CreateFolder(TestUtil.Unique("dir"), CancellationToken.None).Within();
    }

    [Fact]
    public async Task SignInWithTheLoginDialogStoresTheSite()
    {
        var handler = new TestAuthHandler(Login());
        await SignedIn(handler);
        // Exactly one dialog was answered, and the stored token starts with the site, a '|', then
        // the user followed by more comma-separated fields.
        Assert.Equal(1, handler.DialogCount);
        Assert.StartsWith(_ftp.Site + "|" + FtpServerFixture.User + ",", handler.RefreshToken);
    }

    [Fact]
    public async Task SignInWithTheProxyFormBypassingTheProxy()
    {
        // Seven answers: after the starting folder come a proxy address on port 9 and the server's
        // host, which the sign-in is expected to bypass. The listing below therefore still reaches
        // the server.
        var handler = new TestAuthHandler(new[] { _ftp.Site, FtpServerFixture.User, FtpServerFixture.Password, "", "http://127.0.0.1:9", "127.0.0.1", "1" });
        var service = await SignedIn(handler);
        // With the proxy fields, the part after the first '|' holds six comma-separated fields.
        Assert.Equal(6, handler.RefreshToken.Split('|')[1].Split(',').Length);
        Assert.NotNull(await service.GetFolderById("").List().Within());
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAndTheUserMayRetry()
    {
        var wrong = Login();
        wrong[2] = "wrong";
        // The first answer set has a bad password and the second is correct, so sign-in succeeds
        // after exactly one refusal, an unauthorized error.
        var handler = new TestAuthHandler(wrong, Login());
        await SignedIn(handler);
        Assert.IsType<CloudUnauthorizedAccessException>(handler.Refusals.Single());
    }

    [Fact]
    public async Task AnUnreachableSiteFailsWithTheProvidersException()
    {
        var login = Login();
        // Port 9 on the loopback address is not expected to accept FTP. The login itself ends in a
        // cancellation through Within, while the handler records a connect failure.
        login[0] = "ftp://127.0.0.1:9";
        var handler = new TestAuthHandler(login);
        await Assert.ThrowsAsync<TaskCanceledException>(() => FTPFactory.Create(handler).Login().Within());
        Assert.IsType<CloudConnectFailureException>(handler.Refusals.Single());
    }

    [Fact]
    public async Task SilentSignInFromTheStoredTokenKeepsTheSubdirectory()
    {
        Directory.CreateDirectory(Path.Combine(_ftp.Root, "work"));
        var first = new TestAuthHandler(Login("work"));
        await SignedIn(first);
        // Only the stored token is given, with no answers, so the sign-in must succeed without a
        // dialog and restore the starting folder as Documents.
        var again = new TestAuthHandler { RefreshToken = first.RefreshToken };
        var service = await SignedIn(again);
        Assert.Equal(0, again.DialogCount);
        Assert.Equal("work", (await service.GetKnownFolder(KnownFolderKey.Documents).Within()).Id);
        // a '|' in a later field stays in the stored sign-in
        Directory.CreateDirectory(Path.Combine(_ftp.Root, "a|b"));
        first = new TestAuthHandler(Login("a|b"));
        await SignedIn(first);
        service = await SignedIn(new TestAuthHandler { RefreshToken = first.RefreshToken });
        Assert.Equal("a|b", (await service.GetKnownFolder(KnownFolderKey.Documents).Within()).Id);
    }

    [Fact]
    public async Task SignOutForgetsTheToken()
    {
        var handler = new TestAuthHandler(Login());
        var service = await SignedIn(handler);
        await service.Logout().Within();
        Assert.Null(handler.RefreshToken);
        // After sign-out the same service object refuses further calls as unauthorized.
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetAccountInfo().Within());
    }

    [Fact]
    public async Task AccountInfoNamesTheUserAtTheHost()
    {
        var info = await (await SignedIn()).GetAccountInfo().Within();
        Assert.Equal(FtpServerFixture.User, info.userName);
        Assert.Equal(FtpServerFixture.User + "@" + _ftp.Site.Substring(6), info.userId);
    }

    [Fact]
    public async Task ListsTheRootAndASubFolder()
    {
        var folder = await NewFolder();
        await folder.Write("a.txt", "alpha").Within();
        // a symbolic link, which the listing leaves out
        Shell("ln", "-s", "a.txt", Path.Combine(_ftp.Root, folder.Id, "link"));
        var root = (await SignedIn()).GetFolderById("");
        // The folder is found again by name through a new sign-in, not through the object that
        // created it.
        var listed = (ICloudFolder)await root.Child(folder.Name);
        var file = (ICloudFile)(await listed.List().Within()).Single();
        Assert.Equal("a.txt", file.Name);
        // 5 is the byte length of "alpha".
        Assert.Equal(5, file.FileSize);
    }

    [Fact]
    public async Task CreatesAFolder()
    {
        var folder = await NewFolder();
        Assert.True(folder.Loaded);
        Assert.True(Directory.Exists(Path.Combine(_ftp.Root, folder.Id)));
    }

    [Fact]
    public async Task UploadsAndOverwritesAFile()
    {
        var folder = await NewFolder();
        var file = await folder.Write("up.txt", "first").Within();
        // The file id is its path below the root, so the upload is checked straight on disk.
        Assert.Equal("first", File.ReadAllText(Path.Combine(_ftp.Root, file.Id)));
        var bytes = System.Text.Encoding.UTF8.GetBytes("second");
        await file.Load().Within();
        // WriteStream gets the exact byte count and a callback that writes the bytes into the
        // upload stream, replacing the first content.
        var again = await ((ICloudFileReadWrite)file).WriteStream(bytes.Length, (n, s) => s.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None).Within();
        Assert.Equal("second", File.ReadAllText(Path.Combine(_ftp.Root, file.Id)));
        // The returned entry may come back unloaded, so it is loaded before its size is checked: 6
        // bytes for "second".
        if (!again.Loaded)
            await again.Load().Within();
        Assert.Equal(6, again.FileSize);
    }

    [Fact]
    public async Task DownloadsAFileWholeAndARange()
    {
        var folder = await NewFolder();
        var file = await folder.Write("down.txt", "0123456789").Within();
        Assert.Equal("0123456789", await file.Read());
        // Read(3, 3) takes offset 3 and length 3 of "0123456789", giving "345".
        Assert.Equal("345", await file.Read(3, 3));
    }

    [Fact]
    public async Task RenamesMovesCopiesAndDeletesAFile()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var file = await folder.Write("f.txt", "data").Within();

        var renamed = await file.Rename("g.txt").Within();
        // Renaming keeps the parent in the id: the folder id, '/', then the new name.
        Assert.Equal(folder.Id + "/g.txt", renamed.Id);
        var moved = await renamed.Move(target).Within();
        Assert.Equal(target.Id + "/g.txt", moved.Id);
        var copy = (ICloudFile)await moved.Copy(folder).Within();
        Assert.Equal("data", await copy.Read());
        await moved.Delete().Within();
        Assert.False(File.Exists(Path.Combine(_ftp.Root, moved.Id)));
        // Deleting the moved file leaves the copy in folder untouched.
        Assert.True(File.Exists(Path.Combine(_ftp.Root, copy.Id)));
        // into the root, whose id is empty
        var root = (await SignedIn()).GetFolderById("");
        var topCopy = await copy.Copy(root).Within();
        // With an empty parent id, the copy's id is the bare name, with no leading '/'.
        Assert.Equal("g.txt", topCopy.Id);
        await topCopy.Delete().Within();
        // The top-level copy is deleted first, so the name g.txt is free again for the move.
        Assert.Equal("g.txt", (await copy.Move(root).Within()).Id);
        Assert.Equal("data", File.ReadAllText(Path.Combine(_ftp.Root, "g.txt")));
    }

    [Fact]
    public async Task RenamesMovesCopiesAndDeletesAFolder()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();
        await sub.Write("inner.txt", "in").Within();

        var renamed = await sub.Rename("sub2").Within();
        var moved = (ICloudFolder)await renamed.Move(target).Within();
        Assert.Equal(target.Id + "/sub2", moved.Id);
        var copy = (ICloudFolder)await moved.Copy(folder).Within();
        // The copied folder holds its one file with content "in", so folders are copied with their
        // contents.
        Assert.Equal("in", await ((ICloudFile)(await copy.List().Within()).Single()).Read());
        // a child the server can't read fails the copy
        string locked = Path.Combine(_ftp.Root, moved.Id, "locked.txt");
        // Written by the test process and then given mode 000, so the server account cannot read
        // it and the copy of moved fails part way.
        File.WriteAllText(locked, "root's");
        Shell("chmod", "000", locked);
        var other = await folder.CreateFolder("other", CancellationToken.None).Within();
        await Assert.ThrowsAnyAsync<CloudException>(() => moved.Copy(other).Within());
        // OpenConnections reads /proc/net/tcp, where field 2 is the remote address as hex IP:port
        // and field 3 the state, "01" meaning established. A server on port 2121 shows up as
        // ":0849". Zero means the failed copy left no connection to the server open.
        Assert.Equal(0, OpenConnections());
        // The delete still succeeds, because removing a file needs write access to its folder, not
        // read access to the file.
        await moved.Delete().Within();
        Assert.False(Directory.Exists(Path.Combine(_ftp.Root, moved.Id)));
        // into the root, whose id is empty
        var root = (await SignedIn()).GetFolderById("");
        var topCopy = await copy.Copy(root).Within();
        Assert.Equal("sub2", topCopy.Id);
        await topCopy.Delete().Within();
        Assert.Equal("sub2", (await copy.Move(root).Within()).Id);
        // The copy moved into the root keeps the file inside it.
        Assert.True(File.Exists(Path.Combine(_ftp.Root, "sub2", "inner.txt")));
    }

    [Fact]
    public async Task FindsAnEntryByNameAndAMissingOneFails()
    {
        var folder = await NewFolder();
        await folder.Write("needle.txt", "x").Within();
        var service = await SignedIn();
        var found = service.GetFileById(folder.Id + "/needle.txt");
        // An entry made from a path id holds no data until Load asks the server. A path that
        // doesn't exist fails at that point.
        await found.Load().Within();
        Assert.Equal(1, found.FileSize);
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById(folder.Id + "/none.txt").Load().Within());
    }
}

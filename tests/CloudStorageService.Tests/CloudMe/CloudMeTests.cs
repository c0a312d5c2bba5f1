/*
 * Checks the CloudMe client service against the in-process server, one fresh account per test
 * instance. Tests arrange state either on the account's server FileTree or through the client,
 * then check the result on the other side. SignedIn creates and logs in a service through a
 * TestAuthHandler that answers the login dialog. Root and NewFolder build on SignedIn, and Stored
 * maps any client entry back to its server node. The last test also builds the sync client's
 * SQLite database under local application data, to check local-cache lookups, including while that
 * database is locked.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using Xunit;
using CloudMeFactory = CloudStorageService.CloudMe.ServiceFactory;

// Each test signs in as its own account of the replacement server.
public class CloudMeTests
{
    /// <summary>
    /// Serves both as the default password in Login and as the second half of the expected refresh
    /// token, which is "name:password".
    /// </summary>
    const string Password = "secret";
    /// <summary>
    /// xUnit builds a new instance for every test, so this initializer registers a new account each
    /// time; Provider starts the shared server lazily on first use through CloudServerHost.
    /// </summary>
    readonly CloudMeServer.Account _account = CloudServerHost.Provider<CloudMeServer>().AddUser(TestUtil.Unique("user"), Password);

    /// <summary>
    /// The account's server-side tree, read and changed directly by tests without going through the
    /// client.
    /// </summary>
    FileTree Tree => _account.Tree;

    /// <summary>
    /// The pair the handler types into the login dialog; any other password yields a pair the
    /// server refuses.
    /// </summary>
    string[] Login(string password = Password) => new[] { _account.Name, password };

    async Task<ICloudService> SignedIn(TestAuthHandler handler = null)
    {
        // Callers that inspect the dialog count or the stored token afterwards pass their own
        // handler; otherwise one with the correct credentials is used.
        var service = CloudMeFactory.Create(handler ?? new TestAuthHandler(Login()));
        await service.Login().Within();
        return service;
    }

    async Task<ICloudFolder> Root() => await (await SignedIn()).GetKnownFolder(KnownFolderKey.Root).Within();

    // A new folder in the root, as the root lists it.
    async Task<ICloudFolder> NewFolder(ICloudFolder root = null)
    {
        string name = TestUtil.Unique("dir");
        // The folder is added on the server first, so the returned client entry comes from a
        // listing of the root, not from a create call.
        Tree.Add(Tree.Root, name, true);
        // Passing a root keeps several folders in one signed-in session, so parent names resolve
        // through the same objects; otherwise a new sign-in is made.
        return (ICloudFolder)await (root ?? await Root()).Child(name);
    }

    /// <summary>
    /// Client ids are colon-joined chains ending in the server node id; for example an id "r:f:n"
    /// looks up node "n".
    /// </summary>
    Node Stored(ICloudEntry entry) => Tree.Get(entry.Id.Split(':').Last());

    [Fact]
    public async Task SignInWithTheLoginDialogStoresUserAndPassword()
    {
        var handler = new TestAuthHandler(Login());
        await SignedIn(handler);
        // One dialog shown, and the token stored afterwards is the user name and password joined
        // by a colon.
        Assert.Equal(1, handler.DialogCount);
        Assert.Equal(_account.Name + ":" + Password, handler.RefreshToken);
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAndTheUserMayRetry()
    {
        // The handler answers first with the wrong password, then with the right one; exactly one
        // refusal is recorded, and it is unauthorized.
        var handler = new TestAuthHandler(Login("wrong"), Login());
        await SignedIn(handler);
        Assert.IsType<CloudUnauthorizedAccessException>(handler.Refusals.Single());
    }

    [Fact]
    public async Task SilentSignInFromTheStoredToken()
    {
        var first = new TestAuthHandler(Login());
        await SignedIn(first);
        // This handler carries only the first sign-in's token and has no dialog answers, so
        // success must come from the token alone.
        var again = new TestAuthHandler { RefreshToken = first.RefreshToken };
        var root = await (await SignedIn(again)).GetKnownFolder(KnownFolderKey.Root).Within();
        Assert.Equal(0, again.DialogCount);
        Assert.Equal(Tree.Root.Id, root.Id);
    }

    [Fact]
    public async Task SignOutForgetsTheToken()
    {
        var handler = new TestAuthHandler(Login());
        var service = await SignedIn(handler);
        await service.Logout().Within();
        // Logout clears the handler's stored token, and the signed-out service then refuses calls
        // as unauthorized.
        Assert.Null(handler.RefreshToken);
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetAccountInfo().Within());
    }

    [Fact]
    public async Task AccountInfoQuotaAndMaxUploadSize()
    {
        // A 1000-byte file makes used 1000, so available is the quota limit minus 1000.
        Tree.Add(Tree.Root, "big.bin", false, new byte[1000]);
        var service = await SignedIn();
        var info = await service.GetAccountInfo().Within();
        Assert.Equal(new[] { _account.Name, _account.Email, _account.UserId, _account.Group }, new[] { info.userName, info.email, info.userId, info.groupName });
        var quota = await service.GetQuota().Within();
        Assert.Equal(new long?[] { _account.QuotaLimit, 1000, _account.QuotaLimit - 1000 }, new long?[] { quota.total, quota.used, quota.available });
        Assert.Equal(_account.MaxFileSize, await service.GetMaxUploadSize().Within());
        Assert.Equal("www.cloudme.com", ((IEDPService)service).GetDomain(null));
    }

    [Fact]
    public async Task TheRootIsTheHomeFolderWithoutTheTrashCan()
    {
        var root = await Root();
        Assert.Equal("Cloud Drive", root.Name);
        Assert.Null(root.Parent);
        // The root is named "Cloud Drive", has no parent, and lists the system folders but hides
        // Trash.
        var names = (await root.List().Within()).Select(e => e.Name).ToList();
        Assert.Contains("Documents", names);
        Assert.DoesNotContain("Trash", names);
    }

    [Fact]
    public async Task ListsSubFoldersThenFiles()
    {
        var folder = await NewFolder();
        var node = Stored(folder);
        // Added in the order sub, b.txt, a.txt; the listing is expected to put folders first and
        // then files by name, so a.txt comes before b.txt.
        Tree.Add(node, "sub", true);
        Tree.Add(node, "b.txt", false, Encoding.UTF8.GetBytes("bravo"));
        Tree.Add(node, "a.txt", false, Encoding.UTF8.GetBytes("a"));
        var entries = await folder.List().Within();
        Assert.Equal(new[] { "sub", "a.txt", "b.txt" }, entries.Select(e => e.Name));
        Assert.IsAssignableFrom<ICloudFolder>(entries[0]);
        var file = (ICloudFile)entries[2];
        // 5 is the byte length of "bravo".
        Assert.Equal(5, file.FileSize);
        // A file's id is its folder's id plus ":" plus its node id, and its Parent is the very
        // folder object that was listed.
        Assert.Equal(folder.Id + ":" + Tree.Child(node, "b.txt").Id, file.Id);
        Assert.Same(folder, file.Parent);
    }

    [Fact]
    public async Task SearchesFileNamesInOneFolderPageByPage()
    {
        var folder = await NewFolder();
        foreach (var name in new[] { "Report-1.txt", "notes.txt", "old-report.doc" })
            Tree.Add(Stored(folder), name, false);
        var search = (ICloudFolderSearchFiles)folder;
        var found = await search.SearchFiles("report", new SearchOptions(), null).Within();
        // The match is case-insensitive on part of the name: "report" finds "Report-1.txt" and
        // "old-report.doc" but not "notes.txt"; names are sorted because result order is not
        // checked.
        Assert.Equal(new[] { "old-report.doc", "Report-1.txt" }, found.Select(e => e.Name).OrderBy(n => n));
        var pages = new List<ICloudEntry[]>();
        // With a page callback, results arrive through it and the returned array is empty.
        Assert.Empty(await search.SearchFiles("notes", new SearchOptions(), pages.Add).Within());
        Assert.Equal("notes.txt", pages.Single().Single().Name);
        // a search cancelled after its first page asks for no more
        for (int i = 0; i <= 1000; i++)
            Tree.Add(Stored(folder), "many-" + i + ".txt", false);
        var cancel = new CancellationTokenSource();
        pages.Clear();
        // The token is cancelled inside the first page's callback; the search must end cancelled
        // and deliver that one page only.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => search.SearchFiles("many", new SearchOptions(), page => { pages.Add(page); cancel.Cancel(); }, cancel.Token).Within());
        Assert.Single(pages);
    }

    [Fact]
    public async Task CreatesAFolderAndAnEmptyFile()
    {
        var folder = await NewFolder();
        var sub = await folder.CreateFolder("new folder", CancellationToken.None).Within();
        var file = await sub.CreateFile("empty.txt", CancellationToken.None).Within();
        Assert.Equal(Stored(folder), Stored(sub).Parent);
        Assert.Equal("new folder", Stored(sub).Name);
        Assert.Equal(Stored(sub), Stored(file).Parent);
        // A new file's server content is empty, not missing.
        Assert.Empty(Stored(file).Content);
    }

    [Fact]
    public async Task UploadsAndOverwritesAFile()
    {
        var folder = await NewFolder();
        var file = await folder.Write("up.txt", "first").Within();
        Assert.Equal("first", Encoding.UTF8.GetString(Stored(file).Content));
        var bytes = Encoding.UTF8.GetBytes("second");
        // WriteStream is given the length first and then a writer callback; the server content is
        // replaced by "second".
        var again = await ((ICloudFileReadWrite)file).WriteStream(bytes.Length, (n, s) => s.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None).Within();
        Assert.Equal("second", Encoding.UTF8.GetString(Stored(again).Content));
        // Still one child, so the upload overwrote the file instead of adding a second one.
        Assert.Single(Tree.ChildrenOf(Stored(folder)));
    }

    [Fact]
    public async Task UploadsOverwritesAndDownloadsExternally()
    {
        // Installed before the external upload and download interfaces are used on the entries.
        CloudStorageService.DesktopExtension.DesktopExtension.Install();
        var folder = await NewFolder();
        var file = await ((ICloudFolderCreateFileUploadExternal)folder).CreateFileUploadExternal("ext.txt", new MemoryStream(Encoding.UTF8.GetBytes("external")), CancellationToken.None, null).Within();
        Assert.Equal("external", Encoding.UTF8.GetString(Stored(file).Content));
        long sent = 0;
        await ((ICloudFileDownloadUploadExternal)file).UploadExternal(new MemoryStream(Encoding.UTF8.GetBytes("changed")), CancellationToken.None, n => sent = n).Within();
        // The progress callback's last value, 7, is the byte length of "changed".
        Assert.Equal(7, sent);
        var target = new MemoryStream();
        await ((ICloudFileDownloadUploadExternal)file).DownloadExternal(target, CancellationToken.None, null).Within();
        Assert.Equal("changed", Encoding.UTF8.GetString(target.ToArray()));
    }

    [Fact]
    public async Task DownloadsAFileWholeAndARange()
    {
        var folder = await NewFolder();
        var file = await folder.Write("down.txt", "0123456789").Within();
        Assert.Equal("0123456789", await file.Read());
        // Read(3, 3) takes three characters from offset 3 of "0123456789", giving "345".
        Assert.Equal("345", await file.Read(3, 3));
    }

    [Fact]
    public async Task LoadsAFileByIdOrElseByItsName()
    {
        var folder = await NewFolder();
        var node = Tree.Add(Stored(folder), "byname.txt", false, new byte[4]);
        var service = await SignedIn();
        var byId = service.GetFileById(folder.Id + ":" + node.Id);
        await byId.Load().Within();
        Assert.Equal("byname.txt", byId.Name);
        // Id part 0 matches no node, so Load falls back to the given name and replaces the id with
        // the real one; the size 4 comes from the four-byte content.
        var replaced = service.GetFileById(folder.Id + ":0", "byname.txt");
        await replaced.Load().Within();
        Assert.Equal(folder.Id + ":" + node.Id, replaced.Id);
        Assert.Equal(4, replaced.FileSize);
        // When neither the id nor the name matches, Load throws not found.
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById(folder.Id + ":0", "none.txt").Load().Within());
    }

    [Fact]
    public async Task RenamesAndMovesAFile()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var file = await folder.Write("f.txt", "data").Within();
        await folder.Write("taken.txt", "").Within();
        // Renaming onto an existing sibling's name throws and leaves the file as it was, so the
        // rename that follows still works.
        await Assert.ThrowsAsync<CloudDuplicateFileNameException>(() => file.Rename("taken.txt").Within());
        var renamed = await file.Rename("g.txt").Within();
        Assert.Equal("g.txt", Stored(renamed).Name);
        var moved = (ICloudFile)await renamed.Move(target).Within();
        Assert.Equal(Stored(target), Stored(moved).Parent);
        Assert.Equal("data", await moved.Read());
    }

    [Fact]
    public async Task RenamesAndMovesAFolderButNotASystemFolder()
    {
        var root = await Root();
        var folder = await NewFolder(root);
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();
        var renamed = await sub.Rename("sub2").Within();
        Assert.Equal("sub2", Stored(renamed).Name);
        var moved = (ICloudFolder)await renamed.Move(target).Within();
        Assert.Equal(Stored(target), Stored(moved).Parent);
        // The moved folder's Parent resolves to the target folder's name.
        Assert.Equal("target", moved.Parent.Name);
        var documents = await root.Child("Documents");
        // Documents is a system folder: it refuses both rename and delete.
        await Assert.ThrowsAsync<CloudRenameNotSupportException>(() => documents.Rename("Docs").Within());
        await Assert.ThrowsAsync<CloudDeleteNotSupportException>(() => documents.Delete().Within());
    }

    [Fact]
    public async Task CopiesAFileAndKeepsTheSource()
    {
        var folder = await NewFolder();
        var target = await folder.CreateFolder("target", CancellationToken.None).Within();
        var file = await folder.Write("c.txt", "copied").Within();
        var copy = (ICloudFile)await file.Copy(target).Within();
        // The copy is a separate server node placed in the target; renaming the source leaves the
        // copy's name "c.txt".
        Assert.NotEqual(Stored(file), Stored(copy));
        Assert.Equal(Stored(target), Stored(copy).Parent);
        await file.Rename("source.txt").Within();
        Assert.Equal("c.txt", Stored(copy).Name);
        // the copy knows no download address until it is read
        var moved = (ICloudFile)await copy.Move(folder).Within();
        Assert.Equal(Stored(folder), Stored(moved).Parent);
        Assert.Equal("copied", await moved.Read());
    }

    [Fact]
    public async Task DeletesToTheTrashAndRestores()
    {
        var folder = await NewFolder();
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();
        var file = await folder.Write("d.txt", "data").Within();
        // MoveToRecycleBin and Delete both only mark the nodes trashed, and trashed entries drop
        // out of the folder's listing.
        await file.MoveToRecycleBin(IntPtr.Zero).Within();
        await sub.Delete().Within();
        Assert.True(Stored(file).Trashed && Stored(sub).Trashed);
        Assert.Empty(await folder.List().Within());
        var restored = (ICloudFile)await file.Restore().Within();
        await sub.Restore().Within();
        // After restore, both entries come back in the folders-first order.
        Assert.Equal(new[] { "sub", "d.txt" }, (await folder.List().Within()).Select(e => e.Name));
        Assert.Equal("data", await restored.Read());
    }

    [Fact]
    public async Task SharesAFileAndAFolderEvenBeforeSigningIn()
    {
        var folder = await NewFolder();
        var file = await folder.Write("shared file.txt", "s").Within();
        var link = await file.GetSharedLink().Within();
        Assert.Equal(new Uri(Stored(file).SharedLink), link);
        // The link is built from the account name and the file name with its space
        // percent-encoded, followed by an underscore and a suffix.
        Assert.StartsWith("http://my.cloudme.com/" + _account.Name + "/shared%20file.txt_", link.AbsoluteUri);

        // This service holds a token but never calls Login, and a folder rebuilt from its id and
        // name can still give its shared link.
        var notSignedIn = CloudMeFactory.Create(new TestAuthHandler { RefreshToken = _account.Name + ":" + Password });
        var folderLink = await notSignedIn.GetFolderById(folder.Id, folder.Name).GetSharedLink().Within();
        Assert.Equal(new Uri(Stored(folder).SharedLink), folderLink);
    }

    [Fact]
    public async Task FindsTheLocalCopiesOfCloudMeSync()
    {
        var root = await Root();
        var folder = await NewFolder(root);
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();
        var file = await folder.Write("local.txt", "synced").Within();
        // The file id has three parts: the root, the folder, and the file's node id.
        string[] ids = file.Id.Split(':');

        string syncDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudMe\\Sync");
        string local = Path.Combine(Path.GetTempPath(), TestUtil.Unique("CloudMe"));
        Directory.CreateDirectory(syncDir);
        Directory.CreateDirectory(local + "\\" + folder.Name + "\\sub");
        System.IO.File.WriteAllText(local + "\\" + folder.Name + "\\local.txt", "synced");
        // The local copy's last-write time is set to the cloud modification date so that the local
        // file matches its cloud entry.
        System.IO.File.SetLastWriteTime(local + "\\" + folder.Name + "\\local.txt", file.ModifiedDate);
        // the client holding its database locked, or changing it
        Func<string, SQLiteConnection> sql = text =>
        {
            // Opens cache.db, runs one statement, and returns the open connection, so a caller
            // keeps a "begin exclusive" lock until it disposes that connection.
            var connection = new SQLiteConnection("Data Source=" + Path.Combine(syncDir, "cache.db"));
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = text;
            command.ExecuteNonQuery();
            return connection;
        };
        try
        {
            using (var db = new SQLiteConnection("Data Source=" + Path.Combine(syncDir, "cache.db")))
            {
                db.Open();
                var command = db.CreateCommand();
                // Mirrors the sync client's tables: the synced root and its local path, the
                // signed-in user, the folder hierarchy below the root, and which folder holds each
                // document.
                command.CommandText = "create table syncfolder_table (folder_id, name, local_path); create table user_table (user_id);"
                    + " create table syncfolder_folder_table (folder_id, child_folder_id, name, root_folder_id); create table syncfolder_document_table (folder_id, document_id);"
                    + " insert into syncfolder_table values (@root, 'CloudMe', @local); insert into user_table values (@user);"
                    + " insert into syncfolder_folder_table values (@root, @folder, @folderName, @root), (@folder, @sub, 'sub', @root);"
                    + " insert into syncfolder_document_table values (@folder, @file);";
                foreach (var parameter in new Dictionary<string, string> { { "@root", ids[0] }, { "@local", local }, { "@user", _account.UserId },
                    { "@folder", ids[1] }, { "@folderName", folder.Name }, { "@sub", sub.Id.Split(':')[2] }, { "@file", ids[2] } })
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                command.ExecuteNonQuery();
            }
            // The expected path is the sync folder's local path, then the folder name, then the
            // file name, rebuilt from the folder rows down to the document.
            Assert.Equal(local + "\\" + folder.Name + "\\local.txt", await ((ICloudFileLocalCache)file).GetLocalCachePath(CancellationToken.None).Within());
            Assert.Equal(local + "\\" + folder.Name + "\\sub", await ((ICloudFileLocalCache)sub).GetLocalCachePath(CancellationToken.None).Within());
            // a locked database is read through copies, one for each lookup, none left behind
            var service = await SignedIn();
            using (sql("begin exclusive"))
            {
                // Six lookups on their own threads alternate by index: even ones ask for the file
                // through a fresh GetFileById, odd ones ask for the sub folder, all while another
                // connection holds the exclusive lock.
                var lookups = Enumerable.Range(0, 6).Select(i => Task.Factory.StartNew(() => ((ICloudFileLocalCache)(i % 2 == 0 ? (ICloudEntry)service.GetFileById(file.Id) : sub))
                    .GetLocalCachePath(CancellationToken.None), TaskCreationOptions.LongRunning).Unwrap()).ToArray();
                // Results come back in task order, so the file and sub paths repeat three times.
                Assert.Equal(Enumerable.Repeat(new[] { local + "\\" + folder.Name + "\\local.txt", local + "\\" + folder.Name + "\\sub" }, 3).SelectMany(p => p), await Task.WhenAll(lookups).Within());
                Assert.True(CloudStorageService.CloudMe.CloudMeLocalCache.DetectLocalCacheEnable());
            }
            await file.Rename("changed.txt").Within();
            // After the rename the local file name no longer matches, so no local copy is
            // reported.
            Assert.Null(await ((ICloudFileLocalCache)file).GetLocalCachePath(CancellationToken.None).Within());
            // a sync folder without its local path yet
            sql("update syncfolder_table set local_path = null").Dispose();
            Assert.Null(await ((ICloudFileLocalCache)sub).GetLocalCachePath(CancellationToken.None).Within());
            using (sql("begin exclusive"))
                Assert.Null(await ((ICloudFileLocalCache)sub).GetLocalCachePath(CancellationToken.None).Within());
            // Only cache.db remains, so no copy of the database made during the locked lookups was
            // left behind.
            Assert.Equal(new[] { "cache.db" }, Directory.GetFiles(syncDir).Select(Path.GetFileName));
        }
        finally
        {
            // Pooled SQLite connections can keep cache.db open, and clearing them lets the
            // directory be deleted.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(syncDir, true);
            Directory.Delete(local + "\\" + folder.Name + "\\sub");
            System.IO.File.Delete(local + "\\" + folder.Name + "\\local.txt");
        }
    }
}

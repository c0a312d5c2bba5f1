/*
 * Tests the SugarSync service against a test server: sign-in through the login form and from a
 * refresh token, access tokens shared through the handler's share data, account and quota, the
 * root and known folders, paged listing, file and folder operations, shared links, thumbnails, a
 * missing file, and local copies found in the SugarSync client's SQLite database. Server, Login
 * and _refreshToken are static, so every test works on one server, and SignedIn stores each token
 * it ends up with in _refreshToken for the next test. Node looks up an entry's server-side node by
 * Id, so tests can check the result on the server and add entries there directly, bypassing the
 * client. Folders and trashed files get unique names, so entries left by other tests don't clash
 * with each other.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using CloudStorageService.SugarSync;
using Xunit;
using SugarSyncFactory = CloudStorageService.SugarSync.ServiceFactory;

// The tests of one class run one at a time: they share the SugarSync stand-in and one refresh token.
public class SugarSyncTests
{
    static readonly SugarSyncServer Server = CloudServerHost.Provider<SugarSyncServer>();
    static readonly string[] Login = { Server.Username, Server.Password };
    /// <summary>
    /// The special folders listed in the root; none of them can be renamed, moved or deleted.
    /// </summary>
    static readonly string[] Specials = { "Magic Briefcase", "Web Archive", "Mobile Photos" };
    /// <summary>
    /// Null until the first SignedIn; then each sign-in passes it on, so later tests sign in
    /// silently as long as the server accepts it.
    /// </summary>
    static string _refreshToken;

    static async Task<ICloudService> SignedIn()
    {
        // Both the stored token and one login entry are given, so the login form is used only when
        // the token fails.
        var handler = new TestAuthHandler(Login) { RefreshToken = _refreshToken };
        var service = SugarSyncFactory.Create(handler);
        await service.Login().Within();
        // Keeps whatever token the sign-in left, a new one when the form was used.
        _refreshToken = handler.RefreshToken;
        return service;
    }

    // A new folder in the app root, Magic Briefcase.
    static async Task<ICloudFolder> NewFolder(ICloudService service = null)
    {
        // Only the app root, Magic Briefcase, takes new folders here; the root itself refuses
        // them.
        var appRoot = await (service ?? await SignedIn()).GetKnownFolder(KnownFolderKey.AppRootFolder).Within();
        return await appRoot.CreateFolder(TestUtil.Unique("dir"), CancellationToken.None).Within();
    }

    /// <summary>
    /// Looks up the node by the entry's Id, so assertions see the server's state rather than the
    /// client's.
    /// </summary>
    static Node Node(ICloudEntry entry) => Server.Tree.Get(entry.Id);

    /// <summary>
    /// The content length is passed up front, then the callback writes all the bytes to the stream.
    /// </summary>
    static Task<ICloudFile> Write(ICloudFile file, byte[] content) =>
        ((ICloudFileReadWrite)file).WriteStream(content.Length, (length, stream) => stream.WriteAsync(content, 0, content.Length), CancellationToken.None).Within();

    static async Task<ICloudFile> Upload(ICloudFolder folder, string name, string content)
    {
        // An empty file is created first and written in a second step, unlike TestUtil.Write,
        // which creates and writes in one call.
        return await Write(await folder.CreateFile(name, CancellationToken.None).Within(), Encoding.UTF8.GetBytes(content));
    }

    // What the passing of the client's 55 minutes does: the access token in the share data is out of date.
    static async Task ExpireSharedToken(IAuthHandler handler)
    {
        // Acquired exclusively, and released when the using block disposes it.
        using (var shared = await handler.AcquireShareData(true))
        {
            var data = shared.Data;
            // The last four bytes are overwritten with the current tick count minus one; the
            // renewal test relies on this making the shared access token count as expired.
            BitConverter.GetBytes(Environment.TickCount - 1).CopyTo(data, data.Length - 4);
            // Assigning Data back stores the changed bytes.
            shared.Data = data;
        }
    }

    [Fact]
    public async Task SignsInWithTheLoginFormAfterAWrongPasswordIsRefused()
    {
        var handler = new TestAuthHandler(new[] { Server.Username, "wrong" }, Login);
        await SugarSyncFactory.Create(handler).Login().Within();
        Assert.IsType<CloudUnauthorizedAccessException>(handler.Refusals.Single());
        // The refresh token is an app-authorization address on the server's API.
        Assert.StartsWith(SugarSyncServer.Api + "/app-authorization/", handler.RefreshToken);
    }

    [Fact]
    public async Task SignsInSilentlySharesTheAccessTokenAndRenewsItWhenItExpires()
    {
        // Makes sure _refreshToken holds a working token before it is used below.
        await SignedIn();
        var handler = new TestAuthHandler { RefreshToken = _refreshToken };
        // No login entries are queued, so signing in has to work from the token alone.
        await SugarSyncFactory.Create(handler).Login().Within();
        Assert.Equal(0, handler.DialogCount);

        int issued = Server.AccessTokensIssued;
        // A second service on the same handler finds the access token in the share data, so the
        // server issues none.
        var other = SugarSyncFactory.Create(handler);
        await other.GetAccountInfo().Within();
        Assert.Equal(issued, Server.AccessTokensIssued);

        Server.ExpireAccessTokens();
        // Expired both on the server and in the share data, so the next call has to get a new
        // access token: exactly one more is issued.
        await ExpireSharedToken(handler);
        Assert.Equal(Server.Nickname, (await other.GetAccountInfo().Within()).userName);
        Assert.Equal(issued + 1, Server.AccessTokensIssued);
    }

    [Fact]
    public async Task AnExpiredRefreshTokenSignsInAgainWithTheLoginForm()
    {
        await SignedIn();
        // Once the server rejects the refresh tokens, the queued login is used in one dialog and a
        // different token is stored.
        Server.ExpireRefreshTokens();
        var handler = new TestAuthHandler(Login) { RefreshToken = _refreshToken };
        await SugarSyncFactory.Create(handler).Login().Within();
        Assert.Equal(1, handler.DialogCount);
        Assert.NotEqual(_refreshToken, handler.RefreshToken);
        // Saving the new token lets later tests sign in silently again.
        _refreshToken = handler.RefreshToken;
    }

    [Fact]
    public async Task SignsOut()
    {
        // A handler of its own, so clearing its token on sign-out leaves _refreshToken untouched.
        var handler = new TestAuthHandler(Login);
        var service = SugarSyncFactory.Create(handler);
        await service.Login().Within();
        await service.Logout().Within();
        Assert.Null(handler.RefreshToken);
        await Assert.ThrowsAsync<CloudUnauthorizedAccessException>(() => service.GetAccountInfo().Within());
    }

    [Fact]
    public async Task GivesTheAccountAndItsQuota()
    {
        var service = await SignedIn();
        var info = await service.GetAccountInfo().Within();
        Assert.Equal((Server.Nickname, Server.Username), (info.userName, info.email));

        var quota = await service.GetQuota().Within();
        // Used is the sum of every node's size under the root; available is the limit minus used,
        // e.g. a limit of 1000 with 300 used leaves 700.
        long used = Server.Tree.Descendants(Server.Tree.Root).Sum(n => n.Size);
        Assert.Equal((used, Server.Limit, Server.Limit - used), (quota.used, quota.total.Value, quota.available));
    }

    [Fact]
    public async Task TheRootListsTheSyncFoldersOverPagesAndTakesNoNewFolder()
    {
        var service = await SignedIn();
        // PageSize new sync folders on top of the special folders already in the root push the
        // listing past one page.
        var names = Enumerable.Range(0, SugarSyncServer.PageSize).Select(i => TestUtil.Unique("sync")).ToList();
        foreach (var name in names)
            Server.Tree.Add(Server.Tree.Root, name, true);

        var root = await service.GetKnownFolder(KnownFolderKey.RootFolder).Within();
        var listed = (await root.List().Within()).Select(e => e.Name).ToList();
        // Every new name and special folder must be in the listing; it may also hold sync folders
        // left by other tests.
        Assert.Subset(new HashSet<string>(listed), new HashSet<string>(names.Concat(Specials)));
        // The trash, Deleted Items, is left out of the root listing.
        Assert.DoesNotContain("Deleted Items", listed);
        // The root takes no new folders and throws CloudCreateFolderNotSupportException.
        await Assert.ThrowsAsync<CloudCreateFolderNotSupportException>(() => root.CreateFolder("no", CancellationToken.None).Within());
    }

    [Fact]
    public async Task GivesTheKnownFolders()
    {
        var service = await SignedIn();
        var known = new Dictionary<KnownFolderKey, Node>
        {
            { KnownFolderKey.TrashFolder, Server.DeletedItems }, { KnownFolderKey.AppRootFolder, Server.MagicBriefcase },
            { KnownFolderKey.PhotoAlbumFolder, Server.MobilePhotos }, { KnownFolderKey.ArchiveFolder, Server.WebArchive },
        };
        foreach (var pair in known)
        {
            var folder = await service.GetKnownFolder(pair.Key).Within();
            // Loaded first so the Id and name compared are the server's.
            await folder.Load().Within();
            Assert.Equal((pair.Value.Id, pair.Value.Name), (folder.Id, folder.Name));
        }
        Assert.Equal("SugarSync", (await service.GetKnownFolder(KnownFolderKey.RootFolder).Within()).Name);
    }

    [Fact]
    public async Task TheSpecialFoldersAreNotRenamedMovedOrDeleted()
    {
        var service = await SignedIn();
        var target = await NewFolder(service);
        var root = await (await service.GetKnownFolder(KnownFolderKey.RootFolder).Within()).List().Within();
        // Single throws if a special folder is missing from the root listing.
        foreach (var special in Specials.Select(name => root.Single(e => e.Name == name)))
        {
            await Assert.ThrowsAsync<CloudRenameNotSupportException>(() => special.Rename("renamed").Within());
            await Assert.ThrowsAsync<CloudMoveNotSupportException>(() => special.Move(target).Within());
            await Assert.ThrowsAsync<CloudDeleteNotSupportException>(() => special.Delete().Within());
        }
    }

    [Fact]
    public async Task ListsAFolderOverPages()
    {
        var folder = await NewFolder();
        // Even i gives a folder, odd i a file of i bytes; with a PageSize of 100, i runs from 0 to
        // 101 and its 51 even values are the expected 100 / 2 + 1 folders.
        for (int i = 0; i < SugarSyncServer.PageSize + 2; i++)
            Server.Tree.Add(Node(folder), "entry" + i, i % 2 == 0, new byte[i]);

        var entries = await folder.List().Within();
        Assert.Equal(SugarSyncServer.PageSize + 2, entries.Select(e => e.Name).Distinct().Count());
        Assert.Equal(SugarSyncServer.PageSize / 2 + 1, entries.OfType<ICloudFolder>().Count());
        // entry3 is a file created with three bytes.
        Assert.Equal(3, ((ICloudFile)entries.Single(e => e.Name == "entry3")).FileSize);
    }

    [Fact]
    public async Task CreatesAFolder()
    {
        var folder = await NewFolder();
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();
        Assert.Equal((Node(folder), "sub", true), (Node(sub).Parent, Node(sub).Name, Node(sub).IsFolder));
        // The new folder's parent on the client side is the folder it was created in.
        Assert.Equal(folder.Id, sub.Parent.Id);
    }

    [Fact]
    public async Task CreatesUploadsAndOverwritesAFile()
    {
        var folder = await NewFolder();
        var file = await folder.CreateFile("new.txt", CancellationToken.None).Within();
        // A new empty file gets the media type "text/plain" from its .txt name and size 0.
        Assert.Equal(("new.txt", "text/plain", 0L), (Node(file).Name, Node(file).Extra["mediaType"], Node(file).Size));

        await Write(file, Encoding.UTF8.GetBytes("first"));
        Assert.Equal("first", Encoding.UTF8.GetString(Node(file).Content));
        var written = await Write(file, Encoding.UTF8.GetBytes("second!"));
        // Load refreshes the returned entry, so FileSize shows the 7 new bytes.
        await written.Load().Within();
        Assert.Equal(("second!", 7L), (Encoding.UTF8.GetString(Node(file).Content), written.FileSize));
    }

    [Fact]
    public async Task DownloadsAFileWholeAndInRanges()
    {
        var file = await Upload(await NewFolder(), "d.txt", "0123456789");
        Assert.Equal("0123456789", await file.Read());
        Assert.Equal("345", await file.Read(3, 3));
        // With no size given, Read reads from offset 7 to the end, giving "789".
        Assert.Equal("789", await file.Read(7));
    }

    [Fact]
    public async Task RenamesAFile()
    {
        var file = await Upload(await NewFolder(), "old.txt", "x");
        var renamed = await file.Rename("new.txt").Within();
        // Both the returned entry and the server node carry the new name.
        Assert.Equal(("new.txt", "new.txt"), (renamed.Name, Node(file).Name));
    }

    [Fact]
    public async Task MovesAFile()
    {
        var file = await Upload(await NewFolder(), "moved.txt", "x");
        var target = await NewFolder();
        var moved = await file.Move(target).Within();
        Assert.Equal((target.Id, Node(target)), (moved.Parent.Id, Node(file).Parent));
    }

    [Fact]
    public async Task CopiesAFile()
    {
        var source = await Upload(await NewFolder(), "copied.txt", "content");
        var target = await NewFolder();
        var copy = (ICloudFile)await source.Copy(target).Within();
        Assert.NotEqual(source.Id, copy.Id);
        Assert.Equal((target.Id, "copied.txt", 7L), (copy.Parent.Id, copy.Name, copy.FileSize));
        Assert.Equal("content", await copy.Read());
        // Copying leaves the source in its original folder.
        Assert.NotEqual(target.Id, source.Parent.Id);
    }

    [Fact]
    public async Task DeletesAFileIntoDeletedItems()
    {
        // Made unique because the trash holds files deleted by every test, and Child would throw
        // on two matches.
        var file = await Upload(await NewFolder(), TestUtil.Unique("deleted.txt"), "x");
        await file.Delete().Within();
        var trash = await (await SignedIn()).GetKnownFolder(KnownFolderKey.TrashFolder).Within();
        // Deleting moves the same entry, Id and all, into the trash.
        Assert.Equal(file.Id, (await trash.Child(file.Name)).Id);
    }

    [Fact]
    public async Task RenamesAFolder()
    {
        var folder = await NewFolder();
        string name = TestUtil.Unique("renamed");
        Assert.Equal(name, (await folder.Rename(name).Within()).Name);
        Assert.Equal(name, Node(folder).Name);
    }

    [Fact]
    public async Task MovesAFolder()
    {
        var folder = await NewFolder();
        await folder.CreateFolder("inside", CancellationToken.None).Within();
        var target = await NewFolder();
        await folder.Move(target).Within();
        Assert.Equal(Node(target), Node(folder).Parent);
        // The sub-folder came along with the moved folder.
        Assert.NotNull(await (await target.Child(folder.Name) as ICloudFolder).Child("inside"));
    }

    [Fact]
    public async Task DeletesAFolder()
    {
        var folder = await NewFolder();
        await folder.Delete().Within();
        // A deleted folder is moved under Deleted Items on the server.
        Assert.Equal(Server.DeletedItems, Node(folder).Parent);
    }

    [Fact]
    public async Task SharesAFileByItsPublicLink()
    {
        var file = await Upload(await NewFolder(), "shared.txt", "x");
        var link = await file.GetSharedLink().Within();
        Assert.Equal(Node(file).SharedLink, link.AbsoluteUri);
        // Asking again returns the same link.
        Assert.Equal(link, await file.GetSharedLink().Within());
    }

    [Fact]
    public async Task GivesAThumbnailOfAJpegOnly()
    {
        var folder = await NewFolder();
        var image = new MemoryStream();
        using (var bitmap = new Bitmap(400, 200))
            bitmap.Save(image, ImageFormat.Jpeg);
        var photo = await Write(await folder.CreateFile("photo.jpg", CancellationToken.None).Within(), image.ToArray());
        using (var thumbnail = await ((ICloudFileThumbnail)photo).GetThumbnail().Within())
            Assert.Equal(new Size(128, 64), thumbnail.Size);

        var broken = await Upload(folder, "broken.jpg", "not an image");
        // Content that is not a valid JPEG gives a null thumbnail rather than an exception.
        Assert.Null(await ((ICloudFileThumbnail)broken).GetThumbnail().Within());
    }

    [Fact]
    public async Task AMissingFileIsNotFound()
    {
        var service = await SignedIn();
        // The Id is built from ":sc:", UserId and a number the server is expected not to know; the
        // name passed to GetFileById comes back in the exception's FileName.
        var e = await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById(":sc:" + SugarSyncServer.UserId + ":404404", "gone.txt").Load().Within());
        Assert.Equal("gone.txt", e.FileName);
    }

    [Fact]
    public async Task FindsTheLocalCopyInTheSugarSyncClientDatabase()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        var file = await Upload(folder, "cached.txt", "cached");
        string local = Path.Combine(Path.GetTempPath(), TestUtil.Unique("SugarSync")), localFile = Path.Combine(local, "cached.txt");
        // The database sits in a folder named fslink.db under the SugarSync folder in local app
        // data.
        string dbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SugarSync\fslink.db");
        string db = Path.Combine(dbFolder, "default_db.sqlite");
        // Records whether the test created the database folder, so finally removes it only in that
        // case.
        bool made = !Directory.Exists(dbFolder);
        Directory.CreateDirectory(local);
        Directory.CreateDirectory(dbFolder);
        System.IO.File.WriteAllText(localFile, "cached");
        await file.Load().Within();
        // The local copy's write time is set to the file's modification time on the server; the
        // lookup below finds it while both agree.
        System.IO.File.SetLastWriteTime(localFile, file.ModifiedDate);
        try
        {
            using (var conn = new SQLiteConnection("Data Source=" + db))
            using (var command = conn.CreateCommand())
            {
                conn.Open();
                // ScFsInfo maps a row id to the entry Id, ScBase maps the same row id to its local
                // path P, for the file and for the folder.
                command.CommandText = "create table ScFsInfo (id integer, dsid text); create table ScBase (id integer, P text);"
                    + " insert into ScFsInfo values (1, @file), (2, @folder); insert into ScBase values (1, @localFile), (2, @local);";
                // The Id is stored with each ':' replaced by '/'.
                command.Parameters.AddWithValue("@file", file.Id.Replace(':', '/'));
                command.Parameters.AddWithValue("@folder", folder.Id.Replace(':', '/'));
                command.Parameters.AddWithValue("@localFile", localFile);
                command.Parameters.AddWithValue("@local", local);
                command.ExecuteNonQuery();
            }
            Assert.True(SugarSyncLocalCache.DetectLocalCacheEnable());
            Assert.Equal(localFile, await ((ICloudFileLocalCache)service.GetFileById(file.Id)).GetLocalCachePath(CancellationToken.None).Within());
            Assert.Equal(local, await ((ICloudFileLocalCache)folder).GetLocalCachePath(CancellationToken.None).Within());

            await Write(file, Encoding.UTF8.GetBytes("changed since"));
            // After the write the server copy is newer than the local file, so no local path is
            // given.
            Assert.Null(await ((ICloudFileLocalCache)service.GetFileById(file.Id)).GetLocalCachePath(CancellationToken.None).Within());
        }
        finally
        {
            // Only the database file goes; its folder is removed only if the test created it, and
            // the local folder is removed with its contents.
            System.IO.File.Delete(db);
            if (made)
                Directory.Delete(dbFolder);
            Directory.Delete(local, true);
        }
    }
}

/*
 * Runs the Google Drive service against the in-process fake server from CloudServerHost and checks
 * each result against the server's own tree of nodes. Tests sign in through TestAuthHandler and
 * mostly work in a uniquely named folder in the drive root. NodeOf reaches the server node behind
 * an entry by its id. Some tests change shared server settings (page size, request rate, storage
 * limit) to force paging, retries and a full drive, and restore them in a finally block, since
 * every test uses the same server. Others build a JPEG with Exif data, or the Google Drive desktop
 * client's databases and registry key.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using CloudStorageService;
using CloudStorageService.GoogleDrive;
using Microsoft.Win32;
using Xunit;
using GoogleDriveFactory = CloudStorageService.GoogleDrive.ServiceFactory;

public class GoogleDriveTests
{
    static GoogleDriveProvider Server => CloudServerHost.Provider<GoogleDriveProvider>();

    /// <summary>
    /// Fails each test at once if the fake server is not hosted.
    /// </summary>
    public GoogleDriveTests() { Assert.NotNull(Server); }

    static async Task<ICloudService> SignedIn(TestAuthHandler handler = null)
    {
        // Without a handler, a fresh one is used, and its sign-in goes through web authentication.
        var service = GoogleDriveFactory.Create(handler ?? new TestAuthHandler());
        await service.Login().Within();
        return service;
    }

    static async Task<ICloudFolder> NewFolder(ICloudService service)
    {
        var root = await service.GetKnownFolder(KnownFolderKey.RootFolder).Within();
        return await root.CreateFolder(TestUtil.Unique("gd"), CancellationToken.None).Within();
    }

    /// <summary>
    /// Null for an entry whose node is gone, as the delete test checks.
    /// </summary>
    static Node NodeOf(ICloudEntry entry) => Server.Tree.Get(entry.Id);

    static string Text(Node node) => Encoding.UTF8.GetString(node.Content);

    [Fact]
    public async Task SignInRefreshesAnExpiredTokenAndSignOutRevokesIt()
    {
        var handler = new TestAuthHandler();
        var service = await SignedIn(handler);
        // The first sign-in goes through web authentication once, and the server lists the refresh
        // token it issued.
        Assert.Equal(1, handler.WebAuthenticateCount);
        string token = handler.RefreshToken;
        Assert.Contains(token, Server.OAuth.RefreshTokens);

        var again = new TestAuthHandler { RefreshToken = token };
        await SignedIn(again);
        // A stored token signs in with no web step.
        Assert.Equal(0, again.WebAuthenticateCount);

        // With every access token expired, the account call must still succeed, so the service has
        // to obtain a new one with the refresh token.
        Server.OAuth.ExpireAccessTokens();
        Assert.Equal(Server.Email, (await service.GetAccountInfo().Within()).email);

        await service.Logout().Within();
        Assert.Null(handler.RefreshToken);
        // Signing out clears the stored token and also revokes it on the server.
        Assert.DoesNotContain(token, Server.OAuth.RefreshTokens);
    }

    [Fact]
    public async Task AccountInfoQuotaAndMaxUploadSize()
    {
        var service = await SignedIn();
        await (await NewFolder(service)).Write("q.txt", "0123456789").Within();

        var info = await service.GetAccountInfo().Within();
        Assert.Equal(new[] { Server.UserName, Server.Email, Server.Locale, Server.UserId }, new[] { info.userName, info.email, info.countryId, info.userId });
        var quota = await service.GetQuota().Within();
        Assert.Equal(Server.StorageLimit, quota.total);
        // At least the 10 bytes just written; other tests on the shared server may have added
        // more.
        Assert.True(quota.used >= 10);
        Assert.Equal(quota.total - quota.used, quota.available);
        Assert.Equal(Server.MaxUploadSize, await service.GetMaxUploadSize().Within());
    }

    [Fact]
    public async Task KnownFoldersAreTheRoot()
    {
        var service = await SignedIn();
        // Upload, download and app root folders all resolve to the drive root, named "My Drive".
        foreach (var key in new[] { KnownFolderKey.UploadFolder, KnownFolderKey.DownloadFolder, KnownFolderKey.AppRootFolder })
        {
            var folder = await service.GetKnownFolder(key).Within();
            Assert.Equal(Server.Tree.Root.Id, folder.Id);
            Assert.Equal("My Drive", folder.Name);
        }
    }

    [Fact]
    public async Task ListingFollowsThePagesAndFindMatchesTheExactName()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        await folder.CreateFolder("sub", CancellationToken.None).Within();
        foreach (var name in new[] { "a.txt", "it's.txt", "its.txt", "z.txt" })
            Server.Add(NodeOf(folder), name, "text/plain", new byte[1]);

        // A page size of 2 splits the five entries into three pages, so the listing must fetch
        // every page. The size is reset in finally because the server is shared.
        Server.MaxPageSize = 2;
        ICloudEntry[] entries;
        try { entries = await folder.List().Within(); }
        finally { Server.MaxPageSize = 1000; }
        // The folder comes first, then the files in name order.
        Assert.Equal(new[] { "sub", "a.txt", "it's.txt", "its.txt", "z.txt" }, entries.Select(e => e.Name));
        Assert.IsAssignableFrom<ICloudFolder>(entries[0]);
        Assert.Equal(1, ((ICloudFile)entries[1]).FileSize);

        // A name with an apostrophe must match only itself, not "its.txt".
        var found = await ((GoogleDriveFolder)folder).Find("it's.txt").Within();
        Assert.Equal("it's.txt", found.Single().Name);
    }

    [Fact]
    public async Task SearchByNameHereOrInAllSubfoldersAndByContent()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        var sub = await folder.CreateFolder("sub", CancellationToken.None).Within();
        string word = TestUtil.Unique("needle");
        await folder.Write(word + "-a.txt", "a").Within();
        await sub.Write(word + "-b.txt", "b").Within();
        await sub.Write("other.txt", "mentions " + word).Within();
        var search = (ICloudFolderSearchFiles)folder;

        // Without IsAllSubfolders only direct children match, so the file in sub is left out.
        var here = await search.SearchFiles(word, new SearchOptions(), null).Within();
        Assert.Equal(new[] { word + "-a.txt" }, here.Select(e => e.Name));

        var pages = new System.Collections.Generic.List<ICloudEntry>();
        // Given a callback, the results arrive through it, here collected into pages, and the
        // returned array is empty.
        var all = await search.SearchFiles(word, new SearchOptions { IsAllSubfolders = true }, pages.AddRange).Within();
        Assert.Empty(all);
        Assert.Equal(new[] { word + "-a.txt", word + "-b.txt" }, pages.Select(e => e.Name));

        var content = await search.SearchFiles(word, new SearchOptions { IsAllSubfolders = true, IsSearchContent = true }, null).Within();
        // Content search adds other.txt, which holds the word only in its text: three matches.
        Assert.Equal(3, content.Length);
    }

    [Fact]
    public async Task CreateFolderAndEmptyFile()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        Assert.True(NodeOf(folder).IsFolder);
        Assert.Equal(Server.Tree.Root, NodeOf(folder).Parent);

        // A new empty file: size 0, a text/plain node, parented by folder.
        var file = await folder.CreateFile("empty.txt", CancellationToken.None).Within();
        Assert.Equal(0, file.FileSize);
        Assert.Equal("text/plain", NodeOf(file).Extra["mimeType"]);
        Assert.Equal(folder.Id, NodeOf(file).Parent.Id);
    }

    [Fact]
    public async Task UploadANewFileAndOverwriteIt()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        var file = await folder.Write("up.txt", "hello").Within();
        Assert.Equal(5, file.FileSize);
        Assert.Equal("hello", Text(NodeOf(file)));

        var bytes = Encoding.UTF8.GetBytes("hello again");
        // A fresh entry made by id overwrites the same node: the content and size change, but the
        // parent stays.
        var written = await ((ICloudFileReadWrite)service.GetFileById(file.Id)).WriteStream(bytes.Length,
            (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None).Within();
        Assert.Equal(bytes.Length, written.FileSize);
        Assert.Equal("hello again", Text(NodeOf(file)));
        Assert.Equal(folder.Id, NodeOf(file).Parent.Id);

        bytes = Encoding.UTF8.GetBytes("by media upload");
        // Calls the media upload directly, with the service as its OAuth2 credentials, to replace
        // the content of an existing file id.
        await GoogleDriveAPI.Upload(file.Id, "text/plain", bytes.Length, (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length),
            (CloudStorageService.OAuth2.OAuth2Service)service, CancellationToken.None).Within();
        Assert.Equal("by media upload", Text(NodeOf(file)));
    }

    [Fact]
    public async Task DownloadWholeAndRanged()
    {
        var service = await SignedIn();
        var file = await (await NewFolder(service)).Write("d.txt", "0123456789").Within();
        Assert.Equal("0123456789", await file.Read());
        Assert.Equal("345", await file.Read(3, 3));
        // Read(7) reads from offset 7 to the end, giving "789".
        Assert.Equal("789", await file.Read(7));
        // An unloaded entry made by id can read a range too.
        Assert.Equal("23", await service.GetFileById(file.Id).Read(2, 2));
    }

    [Fact]
    public async Task AGoogleDocumentIsExportedAsAWordDocument()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        // A native document node named "Report" is listed as "Report.docx" and downloads as an
        // exported Word file.
        Server.Add(NodeOf(folder), "Report", GoogleDriveProvider.DocumentType, Encoding.UTF8.GetBytes("Quarterly report"));

        var doc = (ICloudFile)await folder.Child("Report.docx");
        var target = new MemoryStream();
        // Length -1 reads the whole export. A .docx is a zip whose body sits in word/document.xml.
        await ((ICloudFileReadWrite)doc).ReadStream((length, stream) => stream.CopyToAsync(target), 0, -1, CancellationToken.None).Within();
        using (var zip = new ZipArchive(new MemoryStream(target.ToArray())))
        using (var reader = new StreamReader(zip.GetEntry("word/document.xml").Open()))
            Assert.Contains("Quarterly report", reader.ReadToEnd());
    }

    [Fact]
    public async Task ExternalDownloadAndUpload()
    {
        // Installs the desktop extension before the external download and upload interfaces are
        // used.
        CloudStorageService.DesktopExtension.DesktopExtension.Install();
        var service = await SignedIn();
        var file = (ICloudFileDownloadUploadExternal)await (await NewFolder(service)).Write("e.txt", "external").Within();

        var target = new MemoryStream();
        long received = 0;
        await file.DownloadExternal(target, CancellationToken.None, done => received = done).Within();
        Assert.Equal("external", Encoding.UTF8.GetString(target.ToArray()));
        // The progress callback ends at 8, the byte count of "external".
        Assert.Equal(8, received);

        var updated = await file.UploadExternal(new MemoryStream(Encoding.UTF8.GetBytes("sent externally")), CancellationToken.None, null).Within();
        Assert.Equal("sent externally", Text(NodeOf(updated)));
        // 15 is the byte count of "sent externally".
        Assert.Equal(15, updated.FileSize);
    }

    [Fact]
    public async Task RenameMoveAndCopy()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        var dest = await folder.CreateFolder("dest", CancellationToken.None).Within();
        var file = await folder.Write("r.txt", "x").Within();

        var renamed = await file.Rename("s.txt").Within();
        Assert.Equal("s.txt", renamed.Name);
        // The rename shows on the server node, not only in the returned entry.
        Assert.Equal("s.txt", NodeOf(file).Name);

        // Moving through a fresh entry made by id changes the node's parent.
        var moved = await service.GetFileById(file.Id).Move(dest).Within();
        Assert.Equal(dest.Id, NodeOf(file).Parent.Id);
        Assert.Equal(dest.Id, moved.Parent.Id);

        // The copy is a new node with a new id and the same name, placed in folder, while the
        // original stays in dest.
        var copy = await moved.Copy(folder).Within();
        Assert.NotEqual(file.Id, copy.Id);
        Assert.Equal("s.txt", copy.Name);
        Assert.False(((ISharedWithMeEntry)copy).IsSharedWithMeFile());
        Assert.Equal(folder.Id, NodeOf(copy).Parent.Id);
        Assert.Equal(dest.Id, NodeOf(file).Parent.Id);
    }

    [Fact]
    public async Task DeleteTrashAndRestore()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        var gone = await folder.Write("gone.txt", "x").Within();
        var trashed = await folder.Write("trash.txt", "y").Within();

        await gone.Delete().Within();
        // Delete removes the node outright.
        Assert.Null(NodeOf(gone));

        // Trashing only hides the entry from listing and from loading by id, until Restore brings
        // it back.
        await trashed.MoveToRecycleBin(IntPtr.Zero).Within();
        Assert.Null(await folder.Child("trash.txt"));
        await Assert.ThrowsAsync<CloudFileNotFoundException>(() => service.GetFileById(trashed.Id).Load().Within());

        await trashed.Restore().Within();
        Assert.NotNull(await folder.Child("trash.txt"));
    }

    [Fact]
    public async Task SharedLinkOfAnEntryNotYetLoaded()
    {
        var service = await SignedIn();
        var file = await (await NewFolder(service)).Write("share.txt", "x").Within();
        // The entry is made by id and not yet loaded, yet its link equals the one the server holds
        // for the node.
        var link = await service.GetFileById(file.Id).GetSharedLink().Within();
        Assert.Equal(NodeOf(file).SharedLink, link.AbsoluteUri);
    }

    [Fact]
    public async Task SharedWithMeFolderListsWhatOthersShare()
    {
        var service = await SignedIn();
        // AddShared puts the file outside the drive root, so the root has no child of that name.
        var shared = Server.AddShared(TestUtil.Unique("shared.txt"), "text/plain", Encoding.UTF8.GetBytes("from a friend"));
        var root = await service.GetKnownFolder(KnownFolderKey.RootFolder).Within();
        Assert.Null(await root.Child(shared.Name));

        var sharedWithMe = ((ISharedWithMeEntry)root).GetShared2MeFolder("Shared with me");
        var entry = (ICloudFile)await sharedWithMe.Child(shared.Name);
        Assert.True(((ISharedWithMeEntry)entry).IsSharedWithMeFile());
        Assert.Equal("from a friend", await entry.Read());
        // The server node has no shared link, so the link returned is the Drive open URL built
        // from the id.
        Assert.Equal("https://drive.google.com/open?id=" + shared.Id, (await entry.GetSharedLink().Within()).AbsoluteUri);
        Assert.Null(shared.SharedLink);
    }

    [Fact]
    public async Task ThumbnailAndImageDateTaken()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        // A 400x300 JPEG dated through its Exif data.
        Server.Add(NodeOf(folder), "photo.jpg", "image/jpeg", Photo("2019:05:06 07:08:09"));
        var text = (ICloudFileThumbnail)await folder.Write("t.txt", "x").Within();
        var photo = (ICloudFile)await folder.Child("photo.jpg");

        using (var thumbnail = await ((ICloudFileThumbnail)photo).GetThumbnail().Within())
            Assert.Equal(new Size(220, 165), thumbnail.Size);
        // A text file has no thumbnail.
        Assert.Null(await text.GetThumbnail().Within());
        var taken = new DateTime(2019, 5, 6, 7, 8, 9);
        Assert.Equal(taken, await ((ICloudFileImageDateTaken)photo).GetImageDateTaken().Within());
        // The date is read both from the listed entry and from one made by id.
        Assert.Equal(taken, await ((ICloudFileImageDateTaken)service.GetFileById(photo.Id)).GetImageDateTaken().Within());
        // a camera that leaves its date unset writes zeros: no date taken
        var undated = Server.Add(NodeOf(folder), "undated.jpg", "image/jpeg", Photo("0000:00:00 00:00:00"));
        Assert.Null(await ((ICloudFileImageDateTaken)service.GetFileById(undated.Id)).GetImageDateTaken().Within());
    }

    // A 400x300 JPEG whose Exif segment holds the date it was taken.
    static byte[] Photo(string taken)
    {
        var jpeg = new MemoryStream();
        using (var bitmap = new Bitmap(400, 300))
            bitmap.Save(jpeg, ImageFormat.Jpeg);
        var exif = new MemoryStream();
        var writer = new BinaryWriter(exif);
        // "Exif\0\0" opens the APP1 body. The TIFF header follows, with "II" for little-endian
        // order and 42, and all offsets below count from the first "I".
        writer.Write(Encoding.ASCII.GetBytes("Exif\0\0II*\0"));
        // IFD0 starts right after the 8-byte TIFF header.
        writer.Write(8);
        // Each IFD is 18 bytes: a 2-byte count, one 12-byte entry and a zero next-IFD offset. So
        // IFD0 spans 8 to 26, and the Exif IFD it points to spans 26 to 44, where the date string
        // begins. Entry values are tag, type (4 long, 2 ASCII), count and value or offset. 20 is
        // the 19-character date plus its NUL.
        foreach (var entry in new[] { new[] { 0x8769, 4, 1, 26 }, new[] { 0x9003, 2, 20, 44 } })  // IFD0 -> Exif IFD -> DateTimeOriginal
        {
            writer.Write((short)1);
            writer.Write((ushort)entry[0]);
            writer.Write((short)entry[1]);
            writer.Write(entry[2]);
            writer.Write(entry[3]);
            writer.Write(0);
        }
        writer.Write(Encoding.ASCII.GetBytes(taken + "\0"));
        byte[] app1 = exif.ToArray(), image = jpeg.ToArray();
        // The APP1 segment goes right after the 2-byte JPEG start marker. Its big-endian length
        // counts the two length bytes but not the FF E1 marker, hence +2.
        return image.Take(2).Concat(new byte[] { 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2) }).Concat(app1).Concat(image.Skip(2)).ToArray();
    }

    [Fact]
    public async Task LocalCachePathFromTheGoogleDriveClientsDatabases()
    {
        var service = await SignedIn();
        var root = await service.GetKnownFolder(KnownFolderKey.RootFolder).Within();
        var file = (ICloudFileLocalCache)await root.Write(TestUtil.Unique("cached.txt"), "local copy").Within();
        // A temporary client folder with a user_default profile and a "Google Drive" sync root,
        // which gets a copy of the file stamped with the server's modified time.
        string client = Path.Combine(Path.GetTempPath(), TestUtil.Unique("gdclient")), syncRoot = Path.Combine(client, "Google Drive");
        Directory.CreateDirectory(Path.Combine(client, "user_default"));
        Directory.CreateDirectory(syncRoot);
        string local = Path.Combine(syncRoot, ((ICloudEntry)file).Name);
        System.IO.File.WriteAllText(local, "local copy");
        System.IO.File.SetLastWriteTimeUtc(local, NodeOf((ICloudEntry)file).Modified);
        // sync_config.db names the sync root with the \\?\ long-path prefix, after a row whose
        // value is null, plus the signed-in email. snapshot.db links the local file name to the
        // drive id through inode 7.
        Sql(Path.Combine(client, "user_default", "sync_config.db"), "create table data (entry_key text, data_value text)",
            "insert into data values ('local_sync_root_path', null), ('local_sync_root_path', '\\\\?\\" + syncRoot + "'), ('user_email', '" + Server.Email + "')");
        Sql(Path.Combine(client, "user_default", "snapshot.db"), "create table local_entry (inode integer, filename text)",
            "create table mapping (inode integer, doc_id text)", "insert into local_entry values (7, '" + ((ICloudEntry)file).Name + "')",
            "insert into mapping values (7, '" + ((ICloudEntry)file).Id + "')");
        // The registry value points the service at the client folder. Both are removed in finally.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Google\Drive"))
            key.SetValue("Path", client);
        try
        {
            Assert.Equal(local, await file.GetLocalCachePath(CancellationToken.None).Within());
            // The root has no cached path.
            Assert.Null(await ((ICloudFileLocalCache)root).GetLocalCachePath(CancellationToken.None).Within());
            System.IO.File.AppendAllText(local, " changed");
            // Appending changes the local copy's length and write time, and then no path is
            // returned.
            Assert.Null(await file.GetLocalCachePath(CancellationToken.None).Within());
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Google\Drive");
            Directory.Delete(client, true);
        }
    }

    static void Sql(string database, params string[] statements)
    {
        // Opening creates the database file if it is missing. The statements run in order on one
        // connection.
        using (var connection = new SQLiteConnection("Data Source=" + database + ";Version=3;"))
        {
            connection.Open();
            foreach (var statement in statements)
                using (var command = new SQLiteCommand(statement, connection))
                    command.ExecuteNonQuery();
        }
    }

    [Fact]
    public async Task RateLimitedCallsAreRetriedAndAFullDriveRefusesUploads()
    {
        var service = await SignedIn();
        var folder = await NewFolder(service);
        var file = await folder.Write("limited.txt", "retried").Within();
        var byId = service.GetFileById(file.Id);
        // At one request per second, Load and Read are expected to succeed only through retries.
        Server.RequestsPerSecond = 1;
        try
        {
            await byId.Load().Within();
            Assert.Equal("retried", await byId.Read());
            // a shared file without parents looks up the root as it loads: that lookup refused, the load fails
            var shared = service.GetFileById(Server.AddShared(TestUtil.Unique("shared.txt"), "text/plain", new byte[1]).Id);
            await Assert.ThrowsAsync<CloudRateLimitException>(() => shared.Load().Within());
        }
        finally { Server.RequestsPerSecond = int.MaxValue; }

        // A 1-byte limit leaves no room, so the upload is refused. The limit then goes back to 15
        // GiB, which is 15L << 30 bytes.
        Server.StorageLimit = 1;
        try { await Assert.ThrowsAsync<CloudNoEnoughSpaceException>(() => folder.Write("full.txt", "too much").Within()); }
        finally { Server.StorageLimit = 15L << 30; }
    }
}

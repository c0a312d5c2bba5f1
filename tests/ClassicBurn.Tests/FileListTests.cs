using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaneMex.DataSourceFactory;
using Xunit;

namespace ClassicBurn.Tests
{
    /// <summary>A drive's compilation saved and loaded again through FileListDataMgr, as DeviceListMgr and MainWindow use it.</summary>
    [Collection("ClassicBurn")]
    public class FileListTests : IDisposable
    {
        private readonly SourceFolder source = new SourceFolder();

        public FileListTests()
        {
            // the app's data folder (LocalApplicationData under Mono) goes into the test's own folder
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(source.Top, "AppData"));
        }

        public void Dispose()
        {
            source.Dispose();
        }

        [Fact]
        public void ASavedCompilationLoadsWithItsNamesAndInvalidNamesAndWithoutFilesGoneSince()
        {
            DirectoryInfoItem volume = new DirectoryInfoItem("Volume", SourceFolder.MaxName);
            volume.AddFolders(new List<DirectoryInfo> { new DirectoryInfo(source.Root) }, false, null);
            // A renamed display name has to survive the save while the full name keeps the source
            // path.
            volume.FileSystemInfoItemList[0].DisplayFileName = "Renamed";
            FileListDataMgr mgr = FileListDataMgr.GetFileListDataMgrInstance();
            // A Guid drive name keeps this list apart from those of other tests and runs.
            string drive = Guid.NewGuid().ToString("N");
            Assert.True(mgr.SaveFileListAsXmlDocForDevices(drive, volume, true, FileListDataMgr.OPERATION_ADD));
            // Removed after saving, so the load has to drop it. Docs then holds only LongName.
            File.Delete(source.PathOf("Docs", "a.txt"));

            // the app's Windows paths hold backslashes, which XmlDocument.Load reads as a URI under Mono: load a copy
            string list = Path.Combine(source.Top, "list.xml");
            File.Copy(mgr.GetFileListXmlNameAsDriverPath(drive), list);
            DirectoryInfoItem loaded = mgr.LoadFileListFromXML(list, SourceFolder.MaxName);

            Assert.Equal("Volume", loaded.DisplayFileName);
            DirectoryInfoItem folder = (DirectoryInfoItem)loaded.FileSystemInfoItemList.Single();
            Assert.Equal("Renamed", folder.DisplayFileName);
            // The rename changes only the display name. The full name is still the source folder.
            Assert.Equal(source.Root, folder.FileFullName);
            Assert.Equal(new[] { "Docs", "b.txt" }, folder.FileSystemInfoItemList.Select(i => i.DisplayFileName));
            Assert.Equal(new[] { SourceFolder.LongName }, folder.FileSystemInfoItemList[0].FileSystemInfoItemList.Select(i => i.DisplayFileName));
            // The count of invalid names survives the reload: one, the long name.
            Assert.Equal(1, folder.InvalidNameFileCount);

            // a removal list keeps what isn't on disk, such as an item of the medium
            DirectoryInfoItem removals = new DirectoryInfoItem("Volume", SourceFolder.MaxName);
            // "\track.cda" is not on disk. A removal list has to keep it anyway.
            removals.FileSystemInfoItemList.Add(new FileInfoItem("track.cda", SourceFolder.MaxName) { FileFullName = @"\track.cda" });
            Assert.True(mgr.SaveFileListAsXmlDocForDevices(drive, removals, true, FileListDataMgr.OPERATION_REMOVE));
            string removeList = Path.Combine(source.Top, "remove.xml");
            File.Copy(mgr.GetFileRemoveListXmlNameAsDriverPath(drive), removeList);
            // Loading with OPERATION_REMOVE keeps the entry although nothing is on disk behind it.
            DirectoryInfoItem removed = mgr.LoadFileListFromXML(removeList, SourceFolder.MaxName, FileListDataMgr.OPERATION_REMOVE);
            Assert.Equal(new[] { "track.cda" }, removed.FileSystemInfoItemList.Select(i => i.DisplayFileName));
        }
    }
}

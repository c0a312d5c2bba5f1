using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaneMex.DataSourceFactory;
using Xunit;

namespace ClassicBurn.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another. These share static counters,
    /// environment variables and the vendor file beside the program.
    /// </summary>
    [Collection("ClassicBurn")]
    public class CompilationTreeTests : System.IDisposable
    {
        private readonly SourceFolder source = new SourceFolder();

        public void Dispose()
        {
            source.Dispose();
        }

        [Fact]
        public void AddFolderScansItsTreeWithCountsSizesAndInvalidNames()
        {
            DirectoryInfoItem volume = new DirectoryInfoItem("Volume", SourceFolder.MaxName);
            // CurrentFileCount is static and counts across tests, so only the difference is
            // checked.
            int scanned = DirectoryInfoItem.CurrentFileCount;
            volume.JudgeStart(1, false);
            volume.AddFolders(new List<DirectoryInfo> { new DirectoryInfo(source.Root) }, false, null);
            volume.UpdateContainerSize();

            // The three files are a.txt, the long name and b.txt.
            Assert.Equal(3, DirectoryInfoItem.CurrentFileCount - scanned);
            // 3 + 5 + 2 bytes.
            Assert.Equal(10, volume.GetTotalSize());
            Assert.Equal(3, volume.ContainerFileCount);
            // The two folders are Source itself and Docs.
            Assert.Equal(2, volume.ContainerFolderCount);
            DirectoryInfoItem folder = (DirectoryInfoItem)volume.FileSystemInfoItemList.Single();
            Assert.Equal(source.Root, folder.SourceFilePath);
            // The only invalid name is LongName: 19 characters against a limit of 12.
            Assert.Equal(1, folder.InvalidNameFileCount);
            Assert.Equal(1, volume.InvalidFileCountDifference);

            // Docs comes before b.txt, as the saved list in FileListTests also shows.
            DirectoryInfoItem docs = (DirectoryInfoItem)folder.FileSystemInfoItemList[0];
            FileSystemInfoItem tooLong = docs.FileSystemInfoItemList.Single(i => i.DisplayFileName == SourceFolder.LongName);
            Assert.Same(docs, tooLong.ParentDirectory);
            // The full name is the path and the name put together with no separator added, so
            // SourceFilePath ends with one.
            Assert.Equal(tooLong.FileFullName, tooLong.SourceFilePath + tooLong.SourceFileName);
            Assert.True(tooLong.IsInvalidFileType);
            tooLong.DisplayFileName = "short.txt";
            // A name within the limit gives one invalid name fewer.
            Assert.Equal(-1, tooLong.InvalidFileCountDifference);
        }

        [Fact]
        public void AFileIsAddedOnceAndAQuietClashKeepsTheCompilationsItem()
        {
            DirectoryInfoItem volume = new DirectoryInfoItem("Volume", SourceFolder.MaxName);
            FileInfo b = new FileInfo(source.PathOf("b.txt"));
            volume.JudgeStart(2, false);
            // The same file given twice yields a single item, as the assertion at the end checks.
            volume.AddFiles(new List<FileInfo> { b, b }, false, null);

            File.WriteAllText(source.PathOf("Docs", "b.txt"), "on the disc");
            volume.JudgeStart(1, true);
            // Docs\b.txt has the same name as b.txt. With the flag set, the clash keeps the item
            // already in the compilation.
            volume.AddFiles(new List<FileInfo> { new FileInfo(source.PathOf("Docs", "b.txt")) }, true, null);

            Assert.Equal(b.FullName, volume.FileSystemInfoItemList.Single().FileFullName);
        }

        [Fact]
        public void ADriveWithoutAReadableDiscAddsNothingAndAFileOffDiskHasNoSize()
        {
            // MainWindow sizes a selected drive's content; a drive that isn't ready throws an IOException, as a
            // folder that doesn't exist does here
            DirectoryInfoItem drive = new DirectoryInfoItem(new DirectoryInfo(source.PathOf("no-disc")), SourceFolder.MaxName);
            Assert.Empty(drive.FileSystemInfoItemList);
            Assert.Equal(0, drive.GetTotalSize());

            // an item removed from the medium, or an archive entry, known by its name only
            FileInfoItem removed = new FileInfoItem(new FileInfo(source.PathOf("removed.iso")), SourceFolder.MaxName);
            Assert.Equal("removed.iso", removed.DisplayFileName);
            // The file is not on disk, so its size is 0.
            Assert.Equal(0, removed.FileSize);
            Assert.Equal(".iso", removed.FileExtension);
        }
    }
}

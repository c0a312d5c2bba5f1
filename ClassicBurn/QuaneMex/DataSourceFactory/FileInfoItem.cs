using System.IO;

namespace QuaneMex.DataSourceFactory
{
    /// <summary>A file of a compilation.</summary>
    public class FileInfoItem : FileSystemInfoItem
    {
        /// <summary>
        /// A file on disk, or one known by its name only (an item removed from the medium, an archive entry): such a
        /// file has no size here. Throws as FileInfo does for a name it can't take.
        /// </summary>
        public FileInfoItem(FileInfo info, int fileNameMaxLength)
            : base(info, fileNameMaxLength)
        {
            SourceFilePath = info.DirectoryName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            FileSize = info.Exists ? info.Length : 0;
            FileExtension = info.Extension;
        }

        /// <summary>A file known by its name only (removal lists, archive entries).</summary>
        public FileInfoItem(string displayName, int fileNameMaxLength)
            : base(displayName, fileNameMaxLength)
        {
            FileExtension = Path.GetExtension(displayName);
        }

        /// <summary>The source's extension, with its dot.</summary>
        public string FileExtension { get; private set; }
    }
}

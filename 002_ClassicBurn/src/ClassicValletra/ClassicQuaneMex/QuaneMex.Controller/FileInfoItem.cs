using System.IO;

namespace QuaneMex.DataSourceFactory
{
    /// <summary>A file of a compilation.</summary>
    public class FileInfoItem : FileSystemInfoItem
    {
        /// <summary>A file on disk; throws as FileInfo does when it can't be read.</summary>
        public FileInfoItem(FileInfo info, int fileNameMaxLength)
            : base(info, fileNameMaxLength)
        {
            SourceFilePath = info.DirectoryName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            FileSize = info.Length;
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

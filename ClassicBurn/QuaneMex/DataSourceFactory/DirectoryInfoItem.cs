using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ClassicQuaneMex;

namespace QuaneMex.DataSourceFactory
{
    /// <summary>
    /// A folder of a compilation, or its volume: the tree below it with its counts, sizes and invalid names, and the
    /// handling of name clashes when items are added.
    /// </summary>
    public class DirectoryInfoItem : FileSystemInfoItem
    {
        /// <summary>Progress of an add: the files to scan, and the files scanned so far.</summary>
        public static int TotalFileCount;
        public static int CurrentFileCount;

        private int judgeCount;
        private bool judgeQuiet;
        private int? judgeAnswer;

        /// <summary>An empty folder or volume.</summary>
        public DirectoryInfoItem(string displayName, int fileNameMaxLength)
            : base(displayName, fileNameMaxLength)
        {
            FileSystemInfoItemList = new FileSystemInfoItems();
            InvalidNameFileCount = IsInvalidName ? 1 : 0;
        }

        /// <summary>A folder on disk with everything below it; counts each file in CurrentFileCount.</summary>
        public DirectoryInfoItem(DirectoryInfo info, int fileNameMaxLength)
            : base(info, fileNameMaxLength)
        {
            SourceFilePath = info.FullName;
            FileSystemInfoItemList = new FileSystemInfoItems();
            InvalidNameFileCount = IsInvalidName ? 1 : 0;
            try
            {
                foreach (DirectoryInfo folder in info.GetDirectories())
                    InvalidNameFileCount += Attach(new DirectoryInfoItem(folder, fileNameMaxLength));
                foreach (FileInfo file in info.GetFiles())
                {
                    ++CurrentFileCount;
                    InvalidNameFileCount += Attach(new FileInfoItem(file, fileNameMaxLength));
                }
            }
            catch (UnauthorizedAccessException)
            {
                // a folder the user may not read is left empty
            }
            catch (IOException)
            {
                // so is a drive without a readable disc, or a folder gone since it was chosen
            }
            setInvalidFileType(InvalidNameFileCount > 0);
            UpdateContainerSize();
        }

        /// <summary>Invalid names in this subtree, its own name included.</summary>
        public long InvalidNameFileCount { get; set; }
        public bool IsAddedFileExistsChecked { get; set; }
        public int ContainerFileCount { get; private set; }
        public int ContainerFolderCount { get; private set; }

        private static long InvalidCount(FileSystemInfoItem item)
        {
            DirectoryInfoItem folder = item as DirectoryInfoItem;
            if (folder != null)
                return folder.InvalidNameFileCount;
            return item.IsInvalidName ? 1 : 0;
        }

        private long Attach(FileSystemInfoItem child)
        {
            child.ParentDirectory = this;
            FileSystemInfoItemList.Add(child);
            if (!(child is DirectoryInfoItem))
                child.setInvalidFileType(child.IsInvalidName);
            return InvalidCount(child);
        }

        public void GetFileAndFolderCount(out int fileCount, out int folderCount)
        {
            fileCount = folderCount = 0;
            foreach (FileSystemInfoItem item in FileSystemInfoItemList)
            {
                DirectoryInfoItem folder = item as DirectoryInfoItem;
                if (folder == null)
                {
                    fileCount++;
                    continue;
                }
                int files, folders;
                folder.GetFileAndFolderCount(out files, out folders);
                fileCount += files;
                folderCount += folders + 1;
            }
        }

        /// <summary>Bytes of all files below.</summary>
        public long GetTotalSize()
        {
            long size = 0;
            foreach (FileSystemInfoItem item in FileSystemInfoItemList)
            {
                DirectoryInfoItem folder = item as DirectoryInfoItem;
                size += folder != null ? folder.GetTotalSize() : item.FileSize;
            }
            return size;
        }

        public void UpdateContainerSize()
        {
            int files, folders;
            GetFileAndFolderCount(out files, out folders);
            ContainerFileCount = files;
            ContainerFolderCount = folders;
            OnPropertyChanged("ContainerFileCount");
            OnPropertyChanged("ContainerFolderCount");
        }

        /// <summary>
        /// Starts adding count items. When quiet, a name clash keeps the item already in the list without asking;
        /// otherwise the user is asked, and an answer given for all holds until the next start.
        /// </summary>
        public void JudgeStart(int count, bool quiet)
        {
            judgeCount = count;
            judgeQuiet = quiet;
            judgeAnswer = null;
        }

        /// <summary>
        /// True when the item is not to be added: its source is in this folder already, or an item of the same name
        /// stays (quiet, or the user keeps it). When the user replaces the item in the list, it is taken out here, and
        /// if it came from the medium's archive it goes to removeList.
        /// </summary>
        public bool JudgeIsAlreadyInList(FileSystemInfoItem item, bool quiet, DirectoryInfoItem removeList)
        {
            FileSystemInfoItem existing = FileSystemInfoItemList.FirstOrDefault(i => string.Equals(i.DisplayFileName, item.DisplayFileName, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
                return false;
            if (quiet || judgeQuiet || existing.FileFullName == item.FileFullName)
                return true;
            int answer = judgeAnswer ?? AskReplace(existing, item is DirectoryInfoItem, judgeCount);
            if ((answer & RBMessageBox.MB_ALWAYS) != 0)
                judgeAnswer = answer;
            if ((answer & RBMessageBox.MB_YES) == 0)
                return true;
            FileSystemInfoItemList.Remove(existing);
            InvalidFileCountDifference -= InvalidCount(existing);
            if (existing.IsEncryptedFile)
                RecordRemoved(removeList, existing);
            return false;
        }

        /// <summary>
        /// A plain item and an archive item of the same name: true when the plain item is to go, false when the
        /// archive item is. The user chooses; quiet, the plain item of the compilation wins.
        /// </summary>
        public bool MergeFileNodeWithDiffrentEncryptedMode(FileSystemInfoItem plain, FileSystemInfoItem encrypted, bool quiet)
        {
            if (quiet)
                return false;
            return (AskReplace(encrypted, encrypted is DirectoryInfoItem, 1) & RBMessageBox.MB_YES) == 0;
        }

        private static int AskReplace(FileSystemInfoItem existing, bool isDirectory, int count)
        {
            RBMessageBox box = new RBMessageBox(existing.DisplayFileName, isDirectory, existing.SmallIcon, count);
            box.Owner = Application.Current.MainWindow;
            box.ShowDialog();
            return box.Value;
        }

        /// <summary>
        /// Puts an archive item into a removal tree, one folder for each part of its archive path, as the removal
        /// lists are kept.
        /// </summary>
        private static void RecordRemoved(DirectoryInfoItem removeList, FileSystemInfoItem item)
        {
            string[] parts = item.FileFullName.Split('\\');
            DirectoryInfoItem folder = removeList;
            string path = null;
            for (int i = 1; i < parts.Length - 1; i++)
            {
                path += "\\" + parts[i];
                DirectoryInfoItem next = folder.FileSystemInfoItemList.OfType<DirectoryInfoItem>().FirstOrDefault(d => d.FileFullName == path);
                if (next == null)
                {
                    next = new DirectoryInfoItem(parts[i], removeList.FileNameMaxLength) { FileFullName = path };
                    folder.Attach(next);
                }
                folder = next;
            }
            FileSystemInfoItem entry = item is DirectoryInfoItem
                ? (FileSystemInfoItem)new DirectoryInfoItem(item.DisplayFileName, removeList.FileNameMaxLength)
                : new FileInfoItem(item.DisplayFileName, removeList.FileNameMaxLength);
            entry.FileFullName = item.FileFullName;
            folder.Attach(entry);
        }

        /// <summary>Adds files; the change in invalid names is left in InvalidFileCountDifference for the caller.</summary>
        public void AddFiles(List<FileInfo> files, bool quiet, DirectoryInfoItem removeList)
        {
            foreach (FileInfo file in files)
                Add(new FileInfoItem(file, FileNameMaxLength), quiet, removeList);
        }

        /// <summary>Adds folders with everything below them, as AddFiles.</summary>
        public void AddFolders(List<DirectoryInfo> folders, bool quiet, DirectoryInfoItem removeList)
        {
            foreach (DirectoryInfo folder in folders)
                Add(new DirectoryInfoItem(folder, FileNameMaxLength), quiet, removeList);
        }

        private void Add(FileSystemInfoItem item, bool quiet, DirectoryInfoItem removeList)
        {
            if (!JudgeIsAlreadyInList(item, quiet, removeList))
                InvalidFileCountDifference += Attach(item);
        }
    }
}

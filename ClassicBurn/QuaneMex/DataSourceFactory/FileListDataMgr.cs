/*
 * Stores, per drive path and per operation (Add or Remove), a tree of files and folders as an XML
 * file list in the jobdata folder, plus an index, jobfile.xml, mapping each drive and operation to
 * its list file. The single instance loads that index into two dictionaries when it is first
 * created. SaveFileListAsXmlDocForDevices writes a DirectoryInfoItem tree through
 * SaveFileListToXml and CreateSubFilesAndFolders, then records the list's name in the matching
 * dictionary and in the index. GetFileListAsDriverPath and LoadFileListFromXML do the reverse,
 * rebuilding the tree and counting invalid names. The oneDriverMode and currentVolume fields are
 * set by each save and read by IsMediaData during that save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Collections.ObjectModel;
using QuaneMex.Windows.Interop;
using System.Windows.Interop;


namespace QuaneMex.DataSourceFactory
{
    /// <summary>
    /// Instances come only from GetFileListDataMgrInstance, since the constructor is private.
    /// </summary>
    public class FileListDataMgr
    {
        //私のXml関連

        private const string driverPathName = "DriverPath";
        /// <summary>
        /// Carries a separator at both ends, so it is appended directly to GetAppDataPath(), which
        /// ends without one, and file names are appended directly to it.
        /// </summary>
        private const string jobDirectPath = @"\jobdata\";
        private const string jobFileName = @"jobfile.xml";

        /// <summary>
        /// USB mode uses this fixed limit; disc drives get theirs from Util.GetFileNameMaxLength.
        /// </summary>
        private const int FILE_NAME_LENGTH_USB_DEFAULT = 200;


        private const string FILELIST_ROOTNODE = "FileList";
        private const string FILELIST_VOLUMENODE = "Volume";
        private const string FILELIST_FOLDERNODE = "Folder";
        private const string FILELIST_FILENODE = "File";

        private const string FILELISTATTR_SOURCENAME = "SourcePath";
        private const string FILELISTATTR_DISPLAYNAME = "DisplayName";
        private const string FILELISTATTR_VOLUME_SPACE = "xml:space";
        private const string FILELISTATTR_VOLUME_SPACE_DEFAULT = "preserve";

        private const string JOBFILE_ROOTNODE = "Root";
        private const string JOBFILE_DRIVERPATHNODE = "DriverPath";
        private const string JOBFILE_DRIVERPATHATTR_DRIVERNAME = "Name";
        private const string JOBFILE_DRIVERPATHELE_FILELISTXMLFULLNAMENODE = "SourcePath";

        /// <summary>
        /// The Operation child lets one drive have both an Add and a Remove entry in the index.
        /// </summary>
        private const string JOBFILE_DRIVERPATHELE_OPERATION = "Operation";

        /// <summary>
        /// Written only for Add entries, as Yes or No.
        /// </summary>
        private const string JOBFILE_DRIVERPATHELE_ADDEDFILEEXISTSCHECKED = "AddedFileExistsChecked";

        public const string OPERATION_ADD = "Add";
        public const string OPERATION_REMOVE = "Remove";
        public const string EXISTSCHECKED_YES = "Yes";
        public const string EXISTSCHECKED_NO = "No";

        /// <summary>
        /// Created on the first call to GetFileListDataMgrInstance and reused after that.
        /// </summary>
        static FileListDataMgr fileListDataMgrInstance;
        /// <summary>
        /// Both are set by SaveFileListAsXmlDocForDevices just before it writes, and read by
        /// IsMediaData while that write runs.
        /// </summary>
        bool oneDriverMode;
        string currentVolume;
        /// <summary>
        /// Map a drive path to its full list-file path, one dictionary per operation; the
        /// constructor fills them from jobfile.xml, keeping the first entry for a drive, and each
        /// new save adds to them.
        /// </summary>
        Dictionary<string, string> _fileListxmlNamesDic;
        Dictionary<string, string> _fileRemoveListxmlNamesDic;


        private FileListDataMgr()
        {
            LoadFileListXMLNames();
        }

        public static FileListDataMgr GetFileListDataMgrInstance()
        {
            if (fileListDataMgrInstance == null)
            {
                fileListDataMgrInstance = new FileListDataMgr();
            }
            return fileListDataMgrInstance;
        }



        /// <summary>
        /// Returns true when the list file is written and any index update succeeds; returns false
        /// when itemDir is null, the list cannot be written or the index save fails.
        /// </summary>
        public bool SaveFileListAsXmlDocForDevices(string deviceDriverPath, DirectoryInfoItem itemDir, bool oneDriverMode, string Operation)
        {
            string fileListXmlFullName = string.Empty;

            if (Operation == OPERATION_ADD)
            {
                // A drive that already has a list reuses its file name, so later saves overwrite
                // the same file rather than adding new ones.
                fileListXmlFullName = GetFileListXmlNameAsDriverPath(deviceDriverPath);
                if (fileListXmlFullName == null)
                {
                    // With no list yet, the name is the drive path plus a 14-digit timestamp, e.g.
                    // drive E gives E, the digits and .xml in the jobdata folder; removal lists
                    // end in Remove.xml. Any Operation other than Add or Remove leaves the name
                    // empty.
                    string xmlFile = deviceDriverPath + DateTime.Now.ToString("yyyyMMddhhmmss") + ".xml";
                    fileListXmlFullName = Util.GetAppDataPath() + jobDirectPath + xmlFile;
                }
            }
            else if (Operation == OPERATION_REMOVE)
            {
                fileListXmlFullName = GetFileRemoveListXmlNameAsDriverPath(deviceDriverPath);
                if (fileListXmlFullName == null)
                {
                    string xmlFile = deviceDriverPath + DateTime.Now.ToString("yyyyMMddhhmmss") + "Remove.xml";
                    fileListXmlFullName = Util.GetAppDataPath() + jobDirectPath + xmlFile;
                }
            }

            if (itemDir != null)
            {
                this.oneDriverMode = oneDriverMode;
                this.currentVolume = deviceDriverPath;
                // The caller's item is changed in place: its display name is cut to its first 16
                // characters before it is written.
                if (itemDir.DisplayFileName.Length > 16)
                {
                    itemDir.DisplayFileName = itemDir.DisplayFileName.Substring(0, 16);
                }

                bool result = SaveFileListToXml(fileListXmlFullName, itemDir, Operation);
                if (result == true)
                {
                    if (Operation == OPERATION_ADD)
                    {
                        //作成すると、辞書に登録する
                        if (this._fileListxmlNamesDic != null)
                        {
                            // The dictionary keeps the first name for a drive, but the index is
                            // rewritten on every successful Add save, replacing the entry for the
                            // same drive and operation.
                            if (!_fileListxmlNamesDic.ContainsKey(deviceDriverPath))
                            {
                                _fileListxmlNamesDic.Add(deviceDriverPath, fileListXmlFullName);
                            }
                            return SaveFileListXmlName(deviceDriverPath, fileListXmlFullName, Operation, itemDir.IsAddedFileExistsChecked);
                        }
                    }
                    else if (Operation == OPERATION_REMOVE)
                    {
                        // For Remove, the index is updated only when the drive is new to the
                        // remove dictionary; later saves just overwrite the list file and return
                        // true.
                        if (this._fileRemoveListxmlNamesDic != null && !_fileRemoveListxmlNamesDic.ContainsKey(deviceDriverPath))
                        {
                            _fileRemoveListxmlNamesDic.Add(deviceDriverPath, fileListXmlFullName);
                            return SaveFileListXmlName(deviceDriverPath, fileListXmlFullName, Operation);
                        }
                    }
                    return true;    // done successfully - save complete for CD/DVD volume
                }
            }
            return false; // save failed due to an error - error condition!
        }

        /// <summary>
        /// Under /jobdataのファイルの名前を保存する
        /// </summary>
        /// <param name="deviceDriverPath"></param>
        /// <param name="fileListXmlFullName"></param>
        /// <returns></returns>
        private bool SaveFileListXmlName(string deviceDriverPath, string fileListXmlFullName, string Operation, bool isAddedFileExistsChecked = false)
        {
            // When jobfile.xml is missing or cannot be parsed, a new document with an empty Root
            // is used, so a corrupt index is replaced by one holding only this entry.
            XmlDocument jobFile = this.LoadJobFileDoc();

            if (jobFile == null)
            {
                jobFile = this.CreateJobFileDoc();
            }

            try
            {
                // The new DriverPath element holds Name, SourcePath and Operation children, plus
                // AddedFileExistsChecked for Add, e.g. Name E, the list path, Add and Yes.
                XmlElement newElement = jobFile.CreateElement(driverPathName);

                //driverName
                XmlElement driverPathEle = jobFile.CreateElement(JOBFILE_DRIVERPATHATTR_DRIVERNAME);
                driverPathEle.InnerText = deviceDriverPath;
                newElement.AppendChild(driverPathEle);

                //fileListXmlFullName
                XmlElement fileListXmlFullNameEle = jobFile.CreateElement(JOBFILE_DRIVERPATHELE_FILELISTXMLFULLNAMENODE);
                fileListXmlFullNameEle.InnerText = fileListXmlFullName;
                newElement.AppendChild(fileListXmlFullNameEle);

                //Operation
                XmlElement operationEle = jobFile.CreateElement(JOBFILE_DRIVERPATHELE_OPERATION);
                operationEle.InnerText = Operation;
                newElement.AppendChild(operationEle);

                if (Operation == OPERATION_ADD)
                {
                    //AddedFileExistsChecked
                    XmlElement addedFileExistsCheckedEle = jobFile.CreateElement(JOBFILE_DRIVERPATHELE_ADDEDFILEEXISTSCHECKED);
                    addedFileExistsCheckedEle.InnerText = isAddedFileExistsChecked ? EXISTSCHECKED_YES : EXISTSCHECKED_NO;
                    newElement.AppendChild(addedFileExistsCheckedEle);
                }

                //FileList.xmlがだけ存在する時、新規に生成したパスをXMLの中に保存する
                bool isExist = false;
                XmlElement root = jobFile.DocumentElement;
                if (root != null)
                {
                    // An existing entry that lacks its Name or Operation child makes
                    // SelectSingleNode return null, which throws here; the catch then returns
                    // false and nothing is saved.
                    XmlNodeList driverPathNodes = root.GetElementsByTagName(driverPathName);
                    foreach (XmlNode driverPathNode in driverPathNodes)
                    {
                        string driverName = driverPathNode.SelectSingleNode(JOBFILE_DRIVERPATHATTR_DRIVERNAME).InnerText;
                        string operation = driverPathNode.SelectSingleNode(JOBFILE_DRIVERPATHELE_OPERATION).InnerText;

                        //ドライブとOperationが同じ場合
                        if (driverName == deviceDriverPath && operation == Operation)
                        {
                            //置き換える
                            jobFile.DocumentElement.ReplaceChild(newElement, driverPathNode);
                            // Breaking at once means only the first match is replaced, and the
                            // loop does not walk on through the node list that the replace just
                            // changed.
                            isExist = true;
                            break;
                        }
                    }
                }

                if (!isExist)
                {
                    jobFile.DocumentElement.AppendChild(newElement);
                }

                // The save can find its folder because LoadJobFileDoc, called at the top, creates
                // the jobdata folder if it is missing.
                jobFile.Save(Util.GetAppDataPath() + jobDirectPath + jobFileName);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a fresh document on each call and saves it over any file of that name; any
        /// exception, including one from a null volumeItemDir, makes it return false.
        /// </summary>
        public bool SaveFileListToXml(string fileListXmlFullName, DirectoryInfoItem volumeItemDir, string Operation)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                XmlElement rootElement = xmlDoc.CreateElement(FILELIST_ROOTNODE);
                XmlElement volumeElement = xmlDoc.CreateElement(FILELIST_VOLUMENODE);

                XmlElement sourceNameEle = xmlDoc.CreateElement(FILELISTATTR_SOURCENAME);
                XmlElement displayNameEle = xmlDoc.CreateElement(FILELISTATTR_DISPLAYNAME);

                sourceNameEle.InnerText = volumeItemDir.SourceFileName;
                displayNameEle.InnerText = volumeItemDir.DisplayFileName;

                displayNameEle.SetAttribute(FILELISTATTR_VOLUME_SPACE, FILELISTATTR_VOLUME_SPACE_DEFAULT);  // xml:space="preserve"

                // The volume's children are written before its own SourcePath and DisplayName;
                // loading finds those two by name, so their position does not matter.
                volumeElement = CreateSubFilesAndFolders(xmlDoc, volumeElement, volumeItemDir.FileSystemInfoItemList, Operation);


                volumeElement.AppendChild(sourceNameEle);
                volumeElement.AppendChild(displayNameEle);

                rootElement.AppendChild(volumeElement);

                xmlDoc.AppendChild(rootElement);
                xmlDoc.Save(fileListXmlFullName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tells CreateSubFilesAndFolders which items to leave out of an Add list; true means skip.
        /// </summary>
        private bool IsMediaData(FileSystemInfoItem item)
        {
            // Null items, empty paths and paths with a single leading backslash are skipped; a UNC
            // path such as \\server\share goes on to the checks below.
            if (item == null || item.FileFullName == null || item.FileFullName == string.Empty || 
                (item.FileFullName.Length > 1 && item.FileFullName[0] == '\\' && item.FileFullName[1] != '\\'))
            {
                return true;
            }

            //混合モード
            if (this.oneDriverMode)
            {
                return false;
            }

            // Outside one-drive mode an item is skipped when its path starts with currentVolume,
            // compared case-sensitively: with currentVolume E, E:\a.txt is skipped and C:\a.txt is
            // kept.
            for (int i = 0; i < currentVolume.Length; i++)
            {
                if (currentVolume[i] != item.FileFullName[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Recurses through the tree, appending a Folder element (with its own children nested
        /// first) or a File element for each item, and returns the element it was given.
        /// </summary>
        private XmlElement CreateSubFilesAndFolders(XmlDocument xmlDoc, XmlElement currentElement, FileSystemInfoItems fileSystemInfoItemList, string Operation)
        {
            foreach (FileSystemInfoItem subItem in fileSystemInfoItemList)
            {
                //items that have been removed before e.g. media files need to be skipped
                if (Operation == FileListDataMgr.OPERATION_ADD && IsMediaData(subItem))
                {
                    continue;
                }

                // Items that are neither DirectoryInfoItem nor FileInfoItem are not written.
                if (subItem is DirectoryInfoItem)
                {
                    XmlElement folderElement = xmlDoc.CreateElement(FILELIST_FOLDERNODE);
                    XmlElement displayName = xmlDoc.CreateElement(FILELISTATTR_DISPLAYNAME);
                    XmlElement sourceName = xmlDoc.CreateElement(FILELISTATTR_SOURCENAME);

                    displayName.InnerText = subItem.DisplayFileName;
                    sourceName.InnerText = subItem.FileFullName;

                    folderElement = CreateSubFilesAndFolders(xmlDoc, folderElement, subItem.FileSystemInfoItemList, Operation);

                    folderElement.AppendChild(displayName);
                    folderElement.AppendChild(sourceName);
                    currentElement.AppendChild(folderElement);
                }
                else if (subItem is FileInfoItem)
                {
                    XmlElement fileElement = xmlDoc.CreateElement(FILELIST_FILENODE);
                    XmlElement displayName = xmlDoc.CreateElement(FILELISTATTR_DISPLAYNAME);
                    XmlElement sourceName = xmlDoc.CreateElement(FILELISTATTR_SOURCENAME);

                    displayName.InnerText = subItem.DisplayFileName;
                    sourceName.InnerText = subItem.FileFullName;

                    fileElement.AppendChild(displayName);
                    fileElement.AppendChild(sourceName);
                    currentElement.AppendChild(fileElement);
                }
            }
            return currentElement;
        }



        /// <summary>
        /// Any operation other than Add reads the Remove list. Without a saved list, an empty root
        /// is returned: for USB it is named after the drive path, and for discs it gets the default
        /// volume name and the drive's icon.
        /// </summary>
        public DirectoryInfoItem GetFileListAsDriverPath(string deviceDriverPath, bool USBMode = false, string operation = FileListDataMgr.OPERATION_ADD)
        {
            string fileListXmlFullName = string.Empty;

            if (operation == FileListDataMgr.OPERATION_ADD)
            {
                fileListXmlFullName = GetFileListXmlNameAsDriverPath(deviceDriverPath);
            }
            else
            {
                fileListXmlFullName = GetFileRemoveListXmlNameAsDriverPath(deviceDriverPath);
            }


            // Worked out before checking for a list, since both the loaded tree and the empty root
            // need it.
            int fileNameMaxLength = USBMode ? FILE_NAME_LENGTH_USB_DEFAULT : Util.GetFileNameMaxLength(deviceDriverPath);

            if (fileListXmlFullName != null)
            {
                // No drivePath is passed, so the stored paths are used as saved.
                return LoadFileListFromXML(fileListXmlFullName, fileNameMaxLength, operation);
            }
            else if (USBMode)
            {
                return new DirectoryInfoItem(deviceDriverPath, fileNameMaxLength)
                {
                    DisplayFileName = deviceDriverPath,
                    InvalidFileCountDifference = 0
                };
            }
            else
            {
                return new DirectoryInfoItem(ClassicQuaneMex.MainWindow.GetDefaultVolumeName(), fileNameMaxLength)
                {
                    SmallIcon = Util.GetBitmapSourceAsFileFullName(deviceDriverPath + ":")
                };
            }
        }

        /// <summary>
        /// 辞書の中に、DrivePathのXMLファイルの名前が存在するかを見る
        /// </summary>
        /// <param name="deviceDriverPath"></param>
        /// <returns></returns>
        public string GetFileListXmlNameAsDriverPath(string deviceDriverPath)
        {
            string fileListXmlFullName;

            //辞書から名前を探す
            if (this._fileListxmlNamesDic != null && this._fileListxmlNamesDic.ContainsKey(deviceDriverPath))
            {
                if (this._fileListxmlNamesDic.TryGetValue(deviceDriverPath, out fileListXmlFullName))
                {
                    return this._fileListxmlNamesDic[deviceDriverPath];
                }
            }
            // A null result is the signal, checked by both the save and load paths, that the drive
            // has no Add list yet.
            return null;
        }

        public string GetFileRemoveListXmlNameAsDriverPath(string deviceDriverPath)
        {
            string fileListXmlFullName;

            //辞書から名前を探す
            if (this._fileRemoveListxmlNamesDic != null && this._fileRemoveListxmlNamesDic.ContainsKey(deviceDriverPath))
            {
                if (this._fileRemoveListxmlNamesDic.TryGetValue(deviceDriverPath, out fileListXmlFullName))
                {
                    return fileListXmlFullName;
                }
            }
            return null;
        }


        /// <summary>
        /// Returns null when the file is missing or cannot be parsed, and returns a null item when
        /// the document has no root or does not hold exactly one Volume element.
        /// </summary>
        public DirectoryInfoItem LoadFileListFromXML(string fileListXmlFullName, int fileNameMaxLength, string operation = FileListDataMgr.OPERATION_ADD, string drivePath = null)
        {
            XmlDocument xmlDoc = LoadXmlDocAsFileFullName(fileListXmlFullName);

            if (xmlDoc != null)
            {
                DirectoryInfoItem rootItemDir = null;
                XmlElement rootElement = xmlDoc.DocumentElement;

                if (rootElement != null)
                {
                    XmlNodeList volumeNodeList = rootElement.GetElementsByTagName(FILELIST_VOLUMENODE);
                    if (volumeNodeList.Count == 1)
                    {
                        XmlElement volumeElement = (XmlElement)volumeNodeList[0];
                        XmlNode sourceNameNode = volumeElement.SelectSingleNode(FILELISTATTR_SOURCENAME);
                        XmlNode displayNameNode = volumeElement.SelectSingleNode(FILELISTATTR_DISPLAYNAME);

                        string sourceName = sourceNameNode.InnerText;
                        string displayName = displayNameNode.InnerText;

                        // The volume's own SourcePath is kept as stored; only the children's paths
                        // are rebased onto drivePath.
                        rootItemDir = new DirectoryInfoItem(sourceName, fileNameMaxLength);
                        rootItemDir.DisplayFileName = displayName;

                        rootItemDir.InvalidFileCountDifference = 0;
                        rootItemDir.FileSystemInfoItemList = LoadFilesAndFoldersAsXmlElement(volumeElement, rootItemDir, operation, drivePath);

                        // For Add, top-level entries that are null or whose path is no longer a
                        // file or folder are removed; i advances only when an entry stays, because
                        // Remove shifts the next entry into slot i. Example: with [a missing, b],
                        // a is removed and b is then checked at index 0.
                        for (int i = 0; i < rootItemDir.FileSystemInfoItemList.Count; )
                        {
                            var fileSystemInfoItem = rootItemDir.FileSystemInfoItemList[i];
                            if (fileSystemInfoItem == null || (operation == FileListDataMgr.OPERATION_ADD && !System.IO.File.Exists(fileSystemInfoItem.FileFullName) && !System.IO.Directory.Exists(fileSystemInfoItem.FileFullName)))
                            {
                                rootItemDir.FileSystemInfoItemList.Remove(fileSystemInfoItem);
                                continue;
                            }
                            i++;
                        }
                    }
                }

                return rootItemDir;
            }
            return null;
        }

        /// <summary>
        /// Replaces the path's root with drivePath, a colon and a separator; a null path or
        /// drivePath returns the path unchanged. Example: D:\music\a.mp3 with drivePath F has root
        /// D:\ of length 3, giving F:\music\a.mp3.
        /// </summary>
        private string ReplaceDrive(string path, string drivePath)
        {
            if (drivePath == null || path == null)
            {
                return path;
            }

            var currentDrive = Path.GetPathRoot(path);

            path =
                drivePath +
                Path.VolumeSeparatorChar +
                Path.DirectorySeparatorChar +
                path.Substring(currentDrive.Length);

            return path;
        }


        /// <summary>
        /// Rebuilds one level of items from the Folder and File children of currentElement,
        /// recursing into folders, and then sets the parent's invalid-name count and flag from the
        /// result.
        /// </summary>
        private FileSystemInfoItems LoadFilesAndFoldersAsXmlElement(XmlElement currentElement, DirectoryInfoItem parent, string operation = FileListDataMgr.OPERATION_ADD, string drivePath = null)
        {
            FileSystemInfoItems fileSystemInfoItemList = new FileSystemInfoItems();

            XmlNodeList currentChildNodes = currentElement.ChildNodes;
            long invalidCount = 0;
            // Each child is cast to XmlElement, so this relies on the element-only content that
            // SaveFileListToXml writes; SourcePath and DisplayName children are skipped by the
            // name test.
            foreach (XmlElement childElement in currentChildNodes)
            {
                if (childElement.Name == FILELIST_FOLDERNODE || childElement.Name == FILELIST_FILENODE)
                {
                    XmlNode sourceNameNode = childElement.SelectSingleNode(FILELISTATTR_SOURCENAME);
                    XmlNode displayNameNode = childElement.SelectSingleNode(FILELISTATTR_DISPLAYNAME);

                    string sourceName = this.ReplaceDrive(sourceNameNode.InnerText, drivePath);
                    string displayName = displayNameNode.InnerText;
                    if (childElement.Name == FILELIST_FOLDERNODE)
                    {
                        DirectoryInfoItem item = null;
                        // Add entries are rebuilt only if the folder still exists, so a missing
                        // folder is dropped along with everything under it; Remove entries are
                        // rebuilt from the stored names without touching the disk; any other
                        // operation loads nothing.
                        if (operation == FileListDataMgr.OPERATION_ADD && Directory.Exists(sourceName))
                        {
                            System.IO.DirectoryInfo dirInfo = new DirectoryInfo(sourceName);
                            item = new DirectoryInfoItem(dirInfo, parent.FileNameMaxLength);
                            item.DisplayFileName = displayName;
                        }
                        else if (operation == FileListDataMgr.OPERATION_REMOVE)
                        {
                            item = new DirectoryInfoItem(displayName, parent.FileNameMaxLength);
                            item.FileFullName = sourceName;
                        }

                        if (item != null)
                        {
                            // Children are loaded first, so the folder's own InvalidNameFileCount
                            // is already set when it is added to invalidCount below.
                            item.FileSystemInfoItemList = LoadFilesAndFoldersAsXmlElement(childElement, item, operation, drivePath);
                            fileSystemInfoItemList.Add(item);
                            item.ParentDirectory = parent;

                            item.InvalidFileCountDifference = 0;
                            invalidCount += item.InvalidNameFileCount;
                        }
                    }
                    else if (childElement.Name == FILELIST_FILENODE)
                    {
                        FileInfoItem item = null;
                        if (operation == FileListDataMgr.OPERATION_ADD && File.Exists(sourceName))
                        {
                            FileInfo fileInfo = new FileInfo(sourceName);
                            item = new FileInfoItem(fileInfo, parent.FileNameMaxLength);
                            item.DisplayFileName = displayName;
                        }
                        else if (operation == FileListDataMgr.OPERATION_REMOVE)
                        {
                            item = new FileInfoItem(displayName, parent.FileNameMaxLength);
                            item.FileFullName = sourceName;
                        }

                        if (item != null)
                        {
                            item.ParentDirectory = parent;
                            item.InvalidFileCountDifference = 0;

                            // Each invalid file name adds one to the parent's count and marks the
                            // file.
                            if (item.IsInvalidName)
                            {
                                item.setInvalidFileType(true);
                                invalidCount++;
                            }
                            else
                            {
                                item.setInvalidFileType(false);
                            }
                            fileSystemInfoItemList.Add(item);
                        }
                    }
                }
            }


            // The parent counts itself once if its own name is invalid, plus every file and folder
            // total found below. Example: a valid parent holding one invalid file and an
            // invalid-named folder with two invalid files gets 1 + (1 + 2) = 4 and is flagged.
            parent.InvalidNameFileCount = (parent.IsInvalidName ? 1 : 0) + invalidCount;
            parent.setInvalidFileType(parent.InvalidNameFileCount > 0);

            return fileSystemInfoItemList;
        }

        /// <summary>
        /// 辞書リストにXmlの名前のリストを読む
        /// </summary>
        private void LoadFileListXMLNames()
        {
            // Created before the index is read, so a missing jobfile.xml leaves them empty, never
            // null.
            _fileListxmlNamesDic = new Dictionary<string, string>();
            _fileRemoveListxmlNamesDic = new Dictionary<string, string>();
            XmlDocument xmlDoc = this.LoadJobFileDoc();
            if (xmlDoc != null)
            {
                XmlElement rootElement = xmlDoc.DocumentElement;
                if (rootElement != null)
                {
                    //VolumeInfoNodeのリスト
                    XmlNodeList driverPathNodes = rootElement.GetElementsByTagName(driverPathName);
                    foreach (XmlNode driverPathNode in driverPathNodes)
                    {
                        string driverName = driverPathNode.SelectSingleNode(JOBFILE_DRIVERPATHATTR_DRIVERNAME).InnerText;
                        if (driverName != null)
                        {
                            string fileListXmlFullName = driverPathNode.SelectSingleNode(JOBFILE_DRIVERPATHELE_FILELISTXMLFULLNAMENODE).InnerText;

                            string operation = driverPathNode.SelectSingleNode(JOBFILE_DRIVERPATHELE_OPERATION).InnerText;

                            // Only the first entry per drive and operation is kept; entries with
                            // any other Operation value are ignored.
                            if (operation == OPERATION_ADD && !this._fileListxmlNamesDic.ContainsKey(driverName))
                            {
                                this._fileListxmlNamesDic.Add(driverName, fileListXmlFullName);
                            }
                            else if (operation == OPERATION_REMOVE && !this._fileRemoveListxmlNamesDic.ContainsKey(driverName))
                            {
                                this._fileRemoveListxmlNamesDic.Add(driverName, fileListXmlFullName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ジョブファイルをロードする
        /// </summary>
        /// <returns></returns>
        private XmlDocument LoadJobFileDoc()
        {
            string jobFolder = Util.GetAppDataPath() + jobDirectPath;
            // The folder is created either way; the result is null when jobfile.xml is missing or
            // unreadable.
            if (!Directory.Exists(jobFolder))
            {
                Directory.CreateDirectory(jobFolder);
            }

            string fileFullName = jobFolder + jobFileName;
            return LoadXmlDocAsFileFullName(fileFullName);
        }

        /// <summary>
        /// ジョブファイルの生成
        /// </summary>
        /// <returns></returns>
        private XmlDocument CreateJobFileDoc()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement rootElement = xmlDoc.CreateElement(JOBFILE_ROOTNODE);
            xmlDoc.AppendChild(rootElement);
            return xmlDoc;
        }

        /// <summary>
        /// Xmlファイルをパスからロードする
        /// </summary>
        /// <param name="fileFullName"></param>
        /// <returns></returns>
        private XmlDocument LoadXmlDocAsFileFullName(string fileFullName)
        {
            if (File.Exists(fileFullName))
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, loading does not fetch external resources such as DTDs
                    // that the file refers to.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(fileFullName);
                    return xmlDoc;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when the jobdata folder already exists or is created here, and false when
        /// creating it throws.
        /// </summary>
        private bool IsJobDataFolderExist()
        {
            string jobFolder = Util.GetAppDataPath() + jobDirectPath;
            if (!Directory.Exists(jobFolder))
            {
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(jobFolder);
                    dirInfo.Create();

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }


    }

    /// <summary>
    /// ObservableCollection raises a collection-change notification on each add and remove,
    /// including the removals in LoadFileListFromXML.
    /// </summary>
    public class FileSystemInfoItems : ObservableCollection<FileSystemInfoItem>
    {
    }
}

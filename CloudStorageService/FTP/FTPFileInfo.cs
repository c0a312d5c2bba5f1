/*
 * Holds one parsed listing entry as an immutable value: whether it is a directory, its full id,
 * name, modification time and size.
 */
using System;

namespace CloudStorageService.FTP
{
    class FTPFileInfo
    {
        string _id;
        bool _isDir;
        string _name;
        DateTime _modifiedDate;
        long _size;

        /// <summary>
        /// Full path of the entry: the parent id and name joined with "/", or just the name at the
        /// root.
        /// </summary>
        public string Id
        {
            get { return _id; }
        }

        public bool IsDir
        {
            get { return _isDir; }
        }

        public string Name
        {
            get { return _name; }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedDate; }
        }

        public long Size
        {
            get { return _size; }
        }

        public FTPFileInfo(bool isDir, string id, string name, DateTime modifiedDate, long size)
        {
            _isDir = isDir;
            _id = id;
            _name = name;
            _modifiedDate = modifiedDate;
            _size = size;
        }
    }
}

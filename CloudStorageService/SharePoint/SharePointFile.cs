/*
 * File entry that adds a byte size and the Write capability to SharePointEntry, taking the size
 * from the server item in OnLoad, from Move, or from the length of an upload. Reads and writes go
 * straight to SharePointAPI by the file's Path. A write updates the size and returns the same
 * object, while Rename validates the name and returns a fresh entry built from the renamed item.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CloudStorageService.SharePoint.PluginHelper;

namespace CloudStorageService.SharePoint
{
    internal class SharePointFile : SharePointEntry, ICloudFile, ICloudFileReadWrite
    {
        // members
        private long _size;

        // functions
        public SharePointFile(string path, string filename, SharePointFolder parentFolder, SharePointService service) : base(path, parentFolder, service)
        {
            // Placeholder with a known name and a size of zero, as created after an upload; Load
            // can fill in the rest later.
            _name = filename;
        }

        public SharePointFile(FileItem file, string listId, SharePointFolder parentFolder, SharePointService service) : base(file, listId, parentFolder, service)
        {
        }

        public SharePointFile(DateTime createDate, bool loaded, DateTime modifiedDate, string name, string owsId, SharePointFolder parentFolder, string path, SharePointService service, long size) : base(createDate, loaded, modifiedDate, name, owsId, parentFolder, path, service)
        {
            _size = size;
        }

        // properties
        public long FileSize
        {
            get 
            {
                return _size;
            }
        }

        public override EntryCapability Capability
        {
            get 
            {
                return base.Capability | EntryCapability.Write;
            }
        }

        // methods
        protected override void OnLoad(FileItem file, string listId)
        {
            base.OnLoad (file, listId);
            // Runs inside the base constructor when the file is built from a FileItem, so the size
            // is set before this class's constructor body.
            _size = file.size;
        }

        public override Task<ICloudEntry> Rename(string name)
        {
            // The checks are done up front and returned as faulted tasks, not thrown: first more
            // than 128 characters, then an illegal name.
            if (name.Length > SHAREPOINT_MAX_NAME_LENGTH)
                return Task<ICloudEntry>.Factory.FaultedTask (new CloudNameTooLongException ());

            if (!SharePointAPI.IsLegalFileName(name))
                return Task<ICloudEntry>.Factory.FaultedTask (new CloudInvaildFileNameException ());

            return Task<ICloudEntry>.Factory.StartNewTCS<ICloudEntry>((tcs) => 
                {
                    // "0" is the item-kind argument for files; the folder version passes "1".
                    SharePointAPI.RenameItem (Path, ListId, _owsId, "0", name, _service).ContinueWithTCS (tcs, (fileItem) =>
                        {
                            // The result is built from the item the server returns, with the old
                            // parent; this object keeps its old name.
                            tcs.TrySetResult (new SharePointFile(fileItem, ListId, _parentFolder, _service));
                        });
                });
        }

        public System.Threading.Tasks.Task ReadStream(Func<long, System.IO.Stream, System.Threading.Tasks.Task> readAction, long rangeOffset, long rangeSize, System.Threading.CancellationToken cancellationToken)
        {
            // The offset and size go to DownloadFile as given, and readAction receives the data
            // stream.
            return SharePointAPI.DownloadFile (Path, rangeOffset, rangeSize, readAction, _service, cancellationToken);
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, System.IO.Stream, Task> writeAction, System.Threading.CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) => 
                {
                    SharePointAPI.UploadFile(Path, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, () => 
                        {
                            // The size is taken from the requested length, not read back from the
                            // server, once the upload continuation runs.
                            _size = length;
                            tcs.TrySetResult(this); 
                        });
                });
        }
    }
}

/*
 * Treats an FTP path as a file, adding its byte size to the shared entry state. It implements
 * delete, rename, move, copy and streamed read and write through FTPAPI calls. Each asynchronous
 * operation wraps an FTPAPI task in a completion source and, on success, returns a new FTPFile for
 * the destination path. Only Rename copies the cached name, date and size into that object; the
 * others return unloaded objects. Move and WriteStream also mark this object unloaded because its
 * cached metadata no longer matches the server.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.FTP
{
    internal class FTPFile : FTPEntry, ICloudFile, ICloudFileReadWrite
    {
        /// <summary>
        /// Filled from a listing record or by Load; it stays 0 for entries built only from an id.
        /// </summary>
        private long _size;

        public FTPFile(string id, FTPService service) : base(id, service)
        { }

        public FTPFile(FTPFileInfo fileInfo, FTPService service) : base(fileInfo, service)
        {
            _size = fileInfo.Size;
            _loaded = true;
        }

        public long FileSize
        {
            get { return _size; }
        }

        protected override void OnLoad(string name, DateTime modifiedDate, long size)
        {
            base.OnLoad(name, modifiedDate, size);
            _size = size;
        }

        public override EntryCapability Capability
        {
            get
            {
                return EntryCapability.Delete | EntryCapability.Copy | EntryCapability.Move
                    | EntryCapability.Rename;
            }
        }

        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return FTPAPI.DeleteFile(_id, _service, cancellationToken);
        }

        public override Task<ICloudEntry> Rename(string name)
        {
            // Checked before any network call, so an overlong name yields a faulted task rather
            // than a thrown exception.
            if (name.Length > FTP_MAX_NAME_LENGTH)
                return TaskFactoryExtension.FaultedTask<ICloudEntry>(Task<ICloudEntry>.Factory, new CloudNameTooLongException());

            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // The server receives just the new name; the new id is rebuilt locally from the
                // parent path.
                FTPAPI.Rename(_id, name, _service).ContinueWithTCS(tcs, () =>
                {
                    var parent = Parent;
                    string destId = name;
                    // Example: "a/b.txt" renamed to "c.txt" gives "a/c.txt", while a top-level
                    // "b.txt" has parent id "" and gives "c.txt".
                    if (parent != null && parent.Id.Length > 0)
                        destId = parent.Id + "/" + name;

                    FTPFile ftpFile = new FTPFile(destId, _service);
                    //The destId of new object may not be equal to this.Id, so don't use new FTPFile(_id,_service)
                    ftpFile._name = name;
                    ftpFile._modified_date = this._modified_date;
                    ftpFile._size = this._size;
                    ftpFile._loaded = true;
                    tcs.TrySetResult(ftpFile);
                });
            });
        }

        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // Moving "f" into folder "x" gives destId "x/f" and sends "/x/f" to the server;
                // moving into the root gives "f" and sends "/f".
                var destId = folder.Id.Length == 0 ? _name : folder.Id + "/" + _name;
                FTPAPI.Rename(_id, "/" + destId, _service).ContinueWithTCS(tcs, () =>
                {
                    // The old path no longer exists, so this object's cached metadata is marked
                    // stale.
                    this._loaded = false;
                    tcs.TrySetResult(new FTPFile(destId, _service));
                });
            });
        }

        public override Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Copy(folder.Id);
        }

        public override Task<ICloudEntry> Copy(string destFolderId)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                // The copy keeps the current name; Copy(ICloudFolder) routes here with the
                // folder's id.
                var destId = destFolderId.Length == 0 ? Name : destFolderId + "/" + Name;
                FTPAPI.CopyFile(_id, destId, _service).ContinueWithTCS(tcs, () =>
                {
                    tcs.TrySetResult(new FTPFile(destId, _service));
                });
            });
        }

        #region ICloudFileReadWrite

        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset,
               long rangeSize, CancellationToken cancellationToken)
        {
            // The offset and size select the byte range that FTPAPI.Download hands to readAction
            // together with the data stream.
            return FTPAPI.Download(_id, rangeOffset, rangeSize, readAction, _service, cancellationToken);
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                FTPAPI.Upload(_id, length, writeAction, _service, cancellationToken)
                    .ContinueWithTCS(tcs, () =>
                {
                    // Size and date changed with the upload, so Loaded stays false until Load is
                    // called again; the same object is returned.
                    this._loaded = false;
                    tcs.TrySetResult(this);
                });
            });
        }
        #endregion
    }
}

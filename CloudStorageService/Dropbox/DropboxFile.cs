/*
 * Adds file operations to a Dropbox entry and passes each one straight to DropboxAPI with the
 * entry's id. These cover ranged reads and writes of a known length through caller callbacks,
 * transfers to and from a caller's stream with progress, and thumbnails. An upload returns a new
 * DropboxFile built from the returned metadata under the same parent, while this instance keeps
 * its old size and revision.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.Dropbox
{
    class DropboxFile : DropboxEntry, ICloudFile, ICloudFileReadWrite, ICloudFileDownloadUploadExternal, ICloudFileThumbnail
    {
        private long _size;

        public DropboxFile(string fileId, string fileName, DropboxFolder parentFolder, OAuth2Service oauth)
            : base(fileId, fileName, parentFolder, oauth) { }

        public DropboxFile(File file, DropboxFolder parentFolder, OAuth2Service oauth)
            : base(file, parentFolder, oauth) { }

        public long FileSize
        {
            get { return _size; }
        }

        protected override void OnLoad(File file)
        {
            base.OnLoad(file);
            // The size is known only after loading, so an entry made from an id and a name reports
            // 0 until then.
            _size = file.size;
        }

        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
        {
            return DropboxAPI.Download(_id, rangeOffset, rangeSize, readAction, _oauth, cancellationToken);
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            // WriteStream and UploadExternal both finish through Uploaded, so each returns a fresh
            // entry rather than this one.
            return Uploaded(DropboxAPI.Upload(_id, length, writeAction, _oauth, cancellationToken));
        }

        public Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return DropboxAPI.DownloadExternal(_id, stream, cancellationToken, progress, _oauth);
        }

        public Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Uploaded(DropboxAPI.UploadExternal(_id, stream, cancellationToken, progress, _oauth));
        }

        private Task<ICloudFile> Uploaded(Task<File> upload)
        {
            // Starts no work of its own; it only turns the File returned by upload into an
            // ICloudFile.
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                upload.ContinueWithTCS(tcs, (file) => tcs.SetResult(new DropboxFile(file, _parentFolder, _oauth)));
            });
        }

        public Task<Bitmap> GetThumbnail(CancellationToken cancellationToken = default(CancellationToken))
        {
            return DropboxAPI.Thumbnail(_id, _oauth, cancellationToken);
        }
    }
}

/*
 * Adds file content to a OneDrive entry: ranged downloads, downloads into a caller's stream,
 * thumbnails, a photo's date taken, and uploads that overwrite the content. Upload makes sure the
 * entry is loaded, and then UploadTCS chooses a path. Empty content is put in one request, new
 * content opens an upload session, and a URL from a failed upload asks the server where to
 * continue; UploadFrom then sends the rest. Each successful upload reloads this same instance from
 * the returned item. A failed session upload carries its URL in the error so the caller can
 * resume.
 */
namespace CloudStorageService.OneDrive
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using CloudStorageService.OAuth2;

    internal class OneDriveFile : OneDriveEntry, ICloudFile, ICloudFileDownloadUpload, ICloudFileDownloadUploadExternal, ICloudFileThumbnail, ICloudFileImageDateTaken
    {
        private long _fileSize;
        private string _sha1Hash;
        private DateTime? _dateTaken;

        public OneDriveFile(string fileId, string filename, OneDriveFolder parentFolder, OAuth2Service oauth)
            : base(fileId, parentFolder, oauth)
        {
            // The base leaves _name unset for an entry made from an id, so it is set here.
            _name = filename;
        }

        public OneDriveFile(Item item, OneDriveFolder parentFolder, OAuth2Service oauth)
            : base(item, parentFolder, oauth)
        {
        }

        public long FileSize
        {
            get { return _fileSize; }
        }

        // SHA-1 of the content in uppercase hex, as the OneDrive client's local copy is checked against.
        public string Sha1Hash
        {
            get { return _sha1Hash; }
        }

        protected override void OnLoad(Item item)
        {
            base.OnLoad(item);
            File file = item.file ?? (item.remoteItem != null ? item.remoteItem.file : null);
            // For a shared item the remote item's size is used, and the file facet likewise falls
            // back to the remote item's.
            _fileSize = item.remoteItem != null ? item.remoteItem.size : item.size;
            _sha1Hash = file != null && file.hashes != null ? file.hashes.sha1Hash : null;
            // Null when the item has no photo facet or no taken time.
            _dateTaken = item.photo != null && item.photo.takenDateTime != null ? Convert.ToDateTime(item.photo.takenDateTime) : (DateTime?)null;
        }

        public Task Download(long rangeOffset, long rangeSize, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            // The range goes to OneDriveAPI, and the bytes are written into stream through
            // Utils.DownloadAction with the token and the progress callback.
            return OneDriveAPI.Download(_id, rangeOffset, rangeSize, Utils.DownloadAction(stream, cancellationToken, progress), _oauth, cancellationToken);
        }

        public Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return OneDriveAPI.DownloadExternal(_id, stream, cancellationToken, progress, _oauth);
        }

        // Overwrites the content through an upload session; extraResumableData (the upload URL of a failed upload) resumes it.
        public Task<ICloudFile> Upload(Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // Loading comes first because the upload needs _name, ParentId and
                // _isSharedWithMe.
                if (_loaded)
                {
                    UploadTCS(tcs, stream, cancellationToken, progress, extraResumableData as string);
                }
                else
                {
                    Load().ContinueWithTCS(tcs, () => UploadTCS(tcs, stream, cancellationToken, progress, extraResumableData as string));
                }
            });
        }

        public Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            // No resumable data is passed, so an external upload always opens a new session or
            // does an empty put.
            return Upload(stream, cancellationToken, progress);
        }

        private void UploadTCS(TaskCompletionSource<ICloudFile> tcs, Stream stream, CancellationToken cancellationToken, Action<long> progress, string uploadUrl)
        {
            if (stream.Length == 0)
            {
                // an upload session takes no empty content: it is put whole, as OneDriveFolder.CreateFile does
                Task<Item> upload = _isSharedWithMe
                    ? OneDriveAPI.UploadEmpty(_name, _id, _oauth, cancellationToken, true)
                    : OneDriveAPI.UploadEmpty(_name, ParentId, _oauth, cancellationToken);
                upload.ContinueWithTCS(tcs, item =>
                {
                    OnLoad(item);
                    tcs.TrySetResult(this);
                });
                return;
            }

            // Without a URL, a new session is opened and the upload starts at its first expected
            // range.
            if (uploadUrl == null)
            {
                // a file shared with me is written by its id, as its parent may not be reachable
                Task<UploadSession> session = _isSharedWithMe
                    ? OneDriveAPI.CreateUploadSession(_name, _id, _oauth, cancellationToken, true)
                    : OneDriveAPI.CreateUploadSession(_name, ParentId, _oauth, cancellationToken);
                session.ContinueWithTCS(tcs, s => UploadFrom(tcs, s.uploadUrl, s.nextExpectedRanges[0], stream, cancellationToken, progress));
            }
            else
            {
                // With a URL from a failed upload, the server's status gives the next range to
                // send; if this call fails, the same URL is attached to the error again.
                OneDriveAPI.RequestUploadStatus(uploadUrl, _oauth, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, nextRange =>
                {
                    UploadFrom(tcs, uploadUrl, nextRange, stream, cancellationToken, progress);
                }, ResumableUploadExceptionHandler<ICloudFile>, uploadUrl);
            }
        }

        private void UploadFrom(TaskCompletionSource<ICloudFile> tcs, string uploadUrl, string nextRange, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            // stream.Length is sent as the total size, so the stream must hold the whole content.
            // On failure, the URL is put into the error for a later resume.
            OneDriveAPI.ResumableUploadMain(uploadUrl, nextRange, stream.Length, stream, progress, _oauth, cancellationToken)
                       .ContinueWithExceptionHandlerTCS(tcs, item =>
                       {
                           OnLoad(item);
                           tcs.TrySetResult(this);
                       }, ResumableUploadExceptionHandler<ICloudFile>, uploadUrl);
        }

        public Task<Bitmap> GetThumbnail(CancellationToken cancellationToken = default(CancellationToken))
        {
            return OneDriveAPI.Thumbnail(_id, _oauth, cancellationToken);
        }

        public Task<DateTime?> GetImageDateTaken(CancellationToken cancellationToken = default(CancellationToken))
        {
            // A loaded entry answers without a request; otherwise Load runs first and the value it
            // sets is returned.
            if (_loaded)
            {
                return Task<DateTime?>.Factory.CompletedTask(_dateTaken);
            }

            return Task<DateTime?>.Factory.StartNewTCS(tcs =>
            {
                Load().ContinueWithTCS(tcs, () => tcs.TrySetResult(_dateTaken));
            });
        }
    }
}

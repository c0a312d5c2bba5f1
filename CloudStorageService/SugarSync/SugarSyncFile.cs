/*
 * Represents one SugarSync file and runs its operations through SugarSyncAPI calls, each wrapped
 * in a TaskCompletionSource-backed task. On success the continuation updates the cached name,
 * size, dates, media type or parent before completing, so local state changes only after the
 * server accepts the change. Metadata comes from a listing entry, a details response, or a bare id
 * and name. Load refreshes it from a details request. Content is read and written through stream
 * callbacks supplied by the caller.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using CloudStorageService;

namespace CloudStorageService.SugarSync
{
    class SugarSyncFile : SugarSyncEntry, ICloudFile, ICloudFileReadWrite, ICloudFileThumbnail
	{
		/// <summary>
		/// Size in bytes and media type as last reported by a listing or details response; both
		/// keep their defaults for files built from only an id and a name.
		/// </summary>
		private long _size;
        private string _mediaType;

        public SugarSyncFile(string id, string filename, SugarSyncFolder parentFolder, SugarSyncService service) : base(id, parentFolder, service)
        {
            _name = filename;
        }

        public SugarSyncFile(FileRough file, SugarSyncFolder parentFolder, SugarSyncService service) : base(file, parentFolder, service)
        {
			_size = file.size;
            _modifiedDate = (file.lastModified == null) ? new DateTime() : Convert.ToDateTime(file.lastModified);
			_mediaType = file.mediaType;
        }

        /// <summary>
        /// The id is taken from dsid with each slash replaced by a colon, before OnLoad fills the
        /// remaining fields.
        /// </summary>
        public SugarSyncFile(FileDetails file, SugarSyncFolder parentFolder, SugarSyncService service) : base(file.dsid.Replace("/",":"), parentFolder, service)
        {
            OnLoad(file);
        }

        public override EntryCapability Capability
        {
            get
            {
                // Files add ReadWrite to the shared rename, move, copy, delete and shared-link
                // capabilities.
                return base.Capability | EntryCapability.ReadWrite;
            }
        }

		public long FileSize
		{
			get
			{
				return _size;
			}
		}

		/// <summary>
		/// Not-found errors go through CloudFileNotFoundHandler so the failure names this file. The
		/// request passes CancellationToken.None and cannot be cancelled.
		/// </summary>
		public override Task Load()
		{
			return Task.Factory.StartNewTCS(tcs =>
			{
				SugarSyncAPI.GetFileDetails(_id, _service, CancellationToken.None).ContinueWithExceptionHandlerTCS(tcs, fileDetails =>
				{
					OnLoad(fileDetails);
					tcs.TrySetResult();
				}, CloudFileNotFoundHandler);
			});
		}

        /// <summary>
        /// Runs the shared OnLoad first, then sets the file-only fields; a missing lastModified
        /// becomes DateTime.MinValue.
        /// </summary>
        private void OnLoad(FileDetails fileDetails)
		{
            base.OnLoad(fileDetails);
			_size = fileDetails.size;
            _modifiedDate = (fileDetails.lastModified == null) ? new DateTime() : Convert.ToDateTime(fileDetails.lastModified);
            _mediaType = fileDetails.mediaType;
		}

        public Task<Bitmap> GetThumbnail(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only JPEG files ask the server for a thumbnail; any other media type, including
            // none, completes at once with null.
            if ("image/jpeg" == _mediaType)
            {
                return Task<Bitmap>.Factory.StartNewTCS(tcs =>
                {
                    SugarSyncAPI.Thumbnail(_id, _service, cancellationToken).ContinueWithTCSTask(tcs, task => 
                    {
                        // A missing thumbnail is reported as a null bitmap instead of a fault;
                        // every other outcome, success or error, is passed through unchanged.
                        if (task.IsFaulted && task.Exception.InnerException is CloudThumbnailNotFoundException)
                        {
                            tcs.SetResult(null);
                        }
                        else
                        {
                            task.TransferToTCS(tcs);
                        }
                    });
                });
            }
            else
            {
                return Task<Bitmap>.Factory.CompletedTask(null);
            }
        }

        public override Task<ICloudEntry> Rename(string name)
        {
            // The length check throws synchronously, before any task exists, so callers get a
            // direct exception and not a faulted task. A 256-character name fails, while 255
            // characters pass.
            if (name.Length > 255)
            {
                throw new CloudNameTooLongException();
            }
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.RenameFile(_id, name, _service).ContinueWithTCS(tcs, file =>
                {
                    _name = name;
                    _modifiedDate = Convert.ToDateTime(file.lastModified);
                    tcs.TrySetResult(this);
                });
            });
        }

        public override Task<ICloudEntry> Move(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.MoveFile(_id, folder.Id, _service).ContinueWithTCS(tcs, movedFile =>
                {
                    // The parent becomes null if the target folder is not a SugarSyncFolder.
                    _parentFolder = folder as SugarSyncFolder;
                    _modifiedDate = Convert.ToDateTime(movedFile.lastModified);
                    tcs.TrySetResult(this);
                });
            });
        }

        public override Task<ICloudEntry> Copy(ICloudFolder folder)
        {
            return Task<ICloudEntry>.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.CopyFile(_id, Name, folder.Id, _service).ContinueWithTCS(tcs, copy => 
                {
                    // The copy is a new object built from the server's response; this instance
                    // still refers to the original file.
                    tcs.TrySetResult(new SugarSyncFile(copy, folder as SugarSyncFolder, _service));
                });
            });
        }

        public override Task Delete(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.DeleteFile(_id, _service, cancellationToken).ContinueWithTCS(tcs, () =>
                    {
                        // Marks the object unloaded after deletion; its cached fields are left as
                        // they were.
                        _loaded = false;
                        tcs.TrySetResult();
                    });
            });
        }

        public override Task<ICloudEntry> Restore()
        {
            // Restore moves the file back into its current Parent folder.
            return Move(Parent);
        }

        public override Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                SugarSyncAPI.ShareFile(_id, _service).ContinueWithTCS(tcs, shareLink => tcs.TrySetResult(shareLink));
            });
        }

        public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
        {
            return SugarSyncAPI.Download(_id, rangeOffset, rangeSize, readAction, _service, cancellationToken);
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // The task resolves to this same object; the cached size and dates are not
                // refreshed after the upload.
                SugarSyncAPI.UpdateFile(_id, length, writeAction, _service, cancellationToken).ContinueWithTCS(tcs, () => tcs.SetResult(this));
            });
        }
    }
}

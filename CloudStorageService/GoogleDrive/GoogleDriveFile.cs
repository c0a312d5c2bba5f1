/*
 * Represents one Google Drive file as a cloud entry and carries out its reads, writes, thumbnail
 * and image-date lookups through GoogleDriveAPI, using the shared OAuth2 service. Reads and
 * downloads first turn the MIME type into a download URL, loading metadata when the MIME type is
 * still unknown. MIME types the export-links config accepts get an export URL instead of the
 * direct one. Writes and uploads first ask for a resumable upload location, then stream the data
 * to it, and retry the location request after the delay a rate-limit error carries. Each async
 * method returns a TaskCompletionSource task that the continuation chain completes, faults or
 * cancels.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.ServiceModel.Web;
using CloudStorageService.OAuth2;
using CloudStorageService;
using System.Threading;
using System.Drawing;

namespace CloudStorageService.GoogleDrive
{
	/// <summary>
	/// GoogleDriveFile
	/// </summary>
	internal class GoogleDriveFile :
		GoogleDriveEntry, ICloudFile, ICloudEntry, ICloudFileReadWrite, ICloudFileDownloadUploadExternal, ICloudFileThumbnail, ICloudFileImageDateTaken
	{
		/// <summary>
		/// FileSize
		/// </summary>
		protected long _fileSize;
		/// <summary>
		/// MimeType
		/// </summary>
		protected string _mimeType;
		/// <summary>
		/// File Id
		/// </summary>
		protected string _fileId;
		/// <summary>
		/// Export link property
		/// </summary>
		protected GoogleDriveDocExportLinksConfig _googleDocExportLinksConfig = new GoogleDriveDocExportLinksConfig();


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="fileId"></param>
		/// <param name="filename"></param>
		/// <param name="parentFolder"></param>
		/// <param name="oauth"></param>
		public GoogleDriveFile(string fileId, string filename, GoogleDriveFolder parentFolder, OAuth2Service oauth)
			: base(fileId, parentFolder, oauth)
		{
			// Built from id and name only, so _mimeType and _fileSize stay unset until Load.
			// GetDownloadUrl then returns null, and the read paths load metadata first.
			_name = filename;
			_fileId = fileId;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="file"></param>
		/// <param name="parentFolder"></param>
		/// <param name="oauth"></param>
		public GoogleDriveFile(File file, GoogleDriveFolder parentFolder, OAuth2Service oauth)
			: base(file, parentFolder, oauth)
		{
			_fileId = file.id;
			_fileSize = file.size;
			_mimeType = file.mimeType;
			// Metadata is known here, so the extension is appended at construction. OnLoad does
			// not repeat this.
			AdjustExtForGoogleDocs();
		}

		/// <summary>
		/// Capability
		/// </summary>
		public override EntryCapability Capability
		{
			get
			{
				// A file another user shared takes its rights only from capabilities.canEdit:
				// false gives Read alone, true gives Read and Update. Owned files, and entries
				// whose metadata is not loaded (_file null), take the base capability plus Update.
				if (_file != null && !_file.ownedByMe)
				{
					// invited to
					if (!_file.capabilities.canEdit)
					{
						return EntryCapability.Read; // readonly
					}
					else
					{
						return EntryCapability.Update | EntryCapability.Read; // readwrite
					}
				}
				else
				{
					return base.Capability | EntryCapability.Update;
				}
			}
		}

		/// <summary>
		/// File length
		/// </summary>
		public long FileSize
		{
			get
			{
				return _fileSize;
			}
		}


		/// <summary>
		/// Completes with null and makes no request when the loaded metadata has no thumbnail link.
		/// </summary>
		public Task<Bitmap> GetThumbnail(CancellationToken cancellationToken = default(CancellationToken))
		{
			if (_file.thumbnailLink != null)
			{
				return GoogleDriveAPI.Thumbnail(_file.thumbnailLink, _oauth, cancellationToken);
			}
			else
			{
				return Task<Bitmap>.Factory.CompletedTask(null);
			}
		}

		/// <summary>
		/// OnLoad
		/// </summary>
		/// <param name="file"></param>
		protected override void OnLoad(File file)
		{
			// Refreshes size and MIME type from newly loaded metadata. The name is not suffixed
			// here, so the extension appears only on files built from a File object.
			base.OnLoad(file);
            _fileSize = file.size;
			_mimeType = file.mimeType;
		}

		/// <summary>
		/// Read Stream
		/// </summary>
		/// <remarks>
		/// Will download whether server side supports or not
		/// </remarks>
		/// <param name="readAction"></param>
		/// <param name="rangeOffset"></param>
		/// <param name="rangeSize"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public Task ReadStream(Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
        {
            // A null URL means _mimeType is still unknown. Loading metadata fills it in through
            // OnLoad, and the URL is resolved again before downloading.
            return Task.Factory.StartNewTCS(
				tcs =>
				{
					string downloadUrl = GetDownloadUrl();

					if (downloadUrl == null)
					{
						Load().ContinueWithTCS(tcs, () =>
						{
							downloadUrl = GetDownloadUrl();
                            ReadStreamTCS(tcs, downloadUrl, readAction, rangeOffset, rangeSize, cancellationToken);
						});
					}
					else
					{
                        ReadStreamTCS(tcs, downloadUrl, readAction, rangeOffset, rangeSize, cancellationToken);
					}
				});
		}

		/// <summary>
		/// Downloads the requested byte range, feeds the response stream to readAction, and maps
		/// the finished download task onto tcs. A rate-limit fault waits DelaySeconds and then
		/// repeats the call with the same arguments; a delay of 3 seconds becomes a 3000 ms wait.
		/// Cancellation during the wait cancels tcs. Any other fault passes on its inner exception.
		/// </summary>
		private void ReadStreamTCS(TaskCompletionSource<VoidTaskResult> tcs, string downloadUrl, Func<long, Stream, Task> readAction, long rangeOffset, long rangeSize, CancellationToken cancellationToken)
		{
			GoogleDriveAPI.Download(downloadUrl, rangeOffset, rangeSize, readAction, _oauth, cancellationToken).ContinueWithTCSTask(tcs, (Task downloadTask) =>
			{
				switch (downloadTask.Status)
				{
					case TaskStatus.RanToCompletion:
                        tcs.TrySetResult();
						break;

					case TaskStatus.Faulted:
						if (downloadTask.Exception != null)
						{
							if (downloadTask.Exception?.InnerException is CloudRateLimitException)
							{
								Utils.DelayExecute((downloadTask.Exception.InnerException as CloudRateLimitException).DelaySeconds * 1000, cancellationToken, () =>
								{
                                    ReadStreamTCS(tcs, downloadUrl, readAction, rangeOffset, rangeSize, cancellationToken);
								},
								() =>
								{
									tcs.TrySetCanceled();
								});

								return;
							}
						}

                        tcs.TrySetException(downloadTask.Exception.InnerException);
				        break;

					case TaskStatus.Canceled:
                        tcs.TrySetCanceled();
				        break;

					default:
						// The continuation runs only after the download task has ended, so any
						// other status is treated as an error.
						throw new System.InvalidOperationException("Task not completed");
				}
			});
		}

		/// <summary>
		/// A null MIME type yields null, which tells callers to load metadata first. MIME types the
		/// export-links config rejects get the direct URL built from the id. Accepted ones get the
		/// URL the config gives for that MIME type and id.
		/// </summary>
		private string GetDownloadUrl()
		{
			if (_mimeType == null)
			{
				return null;
			}

			if (_googleDocExportLinksConfig.ValidateMimeType(_mimeType) != true)
			{
				return GoogleDriveAPI.CreateDownloadURL(_fileId).ToString();
			}
			else
			{
				return _googleDocExportLinksConfig.GetDownloadUrlForGoogleDoc(_mimeType, _fileId);
			}
		}

		/// <summary>
		/// For a MIME type the config accepts, appends a dot and the document type the config
		/// returns, so "Report" becomes "Report.&lt;type&gt;". Other names are left unchanged.
		/// </summary>
		private void AdjustExtForGoogleDocs()
		{
			if (this._googleDocExportLinksConfig.ValidateMimeType(_mimeType) == true)
			{
				string docType = null;
				docType = this._googleDocExportLinksConfig.GetDocumentType(_mimeType);
				this._name = this._name + "." + docType;
			}
		}

		/// <summary>
		/// Write Stream
		/// </summary>
		/// <param name="length"></param>
		/// <param name="writeAction">Write action</param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public Task<ICloudFile> WriteStream(long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			// The upload needs the name and parent id, so metadata is loaded first when Loaded is
			// false.
			return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
			{
				if (!Loaded)
				{
					Load().ContinueWithTCS(tcs, () =>
					{
						WriteStreamTCS(tcs, length, writeAction, cancellationToken);
					});
				}
				else
				{
					WriteStreamTCS(tcs, length, writeAction, cancellationToken);
				}
			});
		}

        /// <summary>
        /// Resolves the URL the same way as ReadStream, but copies the whole file into the caller's
        /// stream with progress reports. The outcome of the API call is passed straight to tcs.
        /// </summary>
        public Task DownloadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task.Factory.StartNewTCS(
                tcs =>
                {
					string downloadUrl = GetDownloadUrl();
					if (downloadUrl == null)
					{
						Load().ContinueWithTCS(tcs, () =>
						{
							downloadUrl = GetDownloadUrl();
							GoogleDriveAPI.DownloadExternal(downloadUrl, stream, cancellationToken, progress, _oauth).CompleteWithTCS(tcs);
						});
					}
					else
					{
						GoogleDriveAPI.DownloadExternal(downloadUrl, stream, cancellationToken, progress, _oauth).CompleteWithTCS(tcs);
					}
                });
        }

        public Task<ICloudFile> UploadExternal(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
            {
                // Only a null name triggers a metadata load here, whereas WriteStream checks
                // Loaded.
                if (_name == null)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        WriteStreamTCSExternal(tcs, stream, cancellationToken, progress);
                    });
                }
                else
                {
                    WriteStreamTCSExternal(tcs, stream, cancellationToken, progress);
                }
            });

        }

        /// <summary>
        /// Works in two steps. First it requests a resumable upload location for this file's name,
        /// parent and Id, with the content type taken from the name. Then it streams length bytes
        /// through writeAction to that location and finishes with this same object. Only the
        /// location request is retried on rate limiting, after DelaySeconds × 1000 ms; other faults
        /// pass their inner exception to tcs.
        /// </summary>
        private void WriteStreamTCS(TaskCompletionSource<ICloudFile> tcs, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			string contentType = CloudMimeTypeMapping.GetMimeType(_name);
			GoogleDriveAPI.PrepareResumableUpload(_name, ParentId, contentType, length, _oauth, cancellationToken, Id).ContinueWithTCSTask(tcs, (Task<Uri> locationTask) =>
			{
				switch (locationTask.Status)
				{
					case TaskStatus.RanToCompletion:
						GoogleDriveAPI.ResumableUpload(locationTask.Result, contentType, length, writeAction, _oauth, cancellationToken).ContinueWithTCS(tcs, (File file) =>
						{
							FinishUpload(tcs, this);
						});
						break;

					case TaskStatus.Faulted:
						if (locationTask.Exception != null)
						{
							if (locationTask.Exception?.InnerException is CloudRateLimitException)
							{
								Utils.DelayExecute((locationTask.Exception.InnerException as CloudRateLimitException).DelaySeconds * 1000, cancellationToken, () =>
								{
									WriteStreamTCS(tcs, length, writeAction, cancellationToken);
								},
								() =>
								{
									tcs.TrySetCanceled();
								});

								return;
							}
						}

						tcs.TrySetException(locationTask.Exception.InnerException);
						break;

					case TaskStatus.Canceled:
						tcs.TrySetCanceled();
						break;
				}
			});
		}

        private void WriteStreamTCSExternal(TaskCompletionSource<ICloudFile> tcs, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            string contentType = CloudMimeTypeMapping.GetMimeType(_name);
            // stream.Length gives both the declared size and the upload length, so the stream must
            // support Length. Utils.UploadAction builds the write action from the stream, the
            // token and progress.
            GoogleDriveAPI.PrepareResumableUpload(_name, ParentId, contentType, stream.Length, _oauth, cancellationToken, Id).ContinueWithTCSTask(tcs, (Task<Uri> locationTask) =>
            {
                switch (locationTask.Status)
                {
                    case TaskStatus.RanToCompletion:
                        GoogleDriveAPI.ResumableUpload(locationTask.Result, contentType, stream.Length, Utils.UploadAction(stream, cancellationToken, progress), _oauth, cancellationToken).ContinueWithTCS(tcs, (File file) =>
                        {
                            FinishUpload(tcs, this);
                        });
                        break;

                    case TaskStatus.Faulted:
                        if (locationTask.Exception != null)
                        {
                            if (locationTask.Exception?.InnerException is CloudRateLimitException)
                            {
                                Utils.DelayExecute((locationTask.Exception.InnerException as CloudRateLimitException).DelaySeconds * 1000, cancellationToken, () =>
                                {
                                    WriteStreamTCSExternal(tcs, stream, cancellationToken, progress);
                                },
                                () =>
                                {
                                    tcs.TrySetCanceled();
                                });

                                return;
                            }
                        }

                        tcs.TrySetException(locationTask.Exception.InnerException);
                        break;

                    case TaskStatus.Canceled:
                        tcs.TrySetCanceled();
                        break;
                }
            });
        }

		/// <summary>
		/// Gets image date tken
		/// </summary>
		/// <remarks>
		/// Returns null if date is not available
		/// 
		/// Google does not include image date when list files
		/// So we need load fileinfo to get
		/// </remarks>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public Task<DateTime?> GetImageDateTaken(CancellationToken cancellationToken = default(CancellationToken))
		{
			// Once loaded, the cached _dateTaken is returned at once. Otherwise metadata is
			// fetched for this call only, and the parsed value is returned without being stored.
			if (_loaded)
			{
				return Task<DateTime?>.Factory.CompletedTask(_dateTaken);
			}
			else
			{
				return Task<DateTime?>.Factory.StartNewTCS(tcs =>
				{
					GoogleDriveAPI.Get(_id, _oauth, cancellationToken).ContinueWithTCS(tcs, (File fileInfo) =>
					{
						DateTime? dateTaken = null;

						try
						{
							if (fileInfo.imageMediaMetadata != null && fileInfo.imageMediaMetadata.time != null)
							{
								// Expects "Y:M:D h:m:s": the space separates date from time, and
								// colons split each part into the six integers passed to DateTime.
								// A missing part, a non-number or an out-of-range value throws and
								// is caught, so the result is null rather than a fault.
								string[] sectionSplit = fileInfo.imageMediaMetadata.time.Split(' ');
								string[] ymd = sectionSplit[0].Split(':');
								string[] hms = sectionSplit[1].Split(':');

								dateTaken = new DateTime(Convert.ToInt32(ymd[0]), Convert.ToInt32(ymd[1]), Convert.ToInt32(ymd[2]), Convert.ToInt32(hms[0]), Convert.ToInt32(hms[1]), Convert.ToInt32(hms[2]));
							}
						}
						catch (Exception)
						{
							dateTaken = null;
						}

						tcs.TrySetResult(dateTaken);
					});
				});
			}
		}

        public override bool IsSharedWithMeFile()
        {
            // True only when metadata is loaded and the current user does not own the file.
            return _file != null && !_file.ownedByMe;
        }
    }
}

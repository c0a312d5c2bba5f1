/*
 * Represents a Google Drive folder, or a virtual shared-with-me folder, and lists, searches and
 * creates entries in it through GoogleDriveAPI. Listing and searching fetch result pages one
 * request at a time. Each continuation starts the next page with the returned token and adds to
 * one shared list until no token remains. Entries are filtered on copy permission, and listings
 * also on edit rights, then wrapped as GoogleDriveFile or GoogleDriveFolder. Creating a file with
 * content follows the same resumable upload sequence as GoogleDriveFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.ServiceModel.Web;
using CloudStorageService.OAuth2;
using CloudStorageService;
using System.Threading;

namespace CloudStorageService.GoogleDrive
{
	internal class GoogleDriveFolder :
		GoogleDriveEntry, ICloudFolder, ICloudEntry, ICloudFolderCreateFileWrite, ICloudFolderSearchFiles
	{
		/// <summary>
		/// SharedWithMe marks the virtual shared folder. It changes the capability, goes into every
		/// list and search call, and loosens the listing filter.
		/// </summary>
		private KnownFolderKey _folderKey;
		/// <summary>
		/// Created on the first GetShared2MeFolder call and reused afterwards.
		/// </summary>
		private GoogleDriveFolder _shared2MeFolder;

		/// <summary>
		/// Folder capability
		/// </summary>
		public override EntryCapability Capability
		{
			get
			{
				// Virtual shared folder: CloudMaps only. Folder owned by someone else: Create and
				// CloudMaps. Owned folder with a parent: base capability plus Write. Folder with
				// no parent: Write and CloudMaps.
				if (_folderKey == KnownFolderKey.SharedWithMe)
				{
					return EntryCapability.CloudMaps;
				}
				else if (_file != null && !_file.ownedByMe)
				{
					// invited to
					return EntryCapability.Create | EntryCapability.CloudMaps;
				}
				else
				{
					if (_parentFolder != null)
					{
						return base.Capability | EntryCapability.Write;
					}
					else
					{
						return EntryCapability.Write | EntryCapability.CloudMaps;
					}
				}
			}
		}

		public GoogleDriveFolder(File directory, GoogleDriveFolder parentFolder, OAuth2Service oauth, KnownFolderKey key = KnownFolderKey.None)
			: base(directory, parentFolder, oauth)
		{
			_folderKey = key;
		}

		public GoogleDriveFolder(string folderId, string foldername, GoogleDriveFolder parentFolder, OAuth2Service oauth)
			: base(folderId, parentFolder, oauth)
		{
			_name = foldername;
			// This suffix marks the virtual shared folder. GetShared2MeFolder builds its id by
			// appending the same suffix, so that folder is recognised here.
			if (folderId.EndsWith(Utils.ROOTID_SHARED2MEFOLDER) == true)
			{
				_folderKey = KnownFolderKey.SharedWithMe;
			}
			else
			{
				_folderKey = KnownFolderKey.None;
			}
		}

		public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<ICloudEntry[]>.Factory.StartNewTCS((TaskCompletionSource<ICloudEntry[]> tcs) =>
			{
				// List is Find with no name given.
				Find(null, cancellationToken).ContinueWithTCS(tcs, (ICloudEntry[] entries) =>
				{
					tcs.SetResult(entries);
				});
			});
		}

		public Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
			{
				Search(searchName, searchOptions, enumCloudEntryVirtualizationAction, cancellationToken).ContinueWithTCS(tcs, (ICloudEntry[] entries) =>
				{
					tcs.SetResult(entries);
				});
			});
		}

		public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
		{
			return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
			{
				// Creates the entry in this folder with the MIME type taken from the name, then
				// wraps the returned metadata in a GoogleDriveFile.
				GoogleDriveAPI.Create(name, _id, CloudMimeTypeMapping.GetMimeType(name), _oauth, cancellationToken).ContinueWithTCS(tcs, (File file) =>
				{
					tcs.SetResult(new GoogleDriveFile(file, this, _oauth));
				});
			});
		}

		public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
		{
			return Task<ICloudFolder>.Factory.StartNewTCS(tcs =>
			{
				GoogleDriveAPI.Create(name, _id, GoogleDriveAPI.FolderContentType, _oauth, cancellationToken).ContinueWithTCS(tcs, (File file) =>
				{
					tcs.SetResult(new GoogleDriveFolder(file, this, _oauth));
				});
			});
		}

		public Task<ICloudEntry[]> Find(string fileName, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<ICloudEntry[]>.Factory.StartNewTCS(
				tcs =>
				{
					List<ICloudEntry> entries = new List<ICloudEntry>();

					ListItemPages(tcs, cancellationToken, entries, null, this._id, fileName);
				});
		}

		public Task<ICloudEntry[]> Search(string fileName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task<ICloudEntry[]>.Factory.StartNewTCS(
				tcs =>
				{
					List<ICloudEntry> entries = new List<ICloudEntry>();
					if (string.IsNullOrEmpty(fileName))
					{
						// With IsAllSubfolders set, null is passed as the folder id instead of
						// this folder's id. An empty name takes the plain listing path, which
						// never calls the callback; a name takes the search path.
						ListItemPages(tcs, cancellationToken, entries, null, searchOptions.IsAllSubfolders ? null : this._id, null);
					}
					else
					{
						SearchItemPages(tcs, enumCloudEntryVirtualizationAction, cancellationToken, entries, null, searchOptions.IsAllSubfolders ? null : this._id, fileName, searchOptions);
					}
				});
		}

		/// <summary>
		/// Fetches one page and adds its filtered entries to the shared list. While nextPageToken
		/// is set, it calls itself with that token; the last page completes tcs with everything
		/// collected. A not-found or not-modified fault completes with an empty array, dropping
		/// entries from earlier pages. Other faults pass on all inner exceptions.
		/// </summary>
		private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, List<ICloudEntry> entries, string nextPageToken, string currentFolderId, string fileName)
		{
			GoogleDriveAPI.List(nextPageToken, currentFolderId, fileName, _folderKey, _oauth, cancellationToken).ContinueWithTCSTask(tcs, (Task<FileList> task) =>
			{
				switch (task.Status)
				{
					case TaskStatus.RanToCompletion:
						FileList result = task.Result;

						RetrieveEntries(entries, result);

						if (result.nextPageToken != null)
						{
							ListItemPages(tcs, cancellationToken, entries, result.nextPageToken, currentFolderId, fileName);
						}
						else
						{
							tcs.TrySetResult(entries.ToArray());
						}
						break;

					case TaskStatus.Faulted:
						if (task.Exception.InnerException is CloudFileNotFoundException || task.Exception.InnerException is CloudNotModifiedException)
						{
							tcs.TrySetResult(new ICloudEntry[0]);
						}
						else
						{
							tcs.TrySetException(task.Exception.InnerExceptions);
						}
						break;

					case TaskStatus.Canceled:
						tcs.TrySetCanceled();
						break;
				}
			});
		}

		/// <summary>
		/// Each page's entries go to the callback as they arrive and are also collected. With a
		/// callback the final result is empty, since the entries were already delivered. For
		/// example, three pages of 100 give three calls of 100 each and an empty array; without a
		/// callback the result holds all 300.
		/// </summary>
		private void SearchItemPages(TaskCompletionSource<ICloudEntry[]> tcs, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken, List<ICloudEntry> entries, string nextPageToken, string currentFolderId, string searchName, SearchOptions searchOptions)
		{
			GoogleDriveAPI.Search(nextPageToken, currentFolderId, searchName, searchOptions, _folderKey, _oauth, cancellationToken).ContinueWithTCSTask(tcs, (Task<FileList> task) =>
			{
				switch (task.Status)
				{
					case TaskStatus.RanToCompletion:
						FileList result = task.Result;

						List<ICloudEntry> currentEntries = new List<ICloudEntry>();
						RetrieveSearchEntries(currentEntries, result);

						entries.AddRange(currentEntries);

						enumCloudEntryVirtualizationAction?.Invoke(currentEntries.ToArray());

						if (result.nextPageToken != null)
						{
							SearchItemPages(tcs, enumCloudEntryVirtualizationAction, cancellationToken, entries, result.nextPageToken, currentFolderId, searchName, searchOptions);
						}
						else
						{
							if (enumCloudEntryVirtualizationAction == null)
							{
								tcs.TrySetResult(entries.ToArray());
							}
							else
							{
								tcs.TrySetResult(new ICloudEntry[0]);
							}
						}
						break;

					case TaskStatus.Faulted:
						if (task.Exception.InnerException is CloudFileNotFoundException || task.Exception.InnerException is CloudNotModifiedException)
						{
							tcs.TrySetResult(new ICloudEntry[0]);
						}
						else
						{
							tcs.TrySetException(task.Exception.InnerExceptions);
						}
						break;

					case TaskStatus.Canceled:
						tcs.TrySetCanceled();
						break;
				}
			});
		}

		/// <summary>
		/// Skips entries whose viewersCanCopyContent is not true, including null. The rest are kept
		/// in the virtual shared folder or in a folder owned by someone else. In an owned folder,
		/// only entries the user can edit are kept.
		/// </summary>
		private void RetrieveEntries(List<ICloudEntry> entries, FileList folder)
		{
			for (int i = 0; i < folder.files.Length; i++)
			{
				File entry = folder.files[i];
				if (entry.viewersCanCopyContent != true)
				{
					continue;
				}
				if (this._folderKey == KnownFolderKey.SharedWithMe || (this._file != null && this._file.ownedByMe != true) || entry.capabilities.canEdit == true)
				{
					entries.Add(CreateGoogleDriveEntry(entry, this, _oauth));
				}
			}
		}

		/// <summary>
		/// Applies only the copy-content filter and builds entries from id and name with no parent.
		/// Search results therefore carry no metadata, and reading one goes through
		/// GoogleDriveFile's load-on-null-URL path.
		/// </summary>
		private void RetrieveSearchEntries(List<ICloudEntry> entries, FileList folder)
		{
			for (int i = 0; i < folder.files.Length; i++)
			{
				File entry = folder.files[i];
				if (entry.viewersCanCopyContent != true)
				{
					continue;
				}

				if (entry.mimeType == GoogleDriveAPI.FolderContentType)
				{
					entries.Add(new GoogleDriveFolder(entry.id, entry.name, null, _oauth));
				}
				else
				{
					entries.Add(new GoogleDriveFile(entry.id, entry.name, null, _oauth));
				}
			}
		}

		/// <summary>
		/// Creates and fills the file in one upload. It requests a location in this folder without
		/// a target file id, streams length bytes through writeAction, and finishes with a new
		/// GoogleDriveFile for the returned metadata.
		/// </summary>
		public Task<ICloudFile> CreateFileWriteStream(string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			return Task<ICloudFile>.Factory.StartNewTCS(tcs =>
			{
				CreateFileWriteStreamTcs(tcs, name, length, writeAction, cancellationToken);
			});
		}

		private void CreateFileWriteStreamTcs(TaskCompletionSource<ICloudFile> tcs, string name, long length, Func<long, Stream, Task> writeAction, CancellationToken cancellationToken)
		{
			string contentType = CloudMimeTypeMapping.GetMimeType(name);
			GoogleDriveAPI.PrepareResumableUpload(name, this.Id, contentType, length, _oauth, cancellationToken).ContinueWithTCSTask(tcs, (Task<Uri> locationTask) =>
			{
				switch (locationTask.Status)
				{
					case TaskStatus.RanToCompletion:
						GoogleDriveAPI.ResumableUpload(locationTask.Result, contentType, length, writeAction, _oauth, cancellationToken).ContinueWithTCS(tcs, (File file) =>
						{
							FinishUpload(tcs, new GoogleDriveFile(file, this, _oauth));
						});
						break;

					case TaskStatus.Faulted:
						if (locationTask.Exception != null)
						{
							if (locationTask.Exception?.InnerException is CloudRateLimitException)
							{
								// A rate-limited location request is repeated after DelaySeconds ×
								// 1000 ms, so 5 seconds becomes 5000 ms.
								Utils.DelayExecute((locationTask.Exception.InnerException as CloudRateLimitException).DelaySeconds * 1000, cancellationToken, () =>
								{
									CreateFileWriteStreamTcs(tcs, name, length, writeAction, cancellationToken);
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

		public override ICloudFolder GetShared2MeFolder(string name, CancellationToken cancellationToken = default(CancellationToken))
		{
			// The name is used only on the first call. Later calls return the cached folder,
			// whatever name is passed.
			if (_shared2MeFolder == null)
			{
				_shared2MeFolder = new GoogleDriveFolder(Id + Utils.ROOTID_SHARED2MEFOLDER, name, this, _oauth);
			}
			return _shared2MeFolder;
		}

        public override bool IsSharedWithMeFile()
        {
            return _file != null && !_file.ownedByMe;
        }

        public override bool IsShared2MeFolder()
        {
            // Tests the folder key, not ownership; IsSharedWithMeFile checks ownership instead.
            return _folderKey == KnownFolderKey.SharedWithMe;
        }
	}
}

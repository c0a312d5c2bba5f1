/*
 * Represents a OneDrive folder: the root, an ordinary folder, or a synthetic Shared2Me folder
 * whose id is the parent id plus a suffix. Listing and searching page through OneDriveAPI results.
 * Each step pulls the $skiptoken out of the nextLink and recurses, adding entries to one list that
 * the recursion shares, then completes the TaskCompletionSource once at the end. Not-found and
 * not-modified faults turn into an empty result. New files come from an empty upload, or from an
 * upload session that sends the stream and can pick up again from a saved upload URL.
 */
namespace CloudStorageService.OneDrive
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using CloudStorageService.OAuth2;
    using System.IO;
    using System.Runtime.Serialization.Json;

    internal class OneDriveFolder : OneDriveEntry, ICloudFolder, ICloudFolderCreateFileUploadExternal, ICloudFolderCreateFileUpload, ICloudFolderSearchFiles
    {
        /// <summary>
        /// Filled by GetShared2MeFolder on its first call and returned from then on, so every call
        /// hands back the same instance.
        /// </summary>
        private OneDriveFolder _shared2MeFolder;

        // CloudFileRoot
        public OneDriveFolder(Item file, OneDriveFolder parentFolder, OAuth2Service oauth)
            : base(file, parentFolder, oauth)
        {
        }

        // CloudFolder, Shared2Me
        public OneDriveFolder(string folderId, string foldername, OneDriveFolder parentFolder, OAuth2Service oauth)
            : base(folderId, parentFolder, oauth)
        {
            // The base constructor here only receives the id, so the name is stored directly. It
            // may be null, as when GetFolderById is called without a name.
            this._name = foldername;
        }

        /// <summary>
        /// The first matching case decides the result, in this order: Shared2Me folder, item shared
        /// with the user, any folder with a parent, then the root, which has no parent.
        /// </summary>
        public override EntryCapability Capability
        {
            get
            {
                // The Shared2Me folder id is its parent's id with Utils.ROOTID_SHARED2MEFOLDER
                // appended, so a suffix check is enough to recognize it.
                if (_id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER))
                {
                    // entry is ShareMe folder, actually that is not a real file.
                    return EntryCapability.WritableFile;
                }

                if (_isSharedWithMe)
                {
                    // Shared items get WritableFile and Rename but no AllowCreateFolder.
                    return EntryCapability.WritableFile | EntryCapability.Rename;
                }

                if (_parentFolder != null)
                {
                    // Ordinary child folders keep whatever the base entry grants and add folder
                    // creation on top.
                    return base.Capability | EntryCapability.AllowCreateFolder;
                }

                // Root
                return EntryCapability.WritableFile | EntryCapability.AllowCreateFolder;
            }
        }

        public override SearchCapability SearchCapability
        {
            get
            {
                // The Shared2Me folder only supports listing its children, whatever the base would
                // report.
                if (_id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER))
                {
                    // entry is ShareMe folder, actually that is not a real file.
                    return SearchCapability.ListChildrenFiles;
                }

                return base.SearchCapability;
            }
        }

        /// <summary>
        /// Starts paging with no token and an empty list. The returned task finishes only when
        /// ListItemPages sees the last page or a failure.
        /// </summary>
        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
            {
                var entries = new List<ICloudEntry>();
                this.ListItemPages(tcs, cancellationToken, entries, null);
            });
        }

        /// <summary>
        /// Each call fetches one page. On success it either recurses with the next token or
        /// completes tcs with everything gathered so far. The same list goes down the recursion, so
        /// entries stay in page order.
        /// </summary>
        private void ListItemPages(TaskCompletionSource<ICloudEntry[]> tcs, CancellationToken cancellationToken, List<ICloudEntry> entries, string nextPageToken)
        {
            Task<Children> levelOfRequiredChildren = OneDriveAPI.List(_id, _oauth, nextPageToken, cancellationToken);
            levelOfRequiredChildren.ContinueWithTCSTask(tcs, (task) =>
            {
                switch (task.Status)
                {
                    case TaskStatus.RanToCompletion:
                        var fileList = task.Result;
                        this.RetrieveEntries(entries, fileList);
                        if (!string.IsNullOrEmpty(fileList.nextLink))
                        {
                            // nextLink is URL-unescaped first so the literal "$skiptoken=" can be
                            // found. For example, a nextLink ending in "%24skiptoken=abc" becomes
                            // "$skiptoken=abc" and yields "abc".
                            var nextToken = TryParseSkipToken(Uri.UnescapeDataString(fileList.nextLink));
                            // A nextLink with no token in it ends the paging, so the same first
                            // page is not requested again.
                            if (string.IsNullOrEmpty(nextToken))
                            {
                                tcs.TrySetResult(entries.ToArray());
                            }
                            else
                            {
                                this.ListItemPages(tcs, cancellationToken, entries, nextToken);
                            }
                        }
                        else
                        {
                            tcs.TrySetResult(entries.ToArray());
                        }

                        break;

                    case TaskStatus.Faulted:
                        // A missing folder or a not-modified reply resolves to an empty array
                        // instead of an error. In that case entries already gathered from earlier
                        // pages are dropped.
                        if (task.Exception.InnerException is CloudFileNotFoundException || task.Exception.InnerException is CloudNotModifiedException)
                        {
                            tcs.TrySetResult(new ICloudEntry[] { });
                        }
                        else
                        {
                            // The inner exceptions are forwarded, so callers see the original
                            // errors rather than one nested AggregateException.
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
        /// Search the items in this folder, or list all the items if searchName is empty,
        /// until all the pages are read or the search ends.
        /// </summary>
        /// <param name="searchName">keyword of search that need to be managed.</param>
        /// <param name="enumCloudEntryVirtualizationAction">called with the entries of each result page.
        /// When it is set, the returned result is empty.</param>
        /// <param name="cancellationToken">it supports cancellation operations as well.</param>
        /// <returns>the result of every CloudEntry list.</returns>
        public Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Wraps Search in one more task and passes its result through. When a callback is
            // given, that result is an empty array.
            return Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) => 
            {
                this.Search(searchName, searchOptions, enumCloudEntryVirtualizationAction, cancellationToken).ContinueWithTCS(tcs, (entries) => 
                {
                    tcs.SetResult(entries);
                });
            });
        }

        private Task<ICloudEntry[]> Search(string fileName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
            {
                var entries = new List<ICloudEntry>();
                // A null or empty search name falls back to a plain listing of this folder. The
                // callback then gets the whole listing in one call, not page by page.
                if (string.IsNullOrEmpty(fileName))
                {
                    this.List(cancellationToken).ContinueWithTCS(tcs, (items) =>
                    {
                        if (enumCloudEntryVirtualizationAction != null)
                        {
                            enumCloudEntryVirtualizationAction(items);
                            // Once the callback has taken the entries, the result is emptied so
                            // the caller does not receive them a second time.
                            items = new ICloudEntry[] { };
                        }

                        tcs.SetResult(items);
                    });
                }
                else
                {
                    this.SearchItemPages(tcs, enumCloudEntryVirtualizationAction, cancellationToken, entries, null, fileName, searchOptions);
                }
            });
        }

        /// <summary>
        /// Search counterpart of ListItemPages. Each page becomes its own list, which goes to the
        /// callback if there is one and is then added to the shared list. The final result is the
        /// shared list, or an empty array when a callback received the pages.
        /// </summary>
        private void SearchItemPages(TaskCompletionSource<ICloudEntry[]> tcs, 
                                                            Action<ICloudEntry[]> enumCloudEntryVirtualizationAction,
                                                            CancellationToken cancellationToken, List<ICloudEntry> entries, string nextPageToken, string searchName, SearchOptions searchOptions)
        {
            Task<Children> levelOfRequiredChildren = OneDriveAPI.Search(this._id, searchName, searchOptions, _oauth, nextPageToken, cancellationToken);
            levelOfRequiredChildren.ContinueWithTCSTask(tcs, (task) =>
            {
                switch (task.Status)
                {
                    case TaskStatus.RanToCompletion:
                        var fileList = task.Result;
                        List<ICloudEntry> resultListEntries = new List<ICloudEntry>();
                        // With isSearch set, the folder itself is dropped from the results and the
                        // entries are created with no parent folder.
                        this.RetrieveEntries(resultListEntries, fileList, true);
                        // The shared list grows even when a callback is set, although the callback
                        // path finally returns an empty array.
                        entries.AddRange(resultListEntries);
                        if (enumCloudEntryVirtualizationAction != null)
                        {
                            enumCloudEntryVirtualizationAction(resultListEntries.ToArray());
                        }

                        if (!string.IsNullOrEmpty(fileList.nextLink))
                        {
                            var nextToken = TryParseSkipToken(Uri.UnescapeDataString(fileList.nextLink));
                            if (string.IsNullOrEmpty(nextToken))
                            {
                                if (enumCloudEntryVirtualizationAction == null)
                                {
                                    tcs.TrySetResult(entries.ToArray());
                                }
                                else
                                {
                                    tcs.TrySetResult(new ICloudEntry[] { });
                                }
                            }
                            else
                            {
                                this.SearchItemPages(tcs, enumCloudEntryVirtualizationAction, cancellationToken, entries, nextToken, searchName, searchOptions);
                            }
                        }
                        else
                        {
                            if (enumCloudEntryVirtualizationAction == null)
                            {
                                tcs.TrySetResult(entries.ToArray());
                            }
                            else
                            {
                                tcs.TrySetResult(new ICloudEntry[] { });
                            }
                        }

                        break;

                    case TaskStatus.Faulted:
                        // Same fault mapping as in listing: not-found or not-modified gives an
                        // empty array, and other errors are forwarded.
                        if (task.Exception.InnerException is CloudFileNotFoundException || task.Exception.InnerException is CloudNotModifiedException)
                        {
                            tcs.TrySetResult(new ICloudEntry[] { });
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
        /// Turns each item of one page into an entry and appends it. In a search only, the item
        /// with this folder's own id is skipped, and inside the Shared2Me folder any item that has
        /// a parent id is skipped. Listed entries get this folder as parent, while search results
        /// get null.
        /// </summary>
        private void RetrieveEntries(List<ICloudEntry> entries, Children fileList, bool isSearch = false)
        {
            for (var i = 0; i < fileList.value.Length; i++)
            {
                var entry = fileList.value[i];
                if (isSearch && entry.id == _id)
                {
                    continue;
                }

                if (isSearch && _id != null && _id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER))
                {
                    // in the Shared2Me folder only items without a parent reference are kept.
                    if (entry.parentReference != null && entry.parentReference.id != null)
                    {
                        continue;
                    }
                }

                entries.Add(CreateOneDriveEntry(entry, isSearch ? null : this, _oauth));
            }
        }

        /// <summary>
        /// Returns the value of the last $skiptoken parameter, cut at the next "&amp;$", or an
        /// empty string when there is none. For "...?$top=10&amp;$skiptoken=XY&amp;$select=id", the
        /// substring "$skiptoken=XY&amp;$select=id" is cut to "$skiptoken=XY", and removing the
        /// prefix gives "XY".
        /// </summary>
        private string TryParseSkipToken(string nextLink)
        {
            string strNextPageToken = string.Empty;
            if (!string.IsNullOrEmpty(nextLink))
            {
                int index = nextLink.LastIndexOf("$skiptoken=");
                if (index != -1)
                {
                    string tokenStr = nextLink.Substring(index);
                    // A parameter that follows the token ends it only if its name starts with "$".
                    // A plain "&name=" parameter stays inside the token.
                    index = tokenStr.IndexOf("&$");
                    if (index != -1)
                    {
                        tokenStr = tokenStr.Substring(0, index);
                    }

                    strNextPageToken = tokenStr.Substring("$skiptoken=".Length);
                }
            }

            return strNextPageToken;
        }

        /// <summary>
        /// Creates a zero-length file through OneDriveAPI.UploadEmpty and wraps the returned item
        /// as a file in this folder. CreateFileUpload also relies on this for empty streams.
        /// </summary>
        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                OneDriveAPI.UploadEmpty(name, _id, _oauth, cancellationToken)
                           .ContinueWithTCS(tcs, (item) =>
                           {
                               tcs.TrySetResult(new OneDriveFile(item, this, _oauth));
                           });
            });
        }

        /// <summary>
        /// Faults in folder creation go through CloudFileNotFoundHandler instead of being handled
        /// inline. On success the new folder gets this folder as its parent.
        /// </summary>
        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            return Task<ICloudFolder>.Factory.StartNewTCS((tcs) =>
            {
                OneDriveAPI.CreateFolder(name, _id, _oauth, cancellationToken)
                           .ContinueWithExceptionHandlerTCS(tcs, (folder) =>
                                                                    {
                                                                        tcs.TrySetResult(new OneDriveFolder(folder, this, _oauth));
                                                                    }, this.CloudFileNotFoundHandler<ICloudFolder>);
            });
        }

        /// <summary>
        /// Sends the whole stream through a new upload session. Unlike CreateFileUpload, it has no
        /// empty-stream shortcut and no resume path.
        /// </summary>
        public Task<ICloudFile> CreateFileUploadExternal(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                OneDriveAPI.CreateUploadSession(name, _id, _oauth, cancellationToken, false)
                           .ContinueWithTCS(tcs, (session) =>
                           {
                               // The upload starts at the first range the new session expects.
                               // stream.Length is read here, so the stream must support Length.
                               OneDriveAPI.ResumableUploadMain(session.uploadUrl, session.nextExpectedRanges[0], stream.Length, stream, progress, _oauth, cancellationToken)
                                          .ContinueWithTCS(tcs, (item) =>
                                          {
                                              tcs.TrySetResult(new OneDriveFile(item, this, _oauth));
                                          });
                           });
            });
        }

        /// <summary>
        /// Starts a new session when extraResumableData is null. Otherwise extraResumableData is
        /// taken as the upload URL of an earlier session: its status is queried for the next range,
        /// and the upload continues from that point.
        /// </summary>
        public Task<ICloudFile> CreateFileUpload(string name, Stream stream, CancellationToken cancellationToken, Action<long> progress, object extraResumableData = null)
        {
            // An empty stream skips the session entirely and creates the file through an empty
            // upload.
            if (stream.Length == 0)
            {
                return CreateFile(name, cancellationToken);
            }

            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                if(extraResumableData == null)
                {
                    OneDriveAPI.CreateUploadSession(name, _id, _oauth, cancellationToken, false)
                               .ContinueWithTCS(tcs, (session) =>
                               {
                                   OneDriveAPI.ResumableUploadMain(session.uploadUrl, session.nextExpectedRanges[0], stream.Length, stream, progress, _oauth, cancellationToken)
                                              .ContinueWithExceptionHandlerTCS(tcs, (item) =>
                                              {
                                                  tcs.TrySetResult(new OneDriveFile(item, this, _oauth));
                                              }, this.ResumableUploadExceptionHandler<ICloudFile>, session.uploadUrl);
                               });
                }
                else
                {
                    // The as cast gives null when extraResumableData is not a string.
                    var uploadUrl = extraResumableData as string;
                    // The next range comes from the session status, taking the place that
                    // nextExpectedRanges[0] has for a new session.
                    OneDriveAPI.RequestUploadStatus(uploadUrl, _oauth, cancellationToken)
                               .ContinueWithExceptionHandlerTCS(tcs, (nextRange) =>
                               {
                                   OneDriveAPI.ResumableUploadMain(uploadUrl, nextRange, stream.Length, stream, progress, _oauth, cancellationToken)
                                              .ContinueWithExceptionHandlerTCS(tcs, (item) => 
                                              {
                                                  tcs.TrySetResult(new OneDriveFile(item, this, _oauth));
                                              }, this.ResumableUploadExceptionHandler<ICloudFile>, uploadUrl);
                               }, this.ResumableUploadExceptionHandler<ICloudFile>, uploadUrl);
                }
            });
        }

        /// <summary>
        /// Get the Shared2Me folder of the CloudService root folder.
        /// </summary>
        /// <param name="name">the name of folder.</param>
        /// <param name="cancellationToken">it supports cancellation operations as well.</param>
        /// <returns>the CloudEntry of Shared2Me folder info.</returns>
        public override ICloudFolder GetShared2MeFolder(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Built on the first call only, with its id formed as this folder's id plus the
            // suffix. Later calls ignore the name argument.
            if (this._shared2MeFolder == null)
            {
                this._shared2MeFolder = new OneDriveFolder(this.Id + Utils.ROOTID_SHARED2MEFOLDER, name, this, this._oauth);
            }

            return this._shared2MeFolder;
        }

        /// <summary>
        /// Check if the entry is a file shared with the current user.
        /// </summary>
        /// <returns>true if this is a file shared and it is not created by the user else false.</returns>
        public override bool IsSharedWithMeFile()
        {
            return this._isSharedWithMe;
        }

        /// <summary>
        /// Check if the entry is the Shared2Me folder.
        /// </summary>
        /// <returns>true if this is the Shared2Me folder.</returns>
        public override bool IsShared2MeFolder()
        {
            return this.Id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER);
        }
    }
}

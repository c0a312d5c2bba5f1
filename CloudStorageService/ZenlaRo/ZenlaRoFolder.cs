/*
 * Represents one of two virtual ZenlaRo folders, identified by its id alone: "ZenlaRo" lists the
 * shared file list, "SharedFiles" lists tracked share-link files, and any other id lists nothing.
 * Uploads create new files through ZenlaRoAPI, wildcard search filters the shared file list, and
 * single-file search asks the service by name. Every file produced here carries the folder id as
 * its extra info, which later tells the file its parent and whether it is tracked. The folder
 * exposes no entry capabilities and cannot create subfolders or give a share link.
 */
using CloudStorageCommonCrossPlatform;
using CloudStorageService;
using PackageServiceCore.CloudStorageCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ZenlaRo
{
    internal class ZenlaRoFolder : ZenlaRoEntry, ICloudFolder, ICloudFolderCreateFileWrite, ICloudFolderSearch, ICloudFolderListTrackShareLink, ICloudFolderSearchFiles
    {
        private const string ZenlaRoFolderName = "MockedZenlaRoFolder";

        /// <summary>
        /// The id doubles as the display name. It is a single segment, so every other id part reads
        /// as empty.
        /// </summary>
        public ZenlaRoFolder(string id, ZenlaRoService service)
            : base(id, id, service)
        {
        }

        public Task<ICloudFile> CreateFileWriteStream(string packageName, long length, Func<long, System.IO.Stream, Task> writeAction,
            CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((TaskCompletionSource<ICloudFile> tcs) =>
            {
                bool isDirectZenlaRoFolder = false;
                bool isIncludeZenlaRoMetadata = true;
                string srcCloudType = string.Empty;
                // A .roaming package goes directly to the ZenlaRo folder without metadata and
                // names zenlaro as the source cloud; any other package sends an empty cloud type.
                if (Path.GetExtension(packageName).Equals(".roaming", StringComparison.CurrentCultureIgnoreCase))
                {
                    isDirectZenlaRoFolder = true;
                    isIncludeZenlaRoMetadata = false;
                    srcCloudType = "zenlaro";
                }
                // Passes "0" where WriteStream passes an existing file's id.
                ZenlaRoAPI.UploadFile(packageName, "0", length, srcCloudType, isDirectZenlaRoFolder, isIncludeZenlaRoMetadata,
                    writeAction, this._service, cancellationToken).ContinueWithTCS(tcs, info =>
                    {
                        // The new file's extra info is this folder's id, so a file created in
                        // SharedFiles reports itself as tracked.
                        tcs.TrySetResult(new ZenlaRoFile(info, _service, _id));
                    });
            });
        }

        /// <summary>
        /// Replaces the base set instead of extending it, so the folder reports none of Delete,
        /// Rename or ReadStream.
        /// </summary>
        public override EntryCapability Capability => EntryCapability.None;

        public override Task<Uri> GetSharedLink()
        {
            // Throws synchronously instead of returning a faulted task.
            throw new NotSupportedException();
        }

        public Task<ICloudEntry[]> List(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((TaskCompletionSource<ICloudEntry[]> tcs) =>
            {
                List<ICloudEntry> entries = new List<ICloudEntry>();

                // SharedFiles delegates to ListTrackShareLinkFiles, which checks the same id
                // again.
                if (_id == "SharedFiles")
                {
                    ListTrackShareLinkFiles(cancellationToken).ContinueWithTCS(tcs, (trackFiles) =>
                    {
                        entries.AddRange(trackFiles);
                        tcs.TrySetResult(entries.ToArray());
                    });
                }
                else if (_id == "ZenlaRo")
                {
                    // Each listed item becomes a loaded file entry whose extra info is "ZenlaRo".
                    ZenlaRoAPI.GetSharedFileList(_service, cancellationToken: cancellationToken).ContinueWithTCS(tcs, (fileList) =>
                    {
                        foreach (var file in fileList.items)
                        {
                            entries.Add(new ZenlaRoFile(file, _service, _id));
                        }
                        tcs.TrySetResult(entries.ToArray());
                    });
                }
                else
                {
                    // Any other folder id yields an empty array rather than an error.
                    tcs.TrySetResult(new ICloudEntry[0]);
                }
            });
        }

        public Task<ICloudEntry[]> SearchFiles(string searchName, SearchOptions searchOptions, Action<ICloudEntry[]> enumCloudEntryVirtualizationAction,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((TaskCompletionSource<ICloudEntry[]> tcs) =>
            {
                List<ICloudEntry> entries = new List<ICloudEntry>();
                ZenlaRoAPI.GetSharedFileList(_service, cancellationToken:cancellationToken).ContinueWithTCS(tcs, (fileList) =>
                {
                    // Turns a wildcard into a regex: Escape produces \? and \*, which become . and
                    // .*, so "re?ort*.pdf" becomes "re.ort.*\.pdf". The pattern is unanchored and
                    // matches anywhere in the name, so "a.txt" also matches "data.txt.bak".
                    string regexMatchStr = System.Text.RegularExpressions.Regex.Escape(searchName);
                    regexMatchStr = regexMatchStr.Replace("\\?", ".");
                    regexMatchStr = regexMatchStr.Replace("\\*", ".*");

                    foreach (var file in fileList.items)
                    {
                        // Matching ignores case.
                        Match match = System.Text.RegularExpressions.Regex.Match(file.name, regexMatchStr, RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            entries.Add(new ZenlaRoFile(file, _service, _id));
                        }
                    }

                    // With a callback, the matches go to it and the task completes with an empty
                    // array; without one, the task returns the matches.
                    enumCloudEntryVirtualizationAction?.Invoke(entries.ToArray());
                    if (enumCloudEntryVirtualizationAction == null)
                    {
                        tcs.TrySetResult(entries.ToArray());
                    }
                    else
                    {
                        tcs.TrySetResult(new ICloudEntry[0]);
                    }
                });
            });
        }

        public Task<ICloudEntry[]> ListTrackShareLinkFiles(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS((tcs) =>
            {
                // Only the SharedFiles folder holds tracked links; any other folder gets an empty
                // array.
                if (_id == "SharedFiles")
                {
                    ZenlaRoAPI.ListTrackShareLinkFiles(_service, cancellationToken).ContinueWithTCS(tcs, (TrackShareLinkFileList fileList) =>
                    {
                        TrackShareLinkFileInfo[] trackShareInfo = fileList.data;
                        List<ICloudEntry> entries = new List<ICloudEntry>();
                        foreach (var file in trackShareInfo)
                        {
                            // Each record becomes a tracked file whose id starts with the link id
                            // and ends with the real file id.
                            entries.Add(new ZenlaRoFile(file, _service, _id));
                        }

                        tcs.TrySetResult(entries.ToArray());
                    });
                }
                else
                {
                    tcs.TrySetResult(new ICloudEntry[0]);
                }
            });
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            // An empty file is an upload of length 0 with an empty writer, so .roaming names take
            // the same direct path as in CreateFileWriteStream.
            return CreateFileWriteStream(name, 0, Utils.EmptyDownloadUploadAction, cancellationToken);
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            // Thrown synchronously, not through the returned task.
            throw new CloudCreateFolderNotSupportException();
        }

        public Task<ICloudFile> SearchFile(string fileName)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((tcs) =>
            {
                // Always searches the zenlaro cloud, whatever this folder's id, and gives the
                // found file this folder's id as its extra info.
                ZenlaRoAPI.SearchFile(_service, "zenlaro", fileName).ContinueWithTCS(tcs, (file) =>
                {
                    tcs.TrySetResult(new ZenlaRoFile(file, _service, _id));
                });
            });
        }
    }
}

/*
 * Represents one ZenlaRo cloud file. It can be built from a plain file listing or from a tracked
 * share-link record, and supports rename, ranged download, upload over itself, share links,
 * stopping a share and re-share URIs. Its identity is packed into a semicolon-separated id
 * (id;url;cloud;cloudUserId;extraInfo;realId), which the base entry splits, so later calls read
 * the file id, cloud name and URL from that string. Each operation calls ZenlaRoAPI, and where the
 * server returns new file info, it is wrapped in a fresh ZenlaRoFile that keeps the same extra
 * info.
 */
using CloudStorageCommonCrossPlatform;
using CloudStorageService;
using PackageServiceCore.CloudStorageCommon;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.ZenlaRo
{
    internal class ZenlaRoFile : ZenlaRoEntry, ICloudFile, ICloudFileReadWrite, ICloudFileStopShare, ICloudFileReShare, ICloudFileTrackedFile
    {
        /// <summary>
        /// Byte size. It is filled from FileInfo.fileSize by OnLoad or from tracked metadata, and
        /// stays 0 for an entry built from a bare id until Load runs.
        /// </summary>
        private long _size;

        /// <summary>
        /// Takes an id that is already packed; every field beyond id and name stays unset until
        /// Load runs.
        /// </summary>
        public ZenlaRoFile(string id, string name, ZenlaRoService service) : base(id, name, service)
        {
        }

        /// <summary>
        /// compose InternalEntryId's id,url,cloud,cloudUserId
        /// Instance _size to info.fileSize
        /// </summary>
        /// <param name="info"></param>
        /// <param name="service"></param>
        public ZenlaRoFile(FileInfo info, ZenlaRoService service, string extraInfo = "") : this(info.id + ";" + info.url + ";" + info.cloud + ";" + info.cloudUserId + ";" + extraInfo + ";" + string.Empty, info.name, service)
        {
            // Fills the URL, dates and size straight from the listing, so the entry counts as
            // loaded without another server call.
            OnLoad(info);
        }

        /// <summary>
        /// For a tracked share link, the first id segment is the link's id and the last is the
        /// underlying file's id. InternalFileId therefore resolves to the real file, while
        /// StopShare uses the link id.
        /// </summary>
        public ZenlaRoFile(TrackShareLinkFileInfo info, ZenlaRoService service, string extraInfo) : this(info.id + ";" + info.trackingUrl + ";" + info.cloudName + ";" + info.cloudUserID + ";" + extraInfo + ";" + info.fileMetadata.id, info.fileMetadata.name, service)
        {
            _url = info.trackingUrl;
            // Metadata dates arrive as strings; ConvertToDateTime yields DateTime.MinValue when
            // neither of its formats parses.
            _createdTime = ConvertToDateTime(info.fileMetadata.created);
            _modifiedTime = ConvertToDateTime(info.fileMetadata.modified);
            _size = info.fileMetadata.size;
            // Marked loaded because the record supplied every field OnLoad would set.
            _loaded = true;
        }

        protected override void OnLoad(FileInfo file)
        {
            base.OnLoad(file);
            // The base sets the URL and dates; size is the only file-specific field.
            _size = file.fileSize;
        }

        /// <summary>
        /// ReadStream is already in the base set, so the OR effectively adds WriteStream and keeps
        /// Delete and Rename.
        /// </summary>
        public override EntryCapability Capability => base.Capability | (EntryCapability.ReadStream | EntryCapability.WriteStream);

        public long FileSize => _size;

        /// <summary>
        /// Files listed under the SharedFiles folder carry that folder id as their extra info
        /// segment, while files listed under the ZenlaRo folder carry ZenlaRo.
        /// </summary>
        public bool IsTrackedFile => InternalEntryExtraInfo == "SharedFiles";

        public override Task<ICloudEntry> Rename(string name)
        {
            // Names longer than 123 characters are rejected before any request is made; a name of
            // exactly 123 characters passes.
            if (name.Length > 123)
            {
                throw new CloudNameTooLongException();
            }
            return Task<ICloudEntry>.Factory.StartNewTCS((TaskCompletionSource<ICloudEntry> tcs) =>
            {
                // Renames by the real file id, so a tracked link renames its underlying file. The
                // result is a new entry, and this instance keeps its old name.
                ZenlaRoAPI.RenameFile(_service, InternalFileId, name).ContinueWithTCS(tcs, (fileInfo) =>
                {
                    tcs.TrySetResult(new ZenlaRoFile(fileInfo, _service, InternalEntryExtraInfo));
                });
            });
        }

        public Task ReadStream(Func<long, System.IO.Stream, Task> readAction, long rangeOffset, long rangeSize,
            CancellationToken cancellationToken)
        {
            // The range offset, range size and cancellation token are passed to the download call
            // unchanged.
            return ZenlaRoAPI.DownLoadFile(this._service, InternalFileId, rangeOffset, rangeSize, readAction, cancellationToken);
        }

        public Task<ICloudFile> WriteStream(long length, Func<long, System.IO.Stream, Task> writeAction, CancellationToken cancellationToken)
        {
            return Task<ICloudFile>.Factory.StartNewTCS((TaskCompletionSource<ICloudFile> tcs) =>
            {
                bool isDirectZenlaRoFolder = false;
                bool isIncludeZenlaRoMetadata = true;
                // A .roaming name goes directly to the ZenlaRo folder without ZenlaRo metadata.
                // The extension test ignores case, so data.ROAMING also matches.
                if (Path.GetExtension(_name).Equals(".roaming", StringComparison.CurrentCultureIgnoreCase))
                {
                    isDirectZenlaRoFolder = true;
                    isIncludeZenlaRoMetadata = false;
                }
                // Uploads over the existing file id and its recorded cloud name.
                ZenlaRoAPI.UploadFile(_name, InternalFileId, length, InternalEntryCloud, isDirectZenlaRoFolder,
                    isIncludeZenlaRoMetadata, writeAction, this._service, cancellationToken).ContinueWithTCS(tcs, fileInfo =>
                {
                    tcs.TrySetResult(new ZenlaRoFile(fileInfo, _service, InternalEntryExtraInfo));
                });
            });
        }

        public override Task<Uri> GetSharedLink()
        {
            return Task<Uri>.Factory.StartNewTCS((TaskCompletionSource<Uri> tcs) =>
            {
                // A URL stored in the id takes priority: for listed files it is FileInfo.url, and
                // for tracked files it is the tracking URL.
                if (!string.IsNullOrEmpty(InternalEntryUrl))
                {
                    tcs.TrySetResult(new Uri(InternalEntryUrl));
                    return;
                }

                // An entry built from a bare id has no URL segment, so it is loaded first to fill
                // _url from the shared file list.
                if (!Loaded)
                {
                    Load().ContinueWithTCS(tcs, () =>
                    {
                        tcs.TrySetResult(new Uri(_url));
                    });
                    return;
                }

                tcs.TrySetResult(new Uri(_url));
            });
        }

        public Task StopShare()
        {
            // Uses the entry id, which for a tracked file is the share link's id rather than the
            // file id.
            return ZenlaRoAPI.StopShareForTrackShareLinkFile(_service, InternalEntryId);
        }

        public Task<Uri> GetReShareUri(Uri uri)
        {
            return Task<Uri>.Factory.StartNewTCS((tcs) =>
            {
                // Passes the given URI to the service as-is and completes with the URI it returns.
                ZenlaRoAPI.GetReShareUri(_service, uri).ContinueWithTCS(tcs, (newUri) =>
                {
                    tcs.TrySetResult(newUri);
                });
            });
        }

        /// <summary>
        /// Tries the general parse first, then a day-first dotted pattern with a 24-hour time. A
        /// failed TryParseExact leaves DateTime.MinValue, so bad input never throws.
        /// </summary>
        private DateTime ConvertToDateTime(string dateTime)
        {
            DateTime resultTime;
            if (!DateTime.TryParse(dateTime, out resultTime))
            {
                DateTime.TryParseExact(dateTime, "dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture,
                    DateTimeStyles.None, out resultTime);
            }

            return resultTime;
        }
    }
}

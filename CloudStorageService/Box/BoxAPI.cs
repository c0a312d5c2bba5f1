/*
 * Wraps the Box 2.0 REST endpoints for account info, listing, search, download, upload
 * (single-shot, chunked and through an external uploader), update, delete, restore, rename,
 * thumbnails, sharing, copy and move. Each public method builds a URL and passes a callback to
 * oauth.HttpExecute (or to the external uploader or downloader helpers), which hands it a
 * TaskCompletionSource and a request to configure. The callback sets the method, headers and body,
 * waits for the body write, then parses the JSON reply into the completion source. Failures along
 * the chain go to HandleException, which turns web, HTTP and IO errors into the Cloud* exception
 * types. A chunked upload runs in order: UploadSessionStart, UploadPart for each chunk, ListParts
 * or GetSession as needed, then CommitUpload.
 */
using CloudStorageService.OAuth2;
using static CloudStorageService.ExternalManager;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    static class BoxAPI
    {
        /// <summary>
        /// Each serializer is built once and reused by every method that parses or reports its
        /// type, so no call pays to construct one.
        /// </summary>
        private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));
        private static readonly DataContractJsonSerializer FileCollectionSerializer = new DataContractJsonSerializer(typeof(FileCollection));
        private static readonly DataContractJsonSerializer ErrorSerializer = new DataContractJsonSerializer(typeof(Error));
        private static readonly DataContractJsonSerializer UserItemSerializer = new DataContractJsonSerializer(typeof(UserStatus));
        private static readonly DataContractJsonSerializer ChunkedUploadSessionInfoSerializer = new DataContractJsonSerializer(typeof(ChunkedUploadSessionInfo));
        private static readonly DataContractJsonSerializer PartSerializer = new DataContractJsonSerializer(typeof(Part));
        private static readonly DataContractJsonSerializer ListPartsSerializer = new DataContractJsonSerializer(typeof(ListParts));
        public const string UserURL = "https://api.box.com/2.0/users/me";

        /// <summary>
        /// Metadata calls go to the api host; content uploads use the separate upload host below.
        /// The id is appended straight after the trailing slash.
        /// </summary>
        private const string FoldersURL = "https://api.box.com/2.0/folders/";
        private const string FilesURL = "https://api.box.com/2.0/files/";
        private const string UploadFilesURL = "https://upload.box.com/api/2.0/files/";

        /// <summary>
        /// A session is created by POSTing here; later chunk, list and commit calls take their URLs
        /// from the caller.
        /// </summary>
        private const string UploadSessionsURL = "https://upload.box.com/api/2.0/files/upload_sessions";
        private const string SearchURL = "https://api.box.com/2.0/search";



        public static Task<UserStatus> GetAccountInfo(OAuth2Service oauth)
        {
            // No method is set, so this request is a plain read; the reply body is parsed as the
            // current user's status.
            return oauth.HttpExecute<UserStatus>(UserURL, (tcs, req) =>
            {
                req.GetJsonResponse<UserStatus>(UserItemSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<File> Folder(string folderId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(FoldersURL + folderId, (tcs, req) =>
            {
                req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<FileCollection> FolderItems(string folderId, int offset, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The fields list trims the reply to these properties, and limit=1000 caps one page. A
            // caller pages by raising offset, e.g. 0, then 1000, then 2000, until a page comes
            // back short. folderId is inserted without escaping.
            string url = FoldersURL + folderId + "/items?fields=created_at,created_by,etag,modified_at,content_modified_at,modified_by,name,owned_by,parent,path,path_id,shared_link,shared_link_enabled,size&limit=1000&offset=" + offset;
            return oauth.HttpExecute<FileCollection>(url, (tcs, req) =>
            {
                req.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<FileCollection> SearchItems(string folderId, int offset, string searchName, bool searchContent, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken))
        {
            // With searchContent true the query ends with content_types=name,file_content, so file
            // bodies are searched as well as names; otherwise only names match.
            var content_types = searchContent ? ",file_content" : "";
            // Only searchName is URL-escaped; folderId and offset are inserted as they are.
            // Results are scoped to descendants of the given folder.
            string url = SearchURL + "?query=" + Uri.EscapeDataString(searchName) + "&ancestor_folder_ids=" + folderId + "&content_types=name" + content_types + "&limit=1000&offset=" + offset;
            return oauth.HttpExecute<FileCollection>(url, (tcs, req) =>
            {
                req.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<File> File(string fileId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(FilesURL + fileId, (tcs, req) =>
            {
                req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task Download(string fileId, Func<long, Stream, Task> streamAction, long rangeOffset, long rangeSize, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // The range offset and size go to GetStreamResponse, which passes the response data to
            // streamAction. VoidTaskResult stands in for a missing result type.
            return oauth.HttpExecute<VoidTaskResult>(FilesURL + fileId + "/content", (tcs, req) =>
            {
                req.GetStreamResponse(rangeOffset, rangeSize, streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task DownloadExternal(string fileId, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth)
        {
            // Uses the external downloader rather than a request, and completes with
            // CompleteWithTCS, so its failures are not mapped through HandleException.
            return oauth.ExternalDownloaderExecute<VoidTaskResult>(FilesURL + fileId + "/content", (tcs, downloader) =>
            {
                downloader.DownloadToStreamAsync(stream, cancellationToken, progress).CompleteWithTCS(tcs);
            });
        }

        public static Task<File> CreateFolder(string parentId, string folderName, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // Creation POSTs to the bare folders URL; the parent comes from the body, not the
            // path.
            return oauth.HttpExecute<File>(FoldersURL, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                // Backslashes are doubled before quotes are escaped; in the other order the
                // backslash added for a quote would be doubled again. Example: a"b\c becomes
                // a\"b\\c. parentId is inserted unescaped.
                string body = "{\"name\":\"" + folderName.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\", \"parent\":{\"id\": \"" + parentId + "\"}}";

                // The reply is read only after the body write finishes; a failed write goes to
                // HandleException and no response is requested.
                req.SetStringBody(body, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }



        public static Task<File> UploadFile(string fileName, string folderId, Stream stream, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return oauth.HttpExecute<File>(UploadFilesURL + "content", (tcs, req) =>
            {
                // folder_id is placed before the file part, and the MIME type is picked from the
                // file name's extension.
                var folderPart = new MultiPart.ParameterPart("folder_id", folderId);
                var filePart = new MultiPart.StreamPart("file", fileName, CloudMimeTypeMapping.GetMimeType(fileName), stream);
                MultiPart.SetMultipart(req, new MultiPart.Part[] { folderPart, filePart }, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    // The upload reply is a collection, not a single item, so the uploaded file is
                    // taken as its first entry.
                    req.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, files =>
                    {
                        tcs.SetResult(files.files[0]);
                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Same as the stream overload, except the body is produced by streamAction, and length
        /// must be known up front to declare the part's size.
        /// </summary>
        public static Task<File> UploadFile(string fileName, string folderId, long length, Func<long, Stream, Task> streamAction, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return oauth.HttpExecute<File>(UploadFilesURL + "content", (tcs, req) =>
            {
                var folderPart = new MultiPart.ParameterPart("folder_id", folderId);
                var filePart = new MultiPart.StreamActionPart("file", fileName, CloudMimeTypeMapping.GetMimeType(fileName), length, streamAction);
                MultiPart.SetMultipart(req, new MultiPart.Part[] { folderPart, filePart }, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, files =>
                    {
                        tcs.SetResult(files.files[0]);
                    }, HandleException);
                }, HandleException);
            });
        }

        public static Task<ChunkedUploadSessionInfo> UploadSessionStart(string fileName, string folderId, long length, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return oauth.HttpExecute<ChunkedUploadSessionInfo>(UploadSessionsURL, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                // file_size is written as an unquoted JSON number while folder_id and file_name
                // are strings; the name is escaped as in CreateFolder.
                string body = "{\"folder_id\":\"" + folderId + "\",\"file_size\":" + length + ",\"file_name\":\"" + fileName.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"}";
                req.SetStringBody(body, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<ChunkedUploadSessionInfo>(ChunkedUploadSessionInfoSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<ListParts> ListParts(string url, string sessionId, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // A plain read of the caller-supplied session parts URL; the sessionId argument does
            // not appear in the request.
            return oauth.HttpExecute<ListParts>(url, ((tcs, req) =>
            {
                req.GetJsonResponse<ListParts>(ListPartsSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            }));
        }

        public static Task<ChunkedUploadSessionInfo> GetSession(string url, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // Reads session state from a caller-supplied URL, for example to inspect a session
            // after a failed chunk.
            return oauth.HttpExecute<ChunkedUploadSessionInfo>(url, ((tcs, req) =>
            {
                req.GetJsonResponse<ChunkedUploadSessionInfo>(ChunkedUploadSessionInfoSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            }));
        }

        public static Task<Part> UploadPart(string url, string fileName, Stream stream, long offset, long totalLength, string sessionId, Action<long> subProcessAction, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return oauth.HttpExecute<Part>(url, (tcs, req) =>
            {
                req.Method = "PUT";
                // The chunk is hashed before it is sent, so the stream is rewound first; the whole
                // chunk is held in memory for the hash.
                stream.Position = 0;
                byte[] buf = new byte[stream.Length];
                stream.Read(buf, 0, buf.Length);
                // The SHA-1 of the chunk goes in Base64 in the digest header as sha=<hash>.
                var sha1 = Convert.ToBase64String(ExternalCryptographic.SHA1(buf));
                req.Headers.Add("digest", "sha=" + sha1);
                // The range end is inclusive. Example: offset 8388608 with an 8388608-byte chunk
                // of a 20000000-byte file gives " bytes 8388608-16777215/20000000".
                req.Headers.Add("content-range", " bytes " + offset + "-" + (offset + stream.Length - 1) + "/" + totalLength);

                req.ContentType = "application/octet-stream";
                // Reading for the hash left the stream at its end, so it is rewound again before
                // the body upload reads it.
                stream.Position = 0;

                // The upload action copies the stream into the body and reports progress to
                // subProcessAction; the part record is parsed only after the write completes.
                req.SetStreamBody(stream.Length, Utils.UploadAction(stream, cancellationToken, subProcessAction), cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<Part>(PartSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> CommitUpload(string url, string sessionId, UploadPart[] parts, Stream fileStream, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return oauth.HttpExecute<File>(url, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                // Builds {"parts":[...]} by hand, with part_id quoted and offset and size as
                // numbers. Two parts give
                // {"parts":[{"part_id":"A","offset":0,"size":8},{"part_id":"B","offset":8,"size":4}]};
                // no parts give {"parts":[]}.
                StringBuilder sb = new StringBuilder("{\"parts\":[");

                for (int i = 0; i < parts.Length; i++)
                {
                    sb.Append("{\"part_id\":\"" + parts[i].partId + "\",\"offset\":" + parts[i].offset + ",\"size\":" + parts[i].size + "}");
                    // A comma goes between entries but not after the last, which keeps the array
                    // valid JSON.
                    if (i + 1 < parts.Length)
                        sb.Append(",");
                }
                sb.Append("]}");
                // The commit digest covers the whole file, so the full fileStream is rewound and
                // read into memory here.
                fileStream.Position = 0;
                var buff = new byte[fileStream.Length];
                fileStream.Read(buff, 0, buff.Length);
                var sha1 = Convert.ToBase64String(ExternalCryptographic.SHA1(buff));
                req.Headers.Add("digest", "sha=" + sha1);
                req.SetStringBody(sb.ToString(), cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    // The committed file arrives inside a collection, and the first entry becomes
                    // the result.
                    req.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, files =>
                    {
                        tcs.SetResult(files.files[0]);
                    }, HandleException);
                }, HandleException);
            });
        }



        public static Task<File> UploadFileExternal(string fileName, string folderId, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth)
        {
            // External-uploader form of the single-shot upload, which reports progress through the
            // progress callback and maps errors through HandleException.
            return oauth.ExternalUploaderExecute<File>(UploadFilesURL + "content", (tcs, uploader) =>
            {
                var folderPart = new ExternalParameterPart("folder_id", folderId);
                var filePart = new ExternalFileStreamPart("file", fileName, CloudMimeTypeMapping.GetMimeType(fileName), stream);
                uploader.SetMultipart(new ExternalContentPart[] { folderPart, filePart }, cancellationToken, progress).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    uploader.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, files =>
                    {
                        tcs.SetResult(files.files[0]);
                    }, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> UpdateFile(string fileName, string fileId, string etag, Stream stream, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // New content for an existing file goes to its id's content URL on the upload host; no
            // folder_id part is sent.
            return oauth.HttpExecute<File>(UploadFilesURL + fileId + "/content", (tcs, req) =>
            {
                // If-Match carries the caller's etag, so the server can refuse the update when the
                // file changed since that etag was read.
                req.Headers["If-Match"] = etag;
                var filePart = new MultiPart.StreamPart("file", fileName, CloudMimeTypeMapping.GetMimeType(fileName), stream);
                MultiPart.SetMultipart(req, new MultiPart.Part[] { filePart }, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, files =>
                    {
                        // TrySetResult is used here, so a completion source that is already
                        // finished is left as it is instead of throwing.
                        tcs.TrySetResult(files.files[0]);
                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Stream-action variant of UpdateFile, which needs the content length declared in advance.
        /// </summary>
        public static Task<File> UpdateFile(string fileName, string fileId, string etag, long length, Func<long, Stream, Task> streamAction, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return oauth.HttpExecute<File>(UploadFilesURL + fileId + "/content", (tcs, req) =>
            {
                req.Headers["If-Match"] = etag;
                var filePart = new MultiPart.StreamActionPart("file", fileName, CloudMimeTypeMapping.GetMimeType(fileName), length, streamAction);
                MultiPart.SetMultipart(req, new MultiPart.Part[] { filePart }, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, files =>
                    {
                        tcs.TrySetResult(files.files[0]);
                    }, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> UpdateFileExternal(string fileName, string fileId, string etag, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth)
        {
            // External-uploader variant; the etag is set through the uploader's own header method.
            return oauth.ExternalUploaderExecute<File>(UploadFilesURL + fileId + "/content", (tcs, uploader) =>
            {
                uploader.SetHeader("If-Match", etag);
                var filePart = new ExternalFileStreamPart("file", fileName, CloudMimeTypeMapping.GetMimeType(fileName), stream);
                uploader.SetMultipart(new ExternalContentPart[] { filePart }, cancellationToken, progress).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    uploader.GetJsonResponse<FileCollection>(FileCollectionSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, files =>
                    {
                        tcs.TrySetResult(files.files[0]);
                    }, HandleException);
                }, HandleException);
            });
        }

        public static Task DeleteFolder(string folderId, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken))
        {
            // recursive=true asks for the folder to be deleted together with its contents; the
            // reply has no body to parse.
            return oauth.HttpExecute<VoidTaskResult>(FoldersURL + folderId + "?recursive=true", (tcs, req) =>
            {
                req.Method = "DELETE";
                req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task DeleteFile(string fileId, string etag, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken))
        {
            return oauth.HttpExecute<VoidTaskResult>(FilesURL + fileId, (tcs, req) =>
            {
                // The delete carries the etag in If-Match, so it applies only to the version the
                // caller last saw.
                req.Headers["If-Match"] = etag;
                req.Method = "DELETE";
                req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task RestoreFile(string fileId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<VoidTaskResult>(FilesURL + fileId, (tcs, req) =>
            {
                // A POST with no body to the item URL; ContentLength is set to 0 explicitly
                // because nothing is written to the request stream.
                req.Method = "POST";
                req.ContentLength = 0;
                req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task RestoreFolder(string folderId, OAuth2Service oauth)
        {
            // Same bodiless POST as RestoreFile, against the folder URL.
            return oauth.HttpExecute<VoidTaskResult>(FoldersURL + folderId, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentLength = 0;
                req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<File> RenameFolder(string folderId, string newFolderName, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(FoldersURL + folderId, (tcs, req) =>
            {
                // A rename is a PUT on the item with only the name field changed; the name is
                // escaped as in CreateFolder.
                req.Method = "PUT";
                req.ContentType = "application/json";
                string body = "{\"name\":\"" + newFolderName.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"}";

                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> RenameFile(string fileId, string newFileName, OAuth2Service oauth)
        {
            // File counterpart of RenameFolder; these rename calls use the SetStringBody and
            // GetJsonResponse overloads without a cancellation token.
            return oauth.HttpExecute<File>(FilesURL + fileId, (tcs, req) =>
            {
                req.Method = "PUT";
                req.ContentType = "application/json";
                string body = "{\"name\":\"" + newFileName.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"}";

                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<Bitmap> Thumbnail(string fileId, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Requests a PNG thumbnail no larger than 64 by 64 pixels.
            return oauth.HttpExecute<Bitmap>(FilesURL + fileId + "/thumbnail.png?max_width=64&max_height=64", (tcs, req) =>
            {
                req.GetResponseAsync(cancellationToken).ContinueWithExceptionHandlerTCS(tcs, (WebResponse resp) =>
                {
                    using (resp)
                    {
                        var httpResp = resp as HttpWebResponse;
                        // A 202 status means the thumbnail is not ready yet; the caller gets a
                        // retry exception instead of an image.
                        if (httpResp.StatusCode == HttpStatusCode.Accepted)
                        {
                            // Retry-After is read as whole seconds; if the header is absent,
                            // Convert.ToInt32 of null gives 0.
                            var retry_after = Convert.ToInt32(httpResp.Headers.Get("Retry-After"));
                            tcs.TrySetException(new CloudThumbnailRetryException(retry_after));
                        }
                        else
                        {
                            // Any other success status is treated as image data and decoded from
                            // the response stream.
                            using (var stream = resp.GetResponseStream())
                            {
                                tcs.TrySetResult(new Bitmap(stream));
                            }
                        }
                    }
                }, HandleException);
            });
        }

        public static Task<Uri> GetFolderSharedLink(string folderId, OAuth2Service oauth)
        {
            // Enabling sharing returns the updated item, and its shared link URL becomes the Uri
            // result.
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                ShareFolder(folderId, oauth).ContinueWithTCS(tcs, folder =>
                {
                    tcs.TrySetResult(new Uri(folder.sharedLink.url));
                });
            });
        }

        /// <summary>
        /// A PUT setting shared_link access to "open"; the reply is the folder with its link filled
        /// in.
        /// </summary>
        private static Task<File> ShareFolder(string folderId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(FoldersURL + folderId, (tcs, req) =>
            {
                req.Method = "PUT";
                req.ContentType = "application/json";
                string body = "{\"shared_link\": {\"access\": \"open\"}}";
                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<Uri> GetFileSharedLink(string fileId, OAuth2Service oauth)
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                ShareFile(fileId, oauth).ContinueWithTCS(tcs, file =>
                {
                    tcs.TrySetResult(new Uri(file.sharedLink.url));
                });
            });
        }

        /// <summary>
        /// File counterpart of ShareFolder, with the same open-access body.
        /// </summary>
        private static Task<File> ShareFile(string fileId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(FilesURL + fileId, (tcs, req) =>
            {
                req.Method = "PUT";
                req.ContentType = "application/json";
                string body = "{\"shared_link\": {\"access\": \"open\"}}";
                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> CopyFolder(string folderId, string newParentId, OAuth2Service oauth)
        {
            // Copy POSTs to the item's /copy path; move (below) PUTs a new parent on the item
            // itself.
            return oauth.HttpExecute<File>(FoldersURL + folderId + "/copy", (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                // newParentId goes into the JSON unquoted and unescaped, so it must be numeric
                // text. Example: "0" gives {"parent": {"id" : 0}}.
                string body = "{\"parent\": {\"id\" : " + newParentId + "}}";
                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> CopyFile(string fileId, string newParentId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(FilesURL + fileId + "/copy", (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                string body = "{\"parent\": {\"id\" : " + newParentId + "}}";
                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> MoveFolder(string folderId, string newParentId, OAuth2Service oauth)
        {
            // A move is a PUT that changes only the parent, using the same unquoted id format as
            // the copy calls.
            return oauth.HttpExecute<File>(FoldersURL + folderId, (tcs, req) =>
            {
                req.Method = "PUT";
                req.ContentType = "application/json";
                string body = "{\"parent\": {\"id\" : " + newParentId + "}}";
                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        public static Task<File> MoveFile(string fileId, string newParentId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(FilesURL + fileId, (tcs, req) =>
            {
                req.Method = "PUT";
                req.ContentType = "application/json";
                string body = "{\"parent\": {\"id\" : " + newParentId + "}}";
                req.SetStringBody(body).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Only the first inner exception is examined. HTTP failures are mapped by status or by the
        /// error body, other web failures by WebExceptionStatus, IO errors by the shared helper,
        /// and anything else passes through.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            if (exception.InnerException is WebException)
            {
                var err = exception.InnerException as WebException;
                if (err.Response is HttpWebResponse)
                {
                    var response = err.Response as HttpWebResponse;
                    HttpStatusCode code = response.StatusCode;
                    switch (code)
                    {
                        // For 502 and 413 the response body is never read, so the response is
                        // disposed here before the mapped exception is set.
                        case HttpStatusCode.BadGateway:
                            ((IDisposable)response).Dispose();
                            tcs.TrySetException(new CloudNoNetworkConnnectionException(err));
                            break;
                        case HttpStatusCode.RequestEntityTooLarge:
                            ((IDisposable)response).Dispose();
                            tcs.TrySetException(new CloudRequestEntityTooLargeException(err));
                            break;
                        default:
                            // Other statuses parse the response body as a Box error object.
                            // IgnoreExceptions keeps a parse failure from escaping; it falls back
                            // to the raw WebException instead.
                            response.GetJsonResponse<Error>(ErrorSerializer).IgnoreExceptions().ContinueWith(task =>
                            {
                                if (task.Status == TaskStatus.RanToCompletion)
                                {
                                    var res = task.Result;
                                    tcs.TrySetException(HandleExceptionError(res, err));
                                }
                                else
                                {
                                    tcs.TrySetException(err);
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                            break;
                    }
                }
                else
                {
                    // No HTTP response exists, for example when the connection was never made, so
                    // the transport status decides the exception.
                    tcs.TrySetException(HandleWebExceptionStatus(err.Status, err));
                }
            }
            else
            {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        private static Exception HandleExceptionError(Error error, WebException webException)
        {
            // Error codes are matched exactly. Missing, invalid and trashed items all report as
            // file-not-found.
            if (error.code == "invalid_item" || error.code == "not_found" || error.code == "trashed")
            {
                return new CloudFileNotFoundException(error.message, null, webException);
            }
            else if (error.code == "preview_cannot_be_generated")
            {
                return new CloudThumbnailNotFoundException(error.message, webException);
            }
            else if (error.code == "item_name_too_long")
            {
                return new CloudPathTooLongException(error.message, webException);
            }
            else if (error.code == "item_name_invalid")
            {
                return new CloudInvaildFileNameException(error.message, webException);
            }
            else if (error.code == "item_name_in_use" || error.code == "cyclical_folder_structure")
            {
                return new CloudDuplicateFileNameException(error.message, webException);
            }
            else if (error.code == "internal_server_error")
            {
                return new CloudInternalServerErrorException(webException);
            }
            else if (error.code == "precondition_failed")
            {
                return new CloudPreconditionFailedException(error.message, webException);
            }
            else if (error.code == "unauthorized")
            {
                return new CloudUnauthorizedAccessException(error.message, webException);
            }
            else
            {
                // An unrecognised code keeps both the server message and the code in the
                // exception.
                return new CloudUnknownException(error.message, error.code, webException);
            }
        }

        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            // Four transport statuses have their own exception types; any other status returns the
            // original WebException unchanged.
            if (status == WebExceptionStatus.ConnectFailure)
            {
                return new CloudConnectFailureException(webException);
            }
            else if (status == WebExceptionStatus.NameResolutionFailure)
            {
                return new CloudNoNetworkConnnectionException(webException);
            }
            else if (status == WebExceptionStatus.KeepAliveFailure)
            {
                return new CloudKeepAliveFailureException(webException);
            }
            else if (status == WebExceptionStatus.ReceiveFailure)
            {
                return new CloudReceiveFailureException(webException);
            }
            else
            {
                return webException;
            }
        }

        private static Exception HandleOtherException(Exception exception)
        {
            // IOExceptions go to the shared helper for mapping; other exception types are returned
            // as they are.
            if (exception is IOException)
            {
                return ExceptionHandleHelper.HandleIOException(exception as IOException);
            }
            return exception;
        }
    }
}

/*
 * Wraps the Google Drive v3 REST endpoints as static, task-returning calls that share one
 * OAuth2Service for authorised requests. Most public methods build a URL, hand a callback to
 * HttpExecute, and set the method, content type and body on the request there. They then chain
 * writing the body before reading the JSON, stream or header response. Failures on these chains go
 * through HandleException, which turns WebException status codes and Drive error bodies into the
 * Cloud* exception types. A resumable upload takes two calls in order: PrepareResumableUpload gets
 * the session Uri from the Location header, then ResumableUpload PUTs the content to it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.GoogleDrive
{
    internal static class GoogleDriveAPI
    {
        /// <summary>
        /// OAuth 2.0 scope strings for Drive, from per-file access up to full access; none of the
        /// requests below refers to them.
        /// </summary>
        public const string FileScope = "https://www.googleapis.com/auth/drive.file";
        public const string AllScope = "https://www.googleapis.com/auth/drive";
        public const string AppsScope = "https://www.googleapis.com/auth/drive.apps";
        public const string ReadOnlyScope = "https://www.googleapis.com/auth/drive.readonly";
        public const string ReadOnlyMetadataScope = "https://www.googleapis.com/auth/drive.readonly.metadata";

        /// <summary>
        /// File ids are appended as a path segment: metadata and delete calls use URL, content
        /// uploads use UploadURL.
        /// </summary>
        public const string URL = "https://www.googleapis.com/drive/v3/files";
        public const string UploadURL = "https://www.googleapis.com/upload/drive/v3/files";

        /// <summary>
        /// A viewer link made by appending a file id; building it sends no request.
        /// </summary>
        public const string SharedReadURL = "https://drive.google.com/open?id=";

        public const string AboutURL = "https://www.googleapis.com/drive/v3/about";
        public const string UserInfoURL = "https://www.googleapis.com/oauth2/v3/userinfo";

        /// <summary>
        /// Already carries its "fields=" prefix, so callers join it with '?' or '&amp;'. The File
        /// objects returned by Get, Create, uploads, Rename, Move and Copy then have every listed
        /// property filled.
        /// </summary>
        public const string AllFileProperty = "fields=appProperties,capabilities,contentHints,createdTime,description,explicitlyTrashed,fileExtension,folderColorRgb,fullFileExtension,headRevisionId,iconLink,id,imageMediaMetadata,isAppAuthorized,kind,lastModifyingUser,md5Checksum,mimeType,modifiedByMeTime,modifiedTime,name,originalFilename,ownedByMe,owners,parents,permissions,properties,quotaBytesUsed,shared,sharedWithMeTime,sharingUser,size,spaces,starred,thumbnailLink,trashed,version,videoMediaMetadata,viewedByMe,viewedByMeTime,viewersCanCopyContent,webContentLink,webViewLink,writersCanShare";

        /// <summary>
        /// Passing this as contentType to Create puts it in the metadata's mimeType, so the new
        /// item is a folder.
        /// </summary>
        public const string FolderContentType = "application/vnd.google-apps.folder";

        /// <summary>
        /// Built once per type and reused by every request, so no serializer is set up per call.
        /// </summary>
        private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));
        private static readonly DataContractJsonSerializer FileListSerializer = new DataContractJsonSerializer(typeof(FileList));
        private static readonly DataContractJsonSerializer AboutSerializer = new DataContractJsonSerializer(typeof(About));
        private static readonly DataContractJsonSerializer UserSerializer = new DataContractJsonSerializer(typeof(User));
        private static readonly DataContractJsonSerializer ErrorSerializer = new DataContractJsonSerializer(typeof(Error));

        #region File Methods

        /// <summary>
        /// Asks Get for the "root" alias and completes with the real id the service returns for it.
        /// </summary>
        public static Task<string> GetRootFolderId(OAuth2Service oauth)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                Get("root", oauth)
                    .ContinueWithTCS(tcs, file => tcs.SetResult(file.id));
            });
        }

        /// <summary>
        /// No Method is set, so the request goes out as HttpWebRequest's default GET.
        /// </summary>
        public static Task<File> Get(string fileId, OAuth2Service oauth, CancellationToken cancellationToken = default)
        {
            return oauth.HttpExecute<File>(URL + '/' + fileId + '?' + AllFileProperty, (tcs, req) =>
            {
                req.GetJsonResponse<File>(FileSerializer, cancellationToken)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Creates a metadata-only item with no content. The JSON is built before HttpExecute, so a
        /// null name throws before any request is made.
        /// </summary>
        public static Task<File> Create(string name, string parentFolderId, string contentType, OAuth2Service oauth,
            CancellationToken cancellationToken)
        {
            string json = CreateMetadataBody(name, parentFolderId, contentType);

            return oauth.HttpExecute<File>(URL + "?" + AllFileProperty, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";

                // The body must be written before the response is read. If writing fails,
                // HandleException completes tcs and the response is never requested.
                req.SetStringBody(json, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        req.GetJsonResponse<File>(FileSerializer, cancellationToken)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
            });
        }

        #endregion

        #region List/Search Methods

        /// <summary>
        /// The query string carries the paging token, the folder filter, the known-folder filter
        /// and an exact name match. See FormatListQuery.
        /// </summary>
        public static Task<FileList> List(string nextPageToken, string currentFolderId, string fileName, KnownFolderKey key,
            OAuth2Service oauth, CancellationToken cancellationToken = default)
        {
            string query = FormatListQuery(nextPageToken, currentFolderId, fileName, key);
            return oauth.HttpExecute<FileList>(URL + query, (tcs, req) =>
            {
                req.GetJsonResponse<FileList>(FileListSerializer, cancellationToken)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Only IsSearchContent is read from searchOptions; it picks a full-text match over a name
        /// match.
        /// </summary>
        public static Task<FileList> Search(string nextPageToken, string currentFolderId, string searchName,
            SearchOptions searchOptions, KnownFolderKey key, OAuth2Service oauth, CancellationToken cancellationToken = default)
        {
            string query = FormatSearchQuery(nextPageToken, currentFolderId, searchName, searchOptions.IsSearchContent, key);

            return oauth.HttpExecute<FileList>(URL + query, (tcs, req) =>
            {
                req.GetJsonResponse<FileList>(FileListSerializer, cancellationToken)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        #endregion

        #region Download Methods

        /// <summary>
        /// The url is usually one from CreateDownloadURL. The range offset and size go to
        /// GetStreamResponse, which passes the body stream to streamAction.
        /// </summary>
        public static Task Download(string url, long rangeOffset, long rangeSize,Func<long, Stream, Task> streamAction,
            OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return oauth.HttpExecute<VoidTaskResult>(url, (tcs, req) =>
            {
                req.GetStreamResponse(rangeOffset, rangeSize, streamAction, cancellationToken)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Goes through the external downloader instead of HttpExecute. Its result is passed on by
        /// CompleteWithTCS, so errors here skip HandleException's mapping.
        /// </summary>
        public static Task DownloadExternal(string url, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth)
        {
            return oauth.ExternalDownloaderExecute<VoidTaskResult>(url, (tcs, downloader) =>
            {
                downloader.DownloadToStreamAsync(stream, cancellationToken, progress)
                    .CompleteWithTCS(tcs);
            });
        }

        #endregion

        #region Upload Methods

        /// <summary>
        /// A media upload with PATCH replaces the content of the existing file fileId. Its name and
        /// parents stay as they are.
        /// </summary>
        public static Task<File> Upload(string fileId, string contentType, long length,
            Func<long, Stream, Task> streamAction, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return ExecuteUpload(new Uri(UploadURL + '/' + fileId + "?uploadType=media&" + AllFileProperty), "PATCH",
                contentType, length, streamAction, oauth, cancellationToken);
        }

        /// <summary>
        /// uri must be the session Uri from PrepareResumableUpload; the content is sent there with
        /// PUT.
        /// </summary>
        public static Task<File> ResumableUpload(Uri uri, string contentType, long length,
            Func<long, Stream, Task> streamAction, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            return ExecuteUpload(uri, "PUT", contentType, length, streamAction, oauth, cancellationToken);
        }

        /// <summary>
        /// With updateFileId null, the format inserts nothing and the URL becomes UploadURL +
        /// "/?uploadType=resumable", and POST starts a new file. With an id, PATCH starts a new
        /// upload of that file's content.
        /// </summary>
        public static Task<Uri> PrepareResumableUpload(string name, string parentFolderId, string contentType,
            long length, OAuth2Service oauth, CancellationToken cancellationToken, string updateFileId = null)
        {
            string json = CreateMetadataBody(name, parentFolderId, contentType);
            string url = string.Format("{0}/{1}?uploadType=resumable", UploadURL, updateFileId);

            return oauth.HttpExecute<Uri>(url, (tcs, req) =>
            {
                req.ContentType = "application/json";
                // These headers announce the type and byte count of the content that the later
                // ResumableUpload call will send.
                req.Headers.Add("X-Upload-Content-Type", contentType);
                req.Headers.Add("X-Upload-Content-Length", length.ToString());

                req.Method = updateFileId == null ? "POST" : "PATCH";
                // Only a POST sends the name, parent and mime type JSON. A PATCH sends an empty
                // body, so the existing file's metadata is kept.
                req.SetStringBody(req.Method != "PATCH" ? json : string.Empty, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        req.GetStringResponseHeader("Location", cancellationToken)
                            .ContinueWithExceptionHandlerTCS(tcs, (string location) =>
                                tcs.SetResult(new Uri(location)), HandleException), HandleException);
            });
        }

        /// <summary>
        /// Same PATCH media upload as Upload, but the external uploader reads from a ready stream
        /// and reports progress through the callback.
        /// </summary>
        public static Task<File> UploadExternal(string fileId, string contentType, Stream stream,
            CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth)
        {
            return oauth.ExternalUploaderExecute<File>(UploadURL + '/' + fileId + "?uploadType=media&" + AllFileProperty, (tcs, uploader) =>
            {
                uploader.SetHeader("Content-Type", contentType);
                uploader.Method = "PATCH";
                uploader.SetStreamBody(stream, cancellationToken, progress)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        uploader.GetJsonResponse<File>(FileSerializer, cancellationToken)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
            });
        }

        #endregion

        #region Delete Methods

        /// <summary>
        /// DELETE removes the file permanently with no trash step. Compare MoveToTrash.
        /// </summary>
        public static Task Delete(string fileId, OAuth2Service oauth, CancellationToken cancellationToken = default)
        {
            return oauth.HttpExecute<VoidTaskResult>(URL + '/' + fileId, (tcs, req) =>
            {
                req.Method = "DELETE";
                req.GetVoidResponse(cancellationToken)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Sets trashed to true with a PATCH. The File returned by the service is parsed, but the
        /// returned Task exposes no result.
        /// </summary>
        public static Task MoveToTrash(string fileId, OAuth2Service oauth, CancellationToken cancellationToken = default)
        {
            return oauth.HttpExecute<File>(URL + '/' + fileId, (tcs, req) =>
            {
                req.Method = "PATCH";
                req.ContentType = "application/json";
                req.SetStringBody("{'trashed':true}", cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        req.GetJsonResponse<File>(FileSerializer, cancellationToken)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
            });
        }

        /// <summary>
        /// The reverse of MoveToTrash. These calls pass no cancellation token, so the request
        /// cannot be cancelled by the caller.
        /// </summary>
        public static Task Restore(string fileId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(URL + '/' + fileId, (tcs, req) =>
            {
                req.Method = "PATCH";
                req.ContentType = "application/json";
                req.SetStringBody("{'trashed':false}")
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        req.GetJsonResponse<File>(FileSerializer)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
            });
        }

        #endregion

        #region Operate Methods

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for quotes are not doubled
        /// later. For example, the title a"b becomes {"name":"a\"b"}.
        /// </summary>
        public static Task<File> Rename(string fileId, string newTitle,OAuth2Service oauth)
        {
            var json = new StringBuilder("{\"name\":\"")
                    .Append(newTitle.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\"", "\\\""))
                    .Append('"')
                    .Append('}');

            return oauth.HttpExecute<File>(URL + '/' + fileId + '?' + AllFileProperty, (tcs, req) =>
            {
                req.Method = "PATCH";
                req.ContentType = "application/json";
                req.SetStringBody(json.ToString())
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        req.GetJsonResponse<File>(FileSerializer)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
            });
        }

        /// <summary>
        /// Parents change only through addParents/removeParents in the query, with no body. Only
        /// file.parents[0] is removed. parents must be non-null and non-empty, or the indexing
        /// throws before any request is made.
        /// </summary>
        public static Task<File> Move(File file, string destinationFolderId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(URL + '/' + file.id + "?addParents=" + destinationFolderId +
                                    "&removeParents=" + file.parents[0] + '&' + AllFileProperty, (tcs, req) =>
                                    {
                req.Method = "PATCH";
                req.ContentType = "application/json";
                req.GetJsonResponse<File>(FileSerializer)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// The copy is placed in destinationFolderId. The id goes into the JSON without escaping.
        /// </summary>
        public static Task<File> Copy(string fileId, string destinationFolderId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(URL + '/' + fileId + "/copy?" + AllFileProperty, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                string json = "{\"parents\":[\"" + destinationFolderId + "\"]}";
                req.SetStringBody(json)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        req.GetJsonResponse<File>(FileSerializer)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
            });
        }

        /// <summary>
        /// The thumbnail Uri is fetched with the same authorised request and decoded into a Bitmap
        /// by GetBitmapResponse.
        /// </summary>
        public static Task<Bitmap> Thumbnail(Uri thumbnailUri, OAuth2Service oauth, CancellationToken cancellationToken = default)
        {
            return oauth.HttpExecute<Bitmap>(thumbnailUri.AbsoluteUri, (tcs, req) =>
            {
                req.GetBitmapResponse(cancellationToken)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Both branches produce the same SharedReadURL + fileId link. For an item shared with the
        /// user, no permission is added and no request is made.
        /// </summary>
        public static Task<Uri> ShareReadLink(string fileId, OAuth2Service oauth, bool isSharedWithMe)
        {
            return Task<Uri>.Factory.StartNewTCS(tcs => 
            {
               if (isSharedWithMe)
                {
                    tcs.SetResult(new Uri(SharedReadURL + fileId));
                }
                else
                {
                    ShareWithReadLink(fileId, oauth)
                        .ContinueWithTCS(tcs, _ => tcs.SetResult(new Uri(SharedReadURL + fileId)));
                } 
            });
        }

        /// <summary>
        /// Adds an "anyone" reader permission with discovery off, so only people holding the link
        /// can open the file. The response is parsed with the File serializer.
        /// </summary>
        private static Task<File> ShareWithReadLink(string fileId, OAuth2Service oauth)
        {
            return oauth.HttpExecute<File>(URL + '/' + fileId + "/permissions", (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                string json = "{\"role\":\"reader\",\"type\":\"anyone\",\"allowFileDiscovery\":\"false\"}";

                req.SetStringBody(json)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        req.GetJsonResponse<File>(FileSerializer)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
            });
        }

        #endregion

        #region About/User Methods

        /// <summary>
        /// The fields list names every About property wanted, because v3 returns only the requested
        /// fields.
        /// </summary>
        public static Task<About> GetAbout(OAuth2Service oauth)
        {
            return oauth.HttpExecute<About>(AboutURL + "?fields=appInstalled,exportFormats,folderColorPalette,importFormats,kind,maxImportSizes,maxUploadSize,storageQuota,user", (tcs, req) =>
            {
                req.GetJsonResponse<About>(AboutSerializer)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Calls the OAuth2 userinfo endpoint, not Drive, so the result is the signed-in account's
        /// profile.
        /// </summary>
        public static Task<User> GetUser(OAuth2Service oauth)
        {
            return oauth.HttpExecute<User>(UserInfoURL, (tcs, req) =>
            {
                req.GetJsonResponse<User>(UserSerializer)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Only a null parentId leads to a user lookup and completes with that email. Any other
        /// value completes with null and sends no request.
        /// </summary>
        public static Task<string> GetUserEmail(string parentId,OAuth2Service oauth)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                if (parentId == null)
                {
                    GetUser(oauth)
                        .ContinueWithTCS(tcs, userInfo => tcs.SetResult(userInfo.email));
                }
                else
                {
                    tcs.SetResult(null);
                }
            });
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Example with no token, a folder "abc", no name and a key other than SharedWithMe or
        /// RecycleBin: "?pageSize=1000&amp;q=trashed=false and 'abc' in
        /// parents&amp;fields=kind,nextPageToken,files(...)".
        /// </summary>
        private static string FormatListQuery(string nextPageToken, string currentFolderId, string fileName, KnownFolderKey key)
        {
            var sb = new StringBuilder();
            sb.Append("?pageSize=1000");
            // Appending null adds nothing, so the first page simply has no pageToken parameter.
            sb.Append(nextPageToken != null ? "&pageToken=" + nextPageToken : null);

            // Exactly one q clause is picked, so every later condition can start with " and ".
            if (key != KnownFolderKey.SharedWithMe && key != KnownFolderKey.RecycleBin)
            {
                sb.AppendFormat("&q=trashed=false");
            }
            else if (key == KnownFolderKey.SharedWithMe)
            {
                sb.AppendFormat("&q=sharedWithMe");
            }
            else if (key == KnownFolderKey.RecycleBin)
            {
                sb.AppendFormat("&q=trashed");
            }

            // The shared-with-me view is not limited to a folder, so currentFolderId is ignored
            // for that key.
            if (currentFolderId != null && key != KnownFolderKey.SharedWithMe)
            {
                sb.AppendFormat(" and '{0}' in parents", currentFolderId);
            }

            if (fileName != null)
            {
                // Quotes and backslashes are escaped for the Drive query first, then the result is
                // URL-encoded. The folder id above is inserted without either step.
                fileName = fileName.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\"", "\\\"");
                sb.AppendFormat(" and name='{0}'", Uri.EscapeDataString(fileName));
            }

            // Asks only for the file properties that listings use, not the full AllFileProperty
            // set.
            const string requireProperty =
@"&fields=kind,nextPageToken,files(id,name,mimeType,trashed,shared,parents,thumbnailLink,createdTime,modifiedTime,ownedByMe,viewersCanCopyContent,size,capabilities(canEdit,canComment,canShare,canCopy,canReadRevisions),imageMediaMetadata(width,height,time))";
            sb.Append(requireProperty);

            return sb.ToString();
        }

        /// <summary>
        /// Builds the same prefix and q clauses as FormatListQuery. The name test is "contains"
        /// instead of an exact match, and fullText is used when searchContent is true.
        /// </summary>
        private static string FormatSearchQuery(string nextPageToken, string currentFolderId, string searchName, bool searchContent, KnownFolderKey key)
        {
            var sb = new StringBuilder();
            sb.Append("?pageSize=1000");
            sb.Append(nextPageToken != null ? "&pageToken=" + nextPageToken : null);

            if (key != KnownFolderKey.SharedWithMe && key != KnownFolderKey.RecycleBin)
            {
                sb.AppendFormat("&q=trashed=false");
            }
            else if (key == KnownFolderKey.SharedWithMe)
            {
                sb.AppendFormat("&q=sharedWithMe");
            }
            else if (key == KnownFolderKey.RecycleBin)
            {
                sb.AppendFormat("&q=trashed");
            }

            if (currentFolderId != null && key != KnownFolderKey.SharedWithMe)
            {
                sb.AppendFormat(" and '{0}' in parents", currentFolderId);
            }

            if (searchName != null)
            {
                searchName = searchName.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\"", "\\\"");
                if (searchContent)
                {
                    sb.AppendFormat(" and fullText contains '{0}'", Uri.EscapeDataString(searchName));
                }
                else
                {
                    sb.AppendFormat(" and name contains '{0}'", Uri.EscapeDataString(searchName));
                }
            }

            // "files" with no sub-fields asks for every file property in the response.
            sb.Append("&fields=files,kind,nextPageToken");
            return sb.ToString();
        }

        /// <summary>
        /// Only the first inner exception is examined. Every path ends in TrySetException, so a tcs
        /// that is already completed is left as it is.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            WebException webException = exception.InnerException as WebException;
            if (webException != null)
            {
                HttpWebResponse resp = webException.Response as HttpWebResponse;
                if (resp != null)
                {
                    HttpStatusCode code = resp.StatusCode;
                    // For 403 the error body must be read to tell a rate limit or quota error from
                    // a plain refusal. This happens asynchronously, and tcs is completed in the
                    // continuation.
                    if (code == HttpStatusCode.Forbidden)
                    {
                        resp.GetJsonResponse<Error>(ErrorSerializer)
                            .IgnoreExceptions()
                            .ContinueWith(task =>
                            {
                                resp.Dispose();
                                // If the body cannot be read or parsed, reason stays empty. The
                                // code then falls through to HandleExceptionResponseStatus, which
                                // has no 403 case and returns the WebException itself.
                                var error = task.Status == TaskStatus.RanToCompletion && task.Result != null ? task.Result.error : null;
                                string reason = error != null && error.errors != null && error.errors.Length > 0 ? error.errors[0].reason ?? string.Empty : string.Empty;
                                // The order matters: "rateLimitExceeded" also contains "Exceeded".
                                // It must be tested first, or rate limits would be reported as
                                // lack of space.
                                if (reason.IndexOf("rateLimitExceeded", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    tcs.TrySetException(new CloudRateLimitException(error.message, 1, webException));
                                }
                                else if (reason.IndexOf("Exceeded", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    tcs.TrySetException(new CloudNoEnoughSpaceException(error.message));
                                }
                                else
                                {
                                    tcs.TrySetException(HandleExceptionResponseStatus(code, webException));
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                                 TaskScheduler.Default);
                        // The response is disposed inside the continuation after the body has been
                        // read. Returning here keeps the dispose below from running on it too
                        // early.
                        return;
                    }
                    // For status codes other than 403 the body is not read, so the response is
                    // freed right away.
                    resp.Dispose();
                    tcs.TrySetException(HandleExceptionResponseStatus(code, webException));
                }
                else
                {
                    // No HTTP response means the failure happened at the network level, so the
                    // WebException status is mapped instead.
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status,webException));
                }
            }
            else
            {
                // Exceptions that are not WebExceptions are passed on, except IOExceptions, which
                // ExceptionHandleHelper converts.
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Maps HTTP status codes to Cloud* exceptions. Any code not listed, 403 included, is
        /// returned as the original WebException.
        /// </summary>
        private static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
        {
            switch (code)
            {
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(null, webException);
                case HttpStatusCode.NotFound:
                    return new CloudFileNotFoundException(null, webException);
                case HttpStatusCode.InternalServerError:
                    return new CloudInternalServerErrorException(webException);
                case HttpStatusCode.ServiceUnavailable:
                    return new CloudServiceUnavailableException(webException);
                case HttpStatusCode.Unauthorized:
                    return new CloudUnauthorizedAccessException(null, webException);
                case HttpStatusCode.BadGateway:
                    return new CloudNoNetworkConnnectionException(webException);
                case HttpStatusCode.RequestEntityTooLarge:
                    return new CloudRequestEntityTooLargeException(webException);
                default:
                    return webException;
            }
        }

        /// <summary>
        /// Maps the transport failures DNS, connect and timeout; any other status returns the
        /// WebException unchanged.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.NameResolutionFailure)
                return new CloudNoNetworkConnnectionException(webException);
            if (status == WebExceptionStatus.ConnectFailure)
                return new CloudConnectFailureException(webException);
            if (status == WebExceptionStatus.Timeout)
                return new CloudTimeOutException(webException);

            return webException;
        }

        private static Exception HandleOtherException(Exception exception)
        {
            IOException ioEx = exception as IOException;
            if (ioEx != null)
            {
                return ExceptionHandleHelper.HandleIOException(ioEx);
            }
            return exception;
        }

        /// <summary>
        /// Example: name a"b, parent "p" and a null contentType give
        /// {"name":"a\"b","parents":["p"]}. Only the name is escaped, and a null name throws.
        /// </summary>
        private static string CreateMetadataBody(string name, string parentFolderId, string contentType)
        {
            var sb = new StringBuilder("{\"name\":\"")
                    .Append(name.Replace(@"\", @"\\").Replace("'", @"\'").Replace("\"", "\\\""))
                    .Append('"');
            if (parentFolderId != null)
            {
                sb.Append(",\"parents\":[\"").Append(parentFolderId).Append("\"]");
            }
            if (contentType != null)
            {
                sb.Append(",\"mimeType\":\"").Append(contentType).Append('"');
            }
            sb.Append('}');
            return sb.ToString();
        }

        // method: PATCH to replace a file's content, PUT to send a resumable session's content
        private static Task<File> ExecuteUpload(Uri uri, string method, string contentType, long length, 
            Func<long, Stream, Task> streamAction, OAuth2Service oauth, CancellationToken cancellationToken)
        {
            // contentType here is the type of the file content being sent. SetStreamBody gets
            // length and lets streamAction write the bytes, then the service's File reply is
            // parsed.
            return oauth.HttpExecute<File>(uri.ToString(),  (tcs, req) =>
            {
                req.ContentType = contentType;
                req.Method = method;
                req.SetStreamBody(length, streamAction, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                        req.GetJsonResponse<File>(FileSerializer, cancellationToken)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException), HandleException);
            });
        }

        /// <summary>
        /// alt=media makes the files endpoint return the file's bytes instead of its metadata; this
        /// is the url Download expects.
        /// </summary>
        public static Uri CreateDownloadURL(string id)
        {
            return new Uri(URL + "/" + id + "?alt=media");
        }

        #endregion
    }
}

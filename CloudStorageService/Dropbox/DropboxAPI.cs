/*
 * Wraps the Dropbox HTTP API as static async calls that each return a Task finished through a
 * TaskCompletionSource. Each call gives OAuth2Service.HttpExecute (or its external
 * downloader/uploader variant) a URL and a lambda; the lambda sets the method, headers and body,
 * then chains response parsing into the same completion source. Any failure goes through
 * HandleException, which turns web and IO errors into the library's Cloud exception types by error
 * text, HTTP status or connection status. Copy, Move, Delete, Restore, CreateFolder and
 * UploadExternal also pass through CompleteDropboxTCSTask, which retries the whole call after a
 * 429 or 500 response before mapping the error.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Drawing;
using CloudStorageService;
using CloudStorageService.OAuth2;

namespace CloudStorageService.Dropbox
{
    internal static class DropboxAPI
    {
        #region URL
        /*
         * AccountInfo
         */
        private static readonly DataContractJsonSerializer AccountInfoSerializer = new DataContractJsonSerializer(typeof(AccountInfo));

        /*
         * SpaceUsage
         */
        private static readonly DataContractJsonSerializer SpaceUsageSerializer = new DataContractJsonSerializer(typeof(SpaceUsage));

        /*
         * ListFolder
         */
        private static readonly DataContractJsonSerializer ListFolderSerializer = new DataContractJsonSerializer(typeof(ListFolder));

        /*
         * SearchFolder
         */
        private static readonly DataContractJsonSerializer SearchFolderSerializer = new DataContractJsonSerializer(typeof(SearchFolder));

        /*
         * File
         */
        private static readonly DataContractJsonSerializer FileSerializer = new DataContractJsonSerializer(typeof(File));

        /*
         * shares
         */
        private static readonly DataContractJsonSerializer LinkListSerializer = new DataContractJsonSerializer(typeof(LinkList));
        private static readonly DataContractJsonSerializer LinkSerializer = new DataContractJsonSerializer(typeof(Link));

        /*
         * ChunkedUpload
         */
        private static readonly DataContractJsonSerializer ChunkedUploadInfoSerializer = new DataContractJsonSerializer(typeof(ChunkedUploadInfo));

        /*
         * FileError
         */
        private static readonly DataContractJsonSerializer FileErrorSerializer = new DataContractJsonSerializer(typeof(FileError));

        /*
         * FileMetaData
         */
        private static readonly DataContractJsonSerializer MetaDataSerializer = new DataContractJsonSerializer(typeof(MetaData));

        public const string UploadURL = "https://content.dropboxapi.com/2";
        #endregion

        /// <summary>
        /// Sends a POST with no body and parses the reply into AccountInfo; any error goes through
        /// HandleException instead of faulting the task directly.
        /// </summary>
        public static Task<AccountInfo> AccountInfo(OAuth2Service oauth2)
        {
            return oauth2.HttpExecute<AccountInfo>(new Uri("https://api.dropboxapi.com/2/users/get_current_account"), (tcs, req) =>
            {
                req.Method = "POST";
                req.GetJsonResponse<AccountInfo>(AccountInfoSerializer)
                .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Works the same way as AccountInfo, with no request body and a reply parsed into
        /// SpaceUsage.
        /// </summary>
        public static Task<SpaceUsage> SpaceUsage(OAuth2Service oauth2)
        {
            return oauth2.HttpExecute<SpaceUsage>(new Uri("https://api.dropboxapi.com/2/users/get_space_usage"), (tcs, req) =>
            {
                req.Method = "POST";
                req.GetJsonResponse<SpaceUsage>(SpaceUsageSerializer)
                .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Downloads a file by path; rangeOffset and rangeSize go to GetStreamResponse, which hands
        /// the response stream to streamAction. The task completes when that handling ends, with no
        /// result value.
        /// </summary>
        public static Task Download(string fileId, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, OAuth2Service oauth2, CancellationToken cancellationToken)
        {
            return oauth2.HttpExecute<VoidTaskResult>(new Uri("https://content.dropboxapi.com/2/files/download"), (tcs, req) =>
            {
                req.Method = "POST";
                var dropboxApiArg = "{\"path\":\"" + StringToUnicode(fileId) + "\"}";
                req.Headers["Dropbox-API-Arg"] = dropboxApiArg;

                req.GetStreamResponse(rangeOffset, rangeSize, streamAction, cancellationToken)
                   .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Same download request, run by the external downloader, which copies the content into the
        /// caller's stream and reports progress through the callback.
        /// </summary>
        public static Task DownloadExternal(string fileId, Stream stream, CancellationToken cancellationToken,
            Action<long> progress, OAuth2Service oauth2)
        {
            return oauth2.ExternalDownloaderExecute<VoidTaskResult>("https://content.dropboxapi.com/2/files/download",
                (tcs, downloader) =>
                {
                    downloader.SetHeader("Dropbox-API-Arg", "{\"path\":\"" + StringToUnicode(fileId) + "\"}");
                    downloader.DownloadToStreamAsync(stream, cancellationToken, progress).CompleteWithTCS(tcs);
                });
        }

        /// <summary>
        /// Uploads a whole file in one request; "mode":"overwrite" asks Dropbox to replace any file
        /// already at that path, and the reply is parsed into File.
        /// </summary>
        public static Task<File> Upload(string fileId, long length, Func<long, Stream, Task> streamAction, OAuth2Service oauth2, CancellationToken cancellationToken)
        {
            return oauth2.HttpExecute<File>("https://content.dropboxapi.com/2/files/upload", (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/octet-stream";
                string dropboxApiArg = "{\"path\":\"" + StringToUnicode(fileId) + "\",\"mode\":\"overwrite\"}";

                req.Headers["Dropbox-API-Arg"] = dropboxApiArg;

                // The body must be fully written before the response is read; the JSON read is
                // started only from the continuation, so it never overlaps the body write.
                req.SetStreamBody(length, streamAction, cancellationToken)
                .ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetJsonResponse<File>(FileSerializer, cancellationToken)
                       .CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Uploads through the external uploader and, unlike Upload, routes the parsed reply
        /// through CompleteDropboxTCSTask, so a 429 or 500 reply makes it call itself again with
        /// the same arguments and complete the original completion source.
        /// </summary>
        public static Task<File> UploadExternal(string fileId, Stream stream, CancellationToken cancellationToken,
                                              Action<long> progress, OAuth2Service oauth2)
        {
            return oauth2.ExternalUploaderExecute<File>("https://content.dropboxapi.com/2/files/upload", (tcs, uploader) =>
            {
                uploader.Method = "POST";
                uploader.SetHeader("Content-Type", "application/octet-stream");
                string dropboxApiArg = "{\"path\":\"" + StringToUnicode(fileId) + "\",\"mode\":\"overwrite\"}";

                uploader.SetHeader("Dropbox-API-Arg", dropboxApiArg);

                uploader.SetStreamBody(stream, cancellationToken, progress)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        // ContinueWithTCSTask hands over the finished task whatever its state, so
                        // CompleteDropboxTCSTask can tell success, retryable failure, other
                        // failure and cancellation apart.
                        uploader.GetJsonResponse<File>(FileSerializer, cancellationToken)
                        .ContinueWithTCSTask(tcs, task =>
                        {
                            CompleteDropboxTCSTask(task, tcs,
                                () => UploadExternal(fileId, stream, cancellationToken, progress, oauth2).CompleteWithTCS(tcs),
                                cancellationToken);
                        });
                    }, HandleException);
            });
        }

        /// <summary>
        /// Reads one entry's metadata; unlike the download and upload calls, the path goes in a
        /// JSON body with content type application/json.
        /// </summary>
        public static Task<File> Metadata(string fileId, OAuth2Service oauth2, CancellationToken cancellationToken = default(CancellationToken))
        {
            return oauth2.HttpExecute<File>(new Uri("https://api.dropboxapi.com/2/files/get_metadata"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                // include_media_info asks for media details in the reply. Like every path here,
                // the path is escaped with StringToUnicode before it is placed inside the quotes.
                var body = "{\"path\":\"" + StringToUnicode(fileId) + "\",\n\"include_media_info\": true}";
                req.SetStringBody(body, cancellationToken)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                   {
                       req.GetJsonResponse<File>(FileSerializer, cancellationToken)
                       .CompleteWithExceptionHandlerTCS(tcs, HandleException);
                   }, HandleException);
            });
        }

        /// <summary>
        /// Lists a folder one page at a time. With a null or empty nextPageToken it starts a
        /// listing of fileId; otherwise it continues from that cursor, and fileId is not used at
        /// all.
        /// </summary>
        public static Task<ListFolder> ListFolder(string fileId, string nextPageToken, OAuth2Service oauth2, CancellationToken cancellationToken = default(CancellationToken))
        {
            var uri = string.IsNullOrEmpty(nextPageToken) ? new Uri("https://api.dropboxapi.com/2/files/list_folder") : new Uri("https://api.dropboxapi.com/2/files/list_folder/continue");
            // Both the URL and the body are chosen up front from the same test, so the first-page
            // URL always carries a path body and the continue URL always carries a cursor body.
            var reqString = string.IsNullOrEmpty(nextPageToken) ? "{\"path\":\"" + StringToUnicode(fileId) + "\"}" : "{\"cursor\":\"" + StringToUnicode(nextPageToken) + "\"}";
            return oauth2.HttpExecute<ListFolder>(uri, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                req.SetStringBody(reqString)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                   {
                       req.GetJsonResponse<ListFolder>(ListFolderSerializer, cancellationToken)
                       .CompleteWithExceptionHandlerTCS(tcs, HandleException);
                   }, HandleException);
            });
        }

        /// <summary>
        /// Searches under path for queryName, paging the same way as ListFolder: an empty cursor
        /// starts a new search_v2 query, a non-empty one calls continue_v2 with only the cursor.
        /// </summary>
        public static Task<SearchFolder> SearchFolder(string path, string queryName, string cursor, OAuth2Service oauth2, CancellationToken cancellationToken = default(CancellationToken))
        {
            var uri = string.IsNullOrEmpty(cursor) ? new Uri("https://api.dropboxapi.com/2/files/search_v2") : new Uri("https://api.dropboxapi.com/2/files/search/continue_v2");
            var reqString = string.IsNullOrEmpty(cursor) ? "{\"query\":\"" + StringToUnicode(queryName) + "\",\"options\":{\"path\":\"" + StringToUnicode(path) + "\",\"filename_only\":false}}" : "{\"cursor\":\"" + StringToUnicode(cursor) + "\"}";
            return oauth2.HttpExecute<SearchFolder>(uri, (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";
                req.SetStringBody(reqString)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                   {
                       req.GetJsonResponse<SearchFolder>(SearchFolderSerializer, cancellationToken)
                       .CompleteWithExceptionHandlerTCS(tcs, HandleException);
                   }, HandleException);
            });
        }

        /// <summary>
        /// Requests a thumbnail for the path given in the Dropbox-API-Arg header and decodes the
        /// reply body into a Bitmap.
        /// </summary>
        public static Task<Bitmap> Thumbnail(string fileId, OAuth2Service oauth2, CancellationToken cancellationToken = default(CancellationToken))
        {
            return oauth2.HttpExecute<Bitmap>(new Uri("https://content.dropboxapi.com/2/files/get_thumbnail"), (tcs, req) =>
            {
                req.Method = "POST";
                string dropboxApiArg = "{\"path\":\"" + StringToUnicode(fileId) + "\"}";
                req.Headers["Dropbox-API-Arg"] = dropboxApiArg;

                req.GetBitmapResponse(cancellationToken)
                   .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Creates a new shared link and passes its URL on. Errors from CreateSharedLink arrive
        /// already mapped, and HandleException returns a non-web exception unchanged unless it is
        /// an IOException, so the caller sees the same mapped type, such as
        /// SharedLinkAlreadyExistsException.
        /// </summary>
        public static Task<Uri> Shares(string fileId, OAuth2Service oauth2)
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                CreateSharedLink(fileId, oauth2)
                .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Lists the links already shared for the path and completes with the URL of the first one.
        /// </summary>
        public static Task<Uri> GetSharedLink(string fileId, OAuth2Service oauth2)
        {
            return oauth2.HttpExecute<Uri>(new Uri("https://api.dropboxapi.com/2/sharing/list_shared_links"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";

                var reqBody = "{\"path\":\"" + StringToUnicode(fileId) + "\"}";
                req.SetStringBody(reqBody)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                   {
                       req.GetJsonResponse<LinkList>(LinkListSerializer)
                          .ContinueWithExceptionHandlerTCS(tcs, linklist =>
                          {
                              // An empty link list gives a null result, not an exception, so
                              // callers must check for null.
                              tcs.TrySetResult(linklist.links.Length > 0 ? linklist.links[0].url : null);
                          }, HandleException);
                   }, HandleException);
            });
        }

        /// <summary>
        /// Asks Dropbox to create a shared link with default settings and completes with the URL
        /// from the returned Link.
        /// </summary>
        private static Task<Uri> CreateSharedLink(string fileId, OAuth2Service oauth2)
        {
            return oauth2.HttpExecute<Uri>(new Uri("https://api.dropboxapi.com/2/sharing/create_shared_link_with_settings"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";

                var reqBody = "{\"path\":\"" + StringToUnicode(fileId) + "\"}";
                req.SetStringBody(reqBody)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetJsonResponse<Link>(LinkSerializer)
                           .ContinueWithExceptionHandlerTCS(tcs, link =>
                            {
                                tcs.TrySetResult(link.url);
                            }, HandleException);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Copies from_path to to_path. Retries run through CompleteDropboxTCSTask with no
        /// cancellation token, so a pending retry delay cannot be cancelled from here.
        /// </summary>
        public static Task<MetaData> Copy(string srcFileId, string dstFileId, OAuth2Service oauth2)
        {
            return oauth2.HttpExecute<MetaData>(new Uri("https://api.dropboxapi.com/2/files/copy_v2"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";

                var reqBody = "{\"from_path\":\"" + StringToUnicode(srcFileId) + "\",\"to_path\":\"" + StringToUnicode(dstFileId) + "\"}";

                req.SetStringBody(reqBody)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetJsonResponse<MetaData>(MetaDataSerializer)
                           .ContinueWithTCSTask(tcs, task =>
                            {
                                // The retry calls Copy again from the start, so each retry sends a
                                // fresh request, and its result is forwarded into this same
                                // completion source.
                                CompleteDropboxTCSTask(task, tcs, () => Copy(srcFileId, dstFileId, oauth2).CompleteWithTCS(tcs));
                            });
                    }, HandleException);
            });
        }

        /// <summary>
        /// Creates a folder. Both the body write and the reply read take the caller's token, and
        /// the token is passed on so a retry delay can also be cancelled.
        /// </summary>
        public static Task<MetaData> CreateFolder(string folderPath, OAuth2Service oauth2, CancellationToken cancellationToken)
        {
            return oauth2.HttpExecute<MetaData>(new Uri("https://api.dropboxapi.com/2/files/create_folder_v2"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";

                var reqBody = "{\"path\":\"" + StringToUnicode(folderPath) + "\"}";
                req.SetStringBody(reqBody, cancellationToken)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetJsonResponse<MetaData>(MetaDataSerializer, cancellationToken)
                           .ContinueWithTCSTask(tcs, task =>
                            {
                                CompleteDropboxTCSTask(task, tcs, () => CreateFolder(folderPath, oauth2, cancellationToken).CompleteWithTCS(tcs), cancellationToken);
                            });
                    }, HandleException);
            });
        }

        /// <summary>
        /// Deletes the entry at the path and completes with its metadata; retries and cancellation
        /// behave as in CreateFolder.
        /// </summary>
        public static Task<MetaData> Delete(string fileId, OAuth2Service oauth2, CancellationToken cancellationToken = default(CancellationToken))
        {
            return oauth2.HttpExecute<MetaData>(new Uri("https://api.dropboxapi.com/2/files/delete_v2"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";

                var reqBody = "{\"path\":\"" + StringToUnicode(fileId) + "\"}";
                req.SetStringBody(reqBody, cancellationToken)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetJsonResponse<MetaData>(MetaDataSerializer, cancellationToken)
                           .ContinueWithTCSTask(tcs, task =>
                            {
                                CompleteDropboxTCSTask(task, tcs, () => Delete(fileId, oauth2, cancellationToken).CompleteWithTCS(tcs), cancellationToken);
                            });
                    }, HandleException);
            });
        }

        /// <summary>
        /// Restores the file at filePath to revision rev and completes with the restored file's
        /// metadata.
        /// </summary>
        public static Task<File> Restore(string filePath, string rev, OAuth2Service oauth2)
        {
            return oauth2.HttpExecute<File>(new Uri("https://api.dropboxapi.com/2/files/restore"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";

                // Unlike the path, rev is placed into the JSON verbatim, so it must not contain
                // quotes or backslashes.
                var reqBody = "{\"path\":\"" + StringToUnicode(filePath) + "\",\"rev\":\"" + rev + "\"}";
                req.SetStringBody(reqBody)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetJsonResponse<File>(FileSerializer)
                           .ContinueWithTCSTask(tcs, task =>
                            {
                                CompleteDropboxTCSTask(task, tcs, () => Restore(filePath, rev, oauth2).CompleteWithTCS(tcs));
                            });
                    }, HandleException);
            });
        }

        /// <summary>
        /// Moves from_path to to_path; retries work as in Copy, with no cancellation token.
        /// </summary>
        public static Task<MetaData> Move(string srcFileId, string dstFileId, OAuth2Service oauth2)
        {
            return oauth2.HttpExecute<MetaData>(new Uri("https://api.dropboxapi.com/2/files/move_v2"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/json";

                var reqBody = "{\"from_path\":\"" + StringToUnicode(srcFileId) + "\",\"to_path\":\"" + StringToUnicode(dstFileId) + "\"}";
                req.SetStringBody(reqBody)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetJsonResponse<MetaData>(MetaDataSerializer)
                           .ContinueWithTCSTask(tcs, task =>
                            {
                                CompleteDropboxTCSTask(task, tcs, () => Move(srcFileId, dstFileId, oauth2).CompleteWithTCS(tcs));
                            });
                    }, HandleException);
            });
        }

        /// <summary>
        /// First step of a chunked upload: sends the first chunk from the stream and returns the
        /// session info that Append and Finish need. Calls must run in order: Start, then any
        /// number of Appends, then Finish.
        /// </summary>
        public static Task<ChunkedUploadInfo> UploadSessionStart(Stream stream, Action<long> subProcessAction, OAuth2Service oauth2, CancellationToken cancellationToken)
        {
            return oauth2.HttpExecute<ChunkedUploadInfo>(new Uri("https://content.dropboxapi.com/2/files/upload_session/start"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/octet-stream";

                req.SetBody(stream, cancellationToken, subProcessAction)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetJsonResponse<ChunkedUploadInfo>(ChunkedUploadInfoSerializer, cancellationToken)
                           .CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Sends one more chunk into an open session; "close": false leaves the session open so
        /// further chunks can follow.
        /// </summary>
        public static Task UploadSessionAppend(ChunkedUploadInfo uploadInfo, Stream stream, Action<long> subProcessAction, OAuth2Service oauth2, CancellationToken cancellationToken)
        {
            return oauth2.HttpExecute<VoidTaskResult>(new Uri("https://content.dropboxapi.com/2/files/upload_session/append_v2"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/octet-stream";
                // The session id and offset are written into the JSON as is. The offset must equal
                // the number of bytes already sent; this method does not advance
                // uploadInfo.offset, so the caller must add each chunk's length before the next
                // call. Example: after a 4096-byte start chunk, append with offset 4096.
                string dropboxApiArg = "{\"cursor\": {\"session_id\":\"" + uploadInfo.sessionId + "\",\"offset\":" + uploadInfo.offset + "},\"close\": false}";

                req.Headers["Dropbox-API-Arg"] = dropboxApiArg;

                req.SetBody(stream, cancellationToken, subProcessAction)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        // The reply carries no useful body, so only success or failure is read.
                        req.GetVoidResponse(cancellationToken)
                           .CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Sends the last chunk and commits the session to fileId, overwriting any existing file,
        /// then completes with the new file's metadata.
        /// </summary>
        public static Task<File> UploadSessionFinish(ChunkedUploadInfo uploadInfo, string fileId, Stream stream, Action<long> subProcessAction, OAuth2Service oauth2, CancellationToken cancellationToken)
        {
            return oauth2.HttpExecute<File>(new Uri("https://content.dropboxapi.com/2/files/upload_session/finish"), (tcs, req) =>
            {
                req.Method = "POST";
                req.ContentType = "application/octet-stream";
                // The cursor offset follows the same rule as in Append: the total of all bytes
                // sent before this final chunk.
                string dropboxApiArg = "{\"cursor\":{\"session_id\":\"" + uploadInfo.sessionId + "\",\"offset\":" + uploadInfo.offset + "},\"commit\":{\"path\":\"" + StringToUnicode(fileId) + "\",\"mode\":\"overwrite\"}}";

                req.Headers["Dropbox-API-Arg"] = dropboxApiArg;

                req.SetBody(stream, cancellationToken, subProcessAction)
                   .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        req.GetJsonResponse<File>(FileSerializer, cancellationToken)
                           .CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    }, HandleException);
            });
        }

        static string StringToUnicode(string str)
        {
            var sb = new StringBuilder();
            foreach (char ch in str)
            {
                // Format X4 gives four uppercase hex digits; a char is a UTF-16 code unit, so a
                // surrogate pair becomes two escapes, as JSON expects.
                sb.AppendFormat("\\u{0:X4}", (int)ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns a failure into the completion source's exception. Only the first inner exception
        /// is examined: an HTTP error response is mapped by its JSON error text or status, a
        /// WebException without a response by its connection status, and anything else by
        /// HandleOtherException.
        /// </summary>
        static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            HttpStatusCode code;
            string errorMessage;

            var webException = exception.InnerException as WebException;
            if (webException != null)
            {
                var resp = webException.Response as HttpWebResponse;
                if (resp != null)
                {
                    // Status and description are copied into locals before the async body read, so
                    // the continuation can use them after the read.
                    code = resp.StatusCode;
                    errorMessage = resp.StatusDescription;

                    // Tries to parse the error body as FileError; the body read runs
                    // asynchronously, so the completion source is set from the continuation, not
                    // before this method returns.
                    resp.GetJsonResponse<FileError>(FileErrorSerializer)
                        .ContinueWith(task =>
                        {
                            // Text mapping is used only when the body parsed and has an error
                            // string; a failed parse, an empty body or a missing error field falls
                            // back to status-code mapping with the status description.
                            if (task.Status == TaskStatus.RanToCompletion && task.Result != null && task.Result.error != null)
                            {
                                FileError fileRes = task.Result;
                                tcs.TrySetException(HandleExceptionError(code, fileRes, webException));
                            }
                            else
                            {
                                var ex = task.Exception;
                                tcs.TrySetException(HandleExceptionResponseStatus(code, errorMessage, webException));
                            }
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
                else
                {
                    // No HTTP response means the request failed below HTTP, such as connection or
                    // DNS failures, so the WebExceptionStatus decides the type.
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                }
            }
            else
            {
                // Non-web failures, such as local stream errors, go here; the inner exception is
                // handed over as is.
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Maps the Dropbox error text to an exception type. Checks run in order and the first
        /// match wins; for example a text that contains both "not_found" and "malformed_path" gives
        /// CloudFileNotFoundException.
        /// </summary>
        static Exception HandleExceptionError(HttpStatusCode code, FileError error, WebException webException)
        {
            // The match is on the end of the text only, including the closing quote.
            if (error.error.EndsWith("already exists'"))
            {
                return new CloudDuplicateFileNameException(error.error, webException);
            }
            //https://www.dropbox.com/developers/core/docs/#char-limits
            if (error.error.StartsWith("The following characters are not allowed") || error.error == "Path must not be empty")
            {
                return new CloudInvaildFileNameException(error.error, webException);
            }
            if (error.error.Contains("not_found"))
            {
                return new CloudFileNotFoundException(error.error, webException: webException);
            }
            if (error.error.Contains("malformed_path"))
            {
                return new CloudPathTooLongException(error.error, webException);
            }
            if (error.error.StartsWith("The max filename length is 255 characters"))
            {
                return new CloudPathTooLongException(error.error, webException);
            }
            if (error.error.Contains("invalid_access_token"))
            {
                return new CloudUnauthorizedAccessException(error.error, webException);
            }
            if (error.error == "Token is disabled or invalid")
            {
                return new CloudUnauthorizedAccessException(error.error, webException);
            }
            if (error.error.Contains("Restricted Content"))
            {
                return new CloudRestrictedContentException(error.error, webException);
            }
            if (error.error.Equals("Service Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                return new CloudServiceUnavailableException(webException);
            }
            // Conflict texts such as "path/conflict/file/" or "to/conflict/folder/" both mean the
            // target name is taken, so files and folders give the same duplicate-name exception.
            if (error.error.Contains("to/conflict/file/"))
            {
                return new CloudDuplicateFileNameException(error.error, webException);
            }
            if (error.error.Contains("to/conflict/folder/"))
            {
                return new CloudDuplicateFileNameException(error.error, webException);
            }
            if (error.error.Contains("shared_link_already_exists"))
            {
                return new SharedLinkAlreadyExistsException();
            }
            if (error.error.Contains("email_not_verified"))
            {
                return new CloudUserEmailNotVerifiedException();
            }
            // Text that matches none of the checks is mapped by HTTP status, with the error text
            // as the message.
            return HandleExceptionResponseStatus(code, error.error, webException);
        }

        /// <summary>
        /// Maps an HTTP status to an exception type. Some mappings carry a fixed meaning, for
        /// example 403 gives a duplicate-name exception and 400 a name-too-long one, whatever the
        /// message says.
        /// </summary>
        static Exception HandleExceptionResponseStatus(HttpStatusCode code, string errorMessage, WebException webException)
        {
            switch (code)
            {
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(errorMessage, webException);
                case HttpStatusCode.Forbidden:
                    return new CloudDuplicateFileNameException(errorMessage, webException);
                case HttpStatusCode.NotFound:
                    return new CloudFileNotFoundException(errorMessage, webException: webException);
                case HttpStatusCode.NotAcceptable:
                    return new CloudUnknownException(errorMessage, webException);
                case HttpStatusCode.Unauthorized:
                    return new CloudUnauthorizedAccessException(errorMessage, webException);
                case HttpStatusCode.BadGateway:
                    // A 502 is reported the same way as a failed DNS lookup, as a lost network
                    // connection.
                    return new CloudNoNetworkConnnectionException(webException);
                case HttpStatusCode.RequestEntityTooLarge:
                    return new CloudRequestEntityTooLargeException(webException);
                case HttpStatusCode.BadRequest:
                    return new CloudNameTooLongException(errorMessage, webException);
                case HttpStatusCode.Conflict:
                    // For 409 the message is scanned too: a message containing "not_found" becomes
                    // a not-found exception; any other conflict is unknown.
                    if (errorMessage.Contains("not_found"))
                    {
                        return new CloudFileNotFoundException(errorMessage, webException: webException);
                    }
                    return new CloudUnknownException(errorMessage, webException);
                default:
                    return new CloudUnknownException(errorMessage, webException);
            }
        }

        /// <summary>
        /// Maps connection-level statuses; any status not listed returns the original WebException
        /// unchanged.
        /// </summary>
        static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.ConnectFailure)
            {
                return new CloudConnectFailureException(webException);
            }
            if (status == WebExceptionStatus.ReceiveFailure)
            {
                return new CloudReceiveFailureException(webException);
            }
            if (status == WebExceptionStatus.NameResolutionFailure)
            {
                return new CloudNoNetworkConnnectionException(webException);
            }
            //http://msdn.microsoft.com/en-us/library/system.net.webexceptionstatus(v=vs.110).aspx
            if (status == WebExceptionStatus.KeepAliveFailure)
            {
                return new CloudKeepAliveFailureException(webException);
            }
            return webException;
        }

        /// <summary>
        /// IOExceptions go through the shared helper; any other exception is returned unchanged.
        /// </summary>
        static Exception HandleOtherException(Exception exception)
        {
            var ioException = exception as IOException;
            if (ioException != null)
            {
                return ExceptionHandleHelper.HandleIOException(ioException);
            }
            return exception;
        }

        /// <summary>
        /// Completes tcs from a finished task. A success copies the result; a retryable fault
        /// schedules action after the delay, or cancels tcs if the token fires first; any other
        /// fault is mapped by HandleException.
        /// </summary>
        static void CompleteDropboxTCSTask<T>(Task<T> task, TaskCompletionSource<T> tcs, Action action, CancellationToken cancellationToken = default(CancellationToken))
        {
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    tcs.TrySetResult(task.Result);
                    break;
                case TaskStatus.Faulted:
                    int delayMilliSeconds;
                    if (IsNeedRetry(task.Exception, out delayMilliSeconds))
                    {
                        // Retries repeat as long as the server keeps answering 429 or 500; there
                        // is no limit on their number.
                        Utils.DelayExecute(delayMilliSeconds, cancellationToken, action, () => tcs.TrySetCanceled());
                    }
                    else
                    {
                        HandleException(tcs, task.Exception);
                    }
                    break;
                case TaskStatus.Canceled:
                    // SetCanceled throws if tcs is already complete, while the other branches use
                    // the Try methods.
                    tcs.SetCanceled();
                    break;
                default:
                    // Reaching here means the continuation ran on an unfinished task, which
                    // ContinueWithTCSTask is expected not to do.
                    throw new InvalidOperationException("Task not completed");
            }
        }

        /// <summary>
        /// Decides from the HTTP response whether a retry is due and how long to wait first; any
        /// failure without a response is never retried.
        /// </summary>
        static bool IsNeedRetry(AggregateException exception, out int delayMilliSeconds)
        {
            delayMilliSeconds = 0;

            var webException = exception.InnerException as WebException;
            if (webException != null)
            {
                var resp = webException.Response as HttpWebResponse;
                if (resp != null)
                {
                    // A 429 is retried only when it carries Retry-After, read as whole seconds;
                    // for example "2" gives 2000 ms. A non-numeric value makes int.Parse throw.
                    if (resp.StatusCode == (HttpStatusCode)429 && !string.IsNullOrEmpty(resp.Headers.Get("Retry-After")))
                    {
                        delayMilliSeconds = int.Parse(webException.Response.Headers.Get("Retry-After")) * 1000;
                        return true;
                    }
                    // A 500 is retried after a fixed three seconds.
                    if (resp.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        delayMilliSeconds = 3000;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}

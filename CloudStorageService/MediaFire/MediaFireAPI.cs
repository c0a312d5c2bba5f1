/*
 * Turns storage-service operations into Task-returning static calls over JSON-over-HTTP. Each
 * public method builds a query-string URL from one of the format templates and passes it to
 * service.HttpExecute (or to an external uploader or downloader) with a callback that sets POST,
 * sends the request and reads the JSON reply with a cached serializer into a TaskCompletionSource.
 * Failures of a request or of its JSON read are handed to HandleException, which reads the
 * server's error body when there is one and maps codes, messages and network statuses to the
 * Cloud* exception types. An upload takes two steps: PerformUpload or PerformExternalUpload yields
 * an upload key, and RetrievePollUploadResult then polls with that key every 3000 ms until the
 * status reaches 99. Downloads and share links first call QueryShareLinkDetails to get the file's
 * URLs.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

using CloudStorageService.Misc;

namespace CloudStorageService.MediaFire
{
    /// <summary>
    /// Stateless static wrapper: the only shared state is the URL templates and serializers below,
    /// all read-only, so calls do not depend on one another except through the explicit chains
    /// (upload then poll, link query then download).
    /// </summary>
    internal static class MediaFireAPI
    {
        /// <summary>
        /// General template where {0} is the API area and {1} the action, e.g. Format(...,
        /// "folder", "create"). Every template already ends in a query string, so callers,
        /// CreateHttp and CreateExternalUploader add further parameters with '&amp;'.
        /// </summary>
        private const string MediaFireAPIURL = "https://www.mediafire.com/api/1.5/{0}/{1}.php?response_format=json";
        /// <summary>
        /// User-area template with only the action as {0}; used here solely to request a session
        /// token.
        /// </summary>
        private const string MediaFireUserAPIURL = "https://www.mediafire.com/api/1.5/user/{0}.php?response_format=json";
        /// <summary>
        /// File template: {0} is the action and {1} the file key, inserted as given without
        /// escaping.
        /// </summary>
        private const string MediaFireFileAPIURL = "https://www.mediafire.com/api/1.5/file/{0}.php?quick_key={1}&response_format=json";
        /// <summary>
        /// Folder template: {0} is the action and {1} the folder key, also inserted without
        /// escaping.
        /// </summary>
        private const string MediaFireFolderAPIURL = "https://www.mediafire.com/api/1.5/folder/{0}.php?folder_key={1}&response_format=json";
        /// <summary>
        /// Upload template, {0} being the upload action; this file uses it for simple, update,
        /// upload, instant, check and poll_upload.
        /// </summary>
        internal const string MediaFireUploadAPIURL = "https://www.mediafire.com/api/1.5/upload/{0}.php?response_format=json";

        #region Data contract serializer

        /// <summary>
        /// One serializer per response type, built once when the class is first used and shared by
        /// every call that reads that reply shape.
        /// </summary>
        private static readonly DataContractJsonSerializer GetSessionResponseMessageSerializer = new DataContractJsonSerializer(typeof(GetSessionResponseMessage));
        private static readonly DataContractJsonSerializer SystemLimitsResponseMessageSerializer = new DataContractJsonSerializer(typeof(SystemLimitsResponseMessage));
        private static readonly DataContractJsonSerializer FileInfoResponseMessageSerializer = new DataContractJsonSerializer(typeof(FileInfoResponseMessage));
        private static readonly DataContractJsonSerializer AccountInfoResponseMessageSerializer = new DataContractJsonSerializer(typeof(AccountInfoResponseMessage));
        private static readonly DataContractJsonSerializer GetShareLinksResponseMessageSerializer = new DataContractJsonSerializer(typeof(GetShareLinksResponseMessage));
        private static readonly DataContractJsonSerializer FolderInfoResponseMessageSerializer = new DataContractJsonSerializer(typeof(FolderInfoResponseMessage));
        private static readonly DataContractJsonSerializer UploadedResponseMessageSerializer = new DataContractJsonSerializer(typeof(UploadedResponseMessage));
        private static readonly DataContractJsonSerializer PollUploadResponseMessageSerializer = new DataContractJsonSerializer(typeof(PollUploadResponseMessage));
        private static readonly DataContractJsonSerializer FolderCreatedResponseMessageSerializer = new DataContractJsonSerializer(typeof(FolderCreatedResponseMessage));
        private static readonly DataContractJsonSerializer FolderListedResponseMessageSerializer = new DataContractJsonSerializer(typeof(FolderListedResponseMessage));
        private static readonly DataContractJsonSerializer FolderSearchResponseMessageSerializer = new DataContractJsonSerializer(typeof(FolderSearchResponseMessage));
        private static readonly DataContractJsonSerializer FileListedResponseMessageSerializer = new DataContractJsonSerializer(typeof(FileListedResponseMessage));
        private static readonly DataContractJsonSerializer PreResumableUploadResponseMessageSerializer = new DataContractJsonSerializer(typeof(PreResumableUploadResponseMessage));
        private static readonly DataContractJsonSerializer FileInstantMessageSerializer = new DataContractJsonSerializer(typeof(FileInstantMessage));
        /// <summary>
        /// Used only inside HandleException, to read the JSON error body that comes with a failed
        /// HTTP response.
        /// </summary>
        private static readonly DataContractJsonSerializer ErrorResponseMessageSerializer = new DataContractJsonSerializer(typeof(ErrorResponseMessage));
        
        #endregion

        #region Account related actions

        /// <summary>
        /// Posts to system/get_limits with no parameters of its own and completes with the limits
        /// object nested in the reply.
        /// </summary>
        public static Task<SystemLimits> GetSystemLimits(MediaFireService service)
        {
            string urlString = string.Format(MediaFireAPIURL, "system", "get_limits");
            return service.HttpExecute<SystemLimits>(urlString, (tcs, req) =>
            {
                // Every request in this file is sent as POST, reads included; the parameters
                // travel in the query string, not the body.
                req.Method = "POST";

                // On success the callback unwraps the nested field into tcs; on failure the
                // handler overload passes the AggregateException to HandleException, which
                // completes tcs with a mapped exception.
                HttpWebRequestExtension.GetJsonResponse<SystemLimitsResponseMessage>(req, SystemLimitsResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        tcs.SetResult(responseMessage.responseContent.limits);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Same pattern as GetSystemLimits against user/get_info, completing with the detailed
        /// account record from the reply.
        /// </summary>
        public static Task<AccountDetailedInfo> GetAccountInfo(MediaFireService service)
        {
            string urlString = string.Format(MediaFireAPIURL, "user", "get_info");
            return service.HttpExecute<AccountDetailedInfo>(urlString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<AccountInfoResponseMessage>(req, AccountInfoResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        tcs.SetResult(responseMessage.responseContent.detailedInfo);
                    }, HandleException);
            });
        }

        #endregion

        #region File actions

        /// <summary>
        /// Looks up one file by its key. The key is placed in the quick_key parameter exactly as
        /// passed, so it must already be URL-safe.
        /// </summary>
        public static Task<FileInfo> GetFileInfo(string fileId, MediaFireService service)
        {
            string reqURLString = string.Format(MediaFireFileAPIURL, "get_info", fileId);

            return service.HttpExecute<FileInfo>(reqURLString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<FileInfoResponseMessage>(req, FileInfoResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        tcs.SetResult(responseMessage.responseContent.fileInfo);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Folder counterpart of GetFileInfo, placing the folder key in folder_key.
        /// </summary>
        public static Task<FolderInfo> GetFolderInfo(string folderId, MediaFireService service)
        {
            string reqURLString = string.Format(MediaFireFolderAPIURL, "get_info", folderId);

            return service.HttpExecute<FolderInfo>(reqURLString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<FolderInfoResponseMessage>(req, FolderInfoResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        tcs.SetResult(responseMessage.responseContent.folderInfo);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Requests a session token with account credentials. Unlike the other calls it builds the
        /// HttpWebRequest itself instead of going through service.HttpExecute, so it needs no
        /// service instance. The request object is created and set to POST synchronously, before
        /// the task starts.
        /// </summary>
        public static Task<string> GetAccessToken(string email, string password, string applicationId, string signature)
        {
            string reqURLString = CombineGetSessionTokenURL(email, password, applicationId, signature);

            var req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(reqURLString);
            req.Method = "POST";

            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                HttpWebRequestExtension.GetJsonResponse<GetSessionResponseMessage>(req, GetSessionResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        // The task's result is the bare token string; read and network failures
                        // are mapped by HandleException like every other call.
                        tcs.SetResult(responseMessage.responseContent.tokenString);
                    }, HandleException);

            });
        }

        /// <summary>
        /// Renames a file through file/update with the new name escaped into the filename
        /// parameter.
        /// </summary>
        public static Task RenameFile(string fileId, string newFileName, MediaFireService service)
        {
            // Runs before any task exists, so a name that is too long or too short throws from
            // this call itself and is never seen as a faulted Task.
            HandleNewNameError(newFileName);

            return MakeVoidTaskResultHttpExecute(string.Format(MediaFireFileAPIURL, "update", fileId) + "&filename=" + Uri.EscapeDataString(newFileName), service);
        }

        /// <summary>
        /// Folder rename through folder/update. No local length check is done here, so a bad name
        /// is only refused if the server returns an error, which HandleExceptionError can map (e.g.
        /// code 185 becomes CloudInvaildFileNameException).
        /// </summary>
        public static Task RenameFolder(string folderId, string newName, MediaFireService service)
        {
            return MakeVoidTaskResultHttpExecute(string.Format(MediaFireFolderAPIURL, "update", folderId) + "&foldername=" + Uri.EscapeDataString(newName), service);
        }

        /// <summary>
        /// Moves a file by putting the target folder key in folder_key; both keys are appended
        /// without escaping.
        /// </summary>
        public static Task MoveFile(string fileId, string folderId, MediaFireService service)
        {
            return MakeVoidTaskResultHttpExecute(string.Format(MediaFireFileAPIURL, "move", fileId) + "&folder_key=" + folderId, service);
        }

        /// <summary>
        /// Uses the general template because both folder keys go in their own parameters
        /// (folder_key_src and folder_key_dst) rather than in the template's key slot.
        /// </summary>
        public static Task MoveFolder(string srcFolderId, string desFolderId, MediaFireService service)
        {
            return MakeVoidTaskResultHttpExecute(string.Format(MediaFireAPIURL, "folder", "move") + "&folder_key_src=" + srcFolderId + "&folder_key_dst=" + desFolderId, service);
        }

        /// <summary>
        /// The cancellation token reaches GetVoidResponse, so cancelling aborts waiting for the
        /// reply; the reply body is not read.
        /// </summary>
        public static Task DeleteFile(string fileId, MediaFireService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return MakeVoidTaskResultHttpExecute(string.Format(MediaFireFileAPIURL, "delete", fileId), service, cancellationToken);
        }

        public static Task DeleteFolder(string folderId, MediaFireService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return MakeVoidTaskResultHttpExecute(string.Format(MediaFireFolderAPIURL, "delete", folderId), service, cancellationToken);
        }

        /// <summary>
        /// Lists the files of a folder one chunk at a time. chunk starts at 1 by default, so a
        /// caller pages by passing 2, 3 and so on; chunk 2 adds "&amp;chunk=2" to the URL.
        /// </summary>
        public static Task<FileListedContent> ListFiles(string folderID, MediaFireService service, long chunk = 1, CancellationToken cancellationToken = default(CancellationToken))
        {
            // content_type=files limits the reply to files; ListFolders sends the same request
            // with content_type=folders.
            string urlString = string.Format(MediaFireFolderAPIURL, "get_content", folderID) + "&content_type=files" + "&chunk=" + Convert.ToString(chunk);

            return service.HttpExecute<FileListedContent>(urlString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<FileListedResponseMessage>(req, FileListedResponseMessageSerializer, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        // Only the file-content part of the reply becomes the result; the rest of
                        // the response envelope is dropped.
                        tcs.SetResult(responseMessage.responseContent.fileContent);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Folder-only counterpart of ListFiles with the same chunk paging and cancellation
        /// handling.
        /// </summary>
        public static Task<FolderListedContent> ListFolders(string folderId, MediaFireService service, long chunk = 1, CancellationToken cancellationToken = default(CancellationToken))
        {
            string urlString = string.Format(MediaFireFolderAPIURL, "get_content", folderId) + "&content_type=folders" + "&chunk=" + Convert.ToString(chunk);

            return service.HttpExecute<FolderListedContent>(urlString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<FolderListedResponseMessage>(req, FolderListedResponseMessageSerializer, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        tcs.SetResult(responseMessage.responseContent.folderContent);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Searches under a folder. The search text is escaped, so spaces and symbols reach the
        /// server intact; a reply with error 129 is mapped to
        /// CloudSearchInvalidCharactersException.
        /// </summary>
        public static Task<FolderSearchContent> SearchFolders(string folderId, string searchName, MediaFireService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            string urlString = string.Format(MediaFireFolderAPIURL, "search", folderId) + "&search_text=" + Uri.EscapeDataString(searchName);

            return service.HttpExecute<FolderSearchContent>(urlString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<FolderSearchResponseMessage>(req, FolderSearchResponseMessageSerializer, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        // The whole response content is the result here, not one field inside it.
                        tcs.SetResult(responseMessage.responseContent);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Returns the file's normal (page) download URL from QueryShareLinkDetails.
        /// ContinueWithTCS is used rather than the exception-handler variant, so no second
        /// HandleException mapping is applied to errors the link query has already mapped.
        /// </summary>
        public static Task<string> ShareFile(string fileId, MediaFireService service)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                QueryShareLinkDetails(fileId, service)
                    .ContinueWithTCS(tcs, linkDetails =>
                    {
                        tcs.SetResult(linkDetails.normalDownloadURLString);
                    });
            });
        }

        /// <summary>
        /// Replaces the contents of an existing file. The bytes go to upload/update with the file's
        /// key, and the returned upload key is then polled until the server reports the upload
        /// finished.
        /// </summary>
        public static Task<FileInfo> UpdateFile(string fileId, string updateFileName, string folderId, long length, Func<long, Stream, Task> streamAction, MediaFireService service, CancellationToken cancellationToken)
        {
            return Task<FileInfo>.Factory.StartNewTCS(tcs =>
            {
                string uploadURLString = string.Format(MediaFireUploadAPIURL, "update") + "&quick_key=" + fileId;

                PerformUpload(uploadURLString, updateFileName, length, streamAction, service, cancellationToken)
                    .ContinueWithTCS(tcs, uploadedKey =>
                    {
                        // The upload only returns a key; the file's final key, date and size are
                        // only known once polling reaches the finished status.
                        RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                            .ContinueWithTCS(tcs, pollUploadResult =>
                            {
                                // Builds the result from the poll reply plus the caller's file
                                // name. Convert.ToInt64 turns a null size into 0.
                                var result = new FileInfo
                                {
                                    quickKey = pollUploadResult.fileId,
                                    fileName = updateFileName,
                                    createdDateString = pollUploadResult.createdDateString,
                                    fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                                };

                                tcs.SetResult(result);
                            });
                    });
            });
        }

        /// <summary>
        /// External-uploader variant of an update. The task completes with no value; the poll
        /// result only confirms the upload finished.
        /// </summary>
        public static Task UpdateFileExternal(string fileId, string updateFileName, string folderId, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            return Task<VoidTaskResult>.Factory.StartNewTCS(tcs =>
            {
                // Uses the upload action with quickkey and uploadkey parameters, appended
                // unescaped, rather than the update endpoint used by UpdateFile.
                string uploadURLString = string.Format(MediaFireUploadAPIURL, "upload") + "&quickkey=" + fileId + "&uploadkey=" + folderId;

                PerformExternalUpload(uploadURLString, updateFileName, stream, cancellationToken, progress, service)
                    .ContinueWithTCS(tcs, uploadedKey =>
                    {
                        RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                            .ContinueWithTCS(tcs, pollUploadResult =>
                            {
                                tcs.SetResult();
                            });
                    });
            });
        }

        /// <summary>
        /// Uploads a new file into a folder: streamAction writes exactly length bytes, the returned
        /// key is polled until the upload finishes, and a FileInfo is built from the final poll
        /// reply.
        /// </summary>
        public static Task<FileInfo> UploadFile(string uploadFileName, string folderId, long length, Func<long, Stream, Task> streamAction, MediaFireService service, CancellationToken cancellationToken)
        {
            return Task<FileInfo>.Factory.StartNewTCS(tcs =>
            {
                // The simple upload action takes the destination as folder_key; name and size
                // travel in headers set by PerformUpload.
                string uploadURLString = string.Format(MediaFireUploadAPIURL, "simple") + "&folder_key=" + folderId;

                PerformUpload(uploadURLString, uploadFileName, length, streamAction, service, cancellationToken)
                    .ContinueWithTCS(tcs, uploadedKey =>
                    {
                        RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                            .ContinueWithTCS(tcs, pollUploadResult =>
                            {
                                var result = new FileInfo
                                {
                                    quickKey = pollUploadResult.fileId,
                                    fileName = uploadFileName,
                                    createdDateString = pollUploadResult.createdDateString,
                                    fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                                };

                                tcs.SetResult(result);
                            });
                    });
            });
        }

        /// <summary>
        /// Same two steps as UploadFile, but the bytes come from an already open Stream through the
        /// external uploader, which reports progress through the callback.
        /// </summary>
        public static Task<FileInfo> UploadFileExternal(string uploadFileName, string folderId, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            return Task<FileInfo>.Factory.StartNewTCS(tcs =>
            {
                string uploadURLString = string.Format(MediaFireUploadAPIURL, "simple") + "&folder_key=" + folderId;

                PerformExternalUpload(uploadURLString, uploadFileName, stream, cancellationToken, progress, service)
                    .ContinueWithTCS(tcs, uploadedKey =>
                    {
                        RetrievePollUploadResult(uploadedKey, service, cancellationToken)
                            .ContinueWithTCS(tcs, pollUploadResult =>
                            {
                                var result = new FileInfo
                                {
                                    quickKey = pollUploadResult.fileId,
                                    fileName = uploadFileName,
                                    createdDateString = pollUploadResult.createdDateString,
                                    fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                                };

                                tcs.SetResult(result);
                            });
                    });
            });
        }

        /// <summary>
        /// Asks the check endpoint about a resumable upload before any data is sent, passing name,
        /// folder, hash and total size. The stream is only used for its Length, which must be
        /// available; on a stream that cannot seek, reading Length throws NotSupportedException.
        /// </summary>
        public static Task<PreResumableUploadResponseMessageContent> PreuploadResumable(string fileName, string folderId, string fileHash, Stream stream, MediaFireService service)
        {
            string reqURLString = CombinePreuploadResumableURL(fileName, folderId, fileHash, stream.Length);

            return service.HttpExecute<PreResumableUploadResponseMessageContent>(reqURLString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<PreResumableUploadResponseMessage>(req, PreResumableUploadResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        // The whole check reply is returned so the caller can decide how to
                        // proceed with the unit uploads.
                        tcs.SetResult(responseMessage.responseContent);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Asks the server to create the file from the given hash and size without sending any
        /// bytes. The reply yields only the new key and name, so the returned FileInfo keeps
        /// default size and date.
        /// </summary>
        public static Task<FileInfo> InstantFile(string fileName, string folderId, string fileHash, Stream stream, MediaFireService service, string srcFileId)
        {
            string reqURLString = CombineInstantFileURL(fileName, folderId, fileHash, stream.Length, srcFileId);
            return service.HttpExecute<FileInfo>(reqURLString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<FileInstantMessage>(req, FileInstantMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs, fileCheckMessage =>
                    {
                        var result = new FileInfo
                        {
                            quickKey = fileCheckMessage.fileInstant.quickkey,
                            fileName = fileCheckMessage.fileInstant.filename,
                        };

                        tcs.SetResult(result);
                    }, HandleException);

            });
        }

        /// <summary>
        /// Builds the instant-upload URL. Only the file name is escaped; folder key, hash and
        /// source key are appended as given. For a file named "a b.txt" the URL carries
        /// filename=a%20b.txt.
        /// </summary>
        static string CombineInstantFileURL(string fileName, string folderId, string fileHash, long fileLength, string srcFileId)
        {
            var sb = new StringBuilder();

            sb.Append(string.Format(MediaFireUploadAPIURL, "instant"));
            sb.Append("&filename=").Append(Uri.EscapeDataString(fileName));
            sb.Append("&folder_key=").Append(folderId);
            sb.Append("&hash=").Append(fileHash);
            sb.Append("&size=").Append(Convert.ToString(fileLength));
            sb.Append("&quickkey=").Append(srcFileId);
            // Tells the server to overwrite a file of the same name in the folder rather than
            // refuse the request.
            sb.Append("&action_on_duplicate=").Append("replace");

            return sb.ToString();
        }

        /// <summary>
        /// Sends one unit of a resumable upload and completes with the upload key from the reply.
        /// The unit starts at context.CurrentTotalLength and is at most context.ResumableLength
        /// bytes. For a 10,000-byte stream with 8,000 bytes already sent and a unit length of
        /// 4,000, the remaining 2,000 bytes form the last unit.
        /// </summary>
        public static Task<string> UploadResumableByUnit(ResumableUploadContext context, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            return service.HttpExecute<string>(context.UploadURL, (tcs, req) =>
            {
                req.ContentType = "application/octet-stream";
                // File-level headers describe the whole file: x-filesize is the full stream
                // length, not the size of this unit.
                req.Headers["x-filename"] = Uri.EscapeDataString(context.UploadFileName);
                req.Headers["x-filesize"] = Convert.ToString(stream.Length);
                req.Headers["x-filehash"] = context.UploadFileHash;
                
                // Seeks past the bytes already sent, so the stream must support seeking; the
                // Substream below is built from this position.
                stream.Position = context.CurrentTotalLength;
                long remainLength = stream.Length - stream.Position;

                long currentLength = Math.Min(remainLength, context.ResumableLength);
                // Limits the body to currentLength bytes so the request carries only this unit,
                // never the rest of the file.
                var substream = new Substream(stream, currentLength);

                req.Headers["x-unit-id"] = Convert.ToString(context.CurrentUnitId);
                req.Headers["x-unit-size"] = Convert.ToString(substream.Length);
                // CalculateFileHash reads the substream to hash it and then sets its position back
                // to 0. This rewind is what lets SetBody send the unit from its first byte;
                // without it the body would be empty.
                req.Headers["x-unit-hash"] = CalculateFileHash(substream);

                req.Method = "POST";
                // Sends the body at once instead of waiting for an HTTP 100-Continue reply to the
                // headers.
                req.SetExpect100Continue(false);

                // The reply is only read after the body has been written. A failure in either step
                // goes to HandleException, and ParseUploadResult turns a negative result id into
                // an exception.
                req.SetBody(substream, cancellationToken, progress)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        HttpWebRequestExtension.GetJsonResponse<UploadedResponseMessage>(req, UploadedResponseMessageSerializer, cancellationToken)
                            .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                            {
                                ParseUploadResult(tcs, responseMessage);
                            }, HandleException);
                    }, HandleException);
            });

        }

        /// <summary>
        /// Makes the first poll for an upload key. TryParseUploadStatus then completes the task,
        /// fails it, or schedules another poll with the same URL, which is why the URL is passed
        /// along.
        /// </summary>
        public static Task<PollUploadResult> RetrievePollUploadResult(string uploadedKey, MediaFireService service, CancellationToken cancellationToken)
        {
            string pollUploadUrl = string.Format(MediaFireUploadAPIURL, "poll_upload") + "&key=" + uploadedKey;

            return service.HttpExecute<PollUploadResult>(pollUploadUrl, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<PollUploadResponseMessage>(req, PollUploadResponseMessageSerializer, cancellationToken)
                .ContinueWithExceptionHandlerTCS(tcs, pollUploadResponseMessage =>
                {
                    TryParseUploadStatus(tcs, pollUploadResponseMessage.responseContent.pollUploadResult, pollUploadUrl, service, cancellationToken);
                }, HandleException);
            });
        }

        /// <summary>
        /// Downloads a byte range. The direct download URL is looked up first, then a fresh request
        /// to it is made with rangeOffset and rangeSize; streamAction consumes the response stream.
        /// Errors during the transfer are mapped by HandleException.
        /// </summary>
        public static Task DownloadFile(string fileId, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, MediaFireService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                QueryShareLinkDetails(fileId, service)
                    .ContinueWithTCS(tcs, links =>
                    {                   
                        // This request goes to the URL returned by the link query, not through
                        // service.HttpExecute, so CreateHttp adds no session token to it.
                        var downloadReq = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(links.directDownloadURLString);

                        HttpWebRequestExtension.GetStreamResponse(downloadReq, rangeOffset, rangeSize, streamAction, cancellationToken)
                            .CompleteWithExceptionHandlerTCS(tcs, HandleException);
                    });
            });
        }

        /// <summary>
        /// Whole-file download through the external downloader, writing into the caller's stream
        /// and reporting progress. The link query runs first, and the downloader's task result is
        /// passed on to the outer task.
        /// </summary>
        public static Task DownloadExternalFile(string fileId, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                QueryShareLinkDetails(fileId, service)
                    .ContinueWithTCS(tcs, links =>
                    {
                        service.ExternalDownloaderExecute<VoidTaskResult>(links.directDownloadURLString, (downloadTcs, downloader) =>
                        {
                            downloader.DownloadToStreamAsync(stream, cancellationToken, progress)
                                .CompleteWithTCS(downloadTcs);
                        })
                        .CompleteWithTCS(tcs);
                    });
            });
        }

        /// <summary>
        /// Creates a folder under parentFolderId. The name is escaped and the parent key is
        /// appended as given; the result FolderInfo only fills key, name and creation time from the
        /// reply.
        /// </summary>
        public static Task<FolderInfo> CreateFolder(string folderName, string parentFolderId, MediaFireService service, CancellationToken cancellationToken)
        {
            string reqURLString = string.Format(MediaFireAPIURL, "folder", "create") + "&foldername=" + Uri.EscapeDataString(folderName) + "&parent_key=" + parentFolderId;

            return service.HttpExecute<FolderInfo>(reqURLString, (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<FolderCreatedResponseMessage>(req, FolderCreatedResponseMessageSerializer, cancellationToken)
                   .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                   {
                    var createdResponseMessageContent = responseMessage.responseContent;

                    var result = new FolderInfo
                    {
                        folderKey = createdResponseMessageContent.folderKey,
                        folderName = createdResponseMessageContent.folderName,
                        createdDateTimeString = createdResponseMessageContent.createdDateTimeString
                    };

                    tcs.SetResult(result);
                }, HandleException);
            });
        }

        #endregion

        #region Internal APIs

        /// <summary>
        /// Appends the session token to a prepared URL and creates the request. It relies on the
        /// URL already having a query string, as every template here does:
        /// "...get_info.php?response_format=json" becomes "...&amp;session_token=&lt;token&gt;".
        /// </summary>
        internal static HttpWebRequest CreateHttp(string prefixUrlString, string validAccessToken)
        {
            string urlString = prefixUrlString + "&session_token=" + validAccessToken;
            return HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(urlString);
        }

        /// <summary>
        /// Passes the URL to the externally supplied downloader factory unchanged; no session token
        /// is added.
        /// </summary>
        internal static IExternalDownloader CreateExternalDownloader(string downloadUrlString)
        {
            return ExternalManager.ExternalTransfer.CreateExternalDownloader(downloadUrlString);
        }

        /// <summary>
        /// Same token appending as CreateHttp, but produces an external uploader.
        /// </summary>
        internal static IExternalUploader CreateExternalUploader(string prefixUrlString, string validAccessToken)
        {
            string urlString = prefixUrlString + "&session_token=" + validAccessToken;
            return ExternalManager.ExternalTransfer.CreateExternalUploader(urlString);
        }

        /// <summary>
        /// Returns the SHA-256 of the stream as lowercase hex: 32 bytes become 64 characters. The
        /// stream is set back to position 0 afterwards so it can be read again, as
        /// UploadResumableByUnit requires.
        /// </summary>
        internal static string CalculateFileHash(Stream stream)
        {
            var resultHashInBytes = ExternalManager.ExternalCryptographic.SHA256(stream);
            stream.SetPosition(0);

            return ConvertToHashInString(resultHashInBytes);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shared helper for calls whose reply body is not needed (rename, move, delete). The task
        /// succeeds once a reply arrives without error, and failures go through HandleException.
        /// </summary>
        static Task MakeVoidTaskResultHttpExecute(string prefixUrl, MediaFireService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return service.HttpExecute<VoidTaskResult>(prefixUrl, (tcs, req) =>
            {
                req.Method = "POST";

                req.GetVoidResponse(cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        tcs.SetResult();
                    }, HandleException);
            });
        }

        /// <summary>
        /// Sends a whole file in one POST. streamAction writes the body into the request stream,
        /// and length is declared both in the x-filesize header and to SetStreamBody, so both must
        /// match what streamAction writes. The reply is read only after the body task succeeds, and
        /// its upload key becomes the result.
        /// </summary>
        static Task<string> PerformUpload(string url, string fileName, long length, Func<long, Stream, Task> streamAction, MediaFireService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<string>(url, (tcs, req) =>
            {
                req.ContentType = "application/octet-stream";
                req.Headers["x-filename"] = Uri.EscapeDataString(fileName);
                req.Headers["x-filesize"] = Convert.ToString(length);

                req.Method = "POST";
                req.SetExpect100Continue(false);

                req.SetStreamBody(length, streamAction, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, () =>
                    {
                        HttpWebRequestExtension.GetJsonResponse<UploadedResponseMessage>(req, UploadedResponseMessageSerializer, cancellationToken)
                            .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                            {
                                ParseUploadResult(tcs, responseMessage);
                            }, HandleException);
                    }, HandleException);
            });
        }

        /// <summary>
        /// Reads the upload reply: a result id of 0 or more means success and yields the upload
        /// key; a negative id fails the task. For example -203 gives CloudFileNotFoundException,
        /// and -1 gives CloudUnknownException.
        /// </summary>
        static void ParseUploadResult(TaskCompletionSource<string> uploadTcs, UploadedResponseMessage message)
        {
            var resultId = message.responseContent.uploadedResult.resultId;
            if (resultId >= 0)
            {
                uploadTcs.SetResult(message.responseContent.uploadedResult.uploadedKey);
            }
            else
            {
                uploadTcs.SetException(HandleUploadExceptionResultId(resultId));
            }
        }

        /// <summary>
        /// External-uploader version of PerformUpload. The headers and method are set on the
        /// uploader before the body is sent, the body comes from the given stream with progress
        /// reporting, and the upload key is taken from the JSON reply.
        /// </summary>
        static Task<string> PerformExternalUpload(string url, string uploadFileName, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            return service.ExternalUploaderExecute<string>(url, (tcs, uploader) =>
            {
                uploader.SetHeader("Content-Type", "application/octet-stream");
                uploader.SetHeader("x-filename", uploadFileName);
                uploader.SetHeader("x-filesize", Convert.ToString(stream.Length));

                uploader.Method = "POST";

                uploader.SetStreamBody(stream, cancellationToken, progress)
                    .ContinueWithTCS(tcs, () =>
                    {
                        uploader.GetJsonResponse<UploadedResponseMessage>(UploadedResponseMessageSerializer, cancellationToken)
                            .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                            {
                                ParseUploadResult(tcs, responseMessage);
                            }, HandleException);
                    });

            });
        }

        /// <summary>
        /// Decides what one poll reply means. A non-null fileError or a non-zero result code fails
        /// the task with the server's description. Otherwise status 99 completes it, and any other
        /// status waits 3000 ms and polls again. Convert.ToInt32 turns a null code or status into
        /// 0, so a missing result code counts as success while a missing status leads to another
        /// poll.
        /// </summary>
        static void TryParseUploadStatus(TaskCompletionSource<PollUploadResult> tcs, PollUploadResult result, string reqURLString, MediaFireService service, CancellationToken cancellationToken)
        {
            var resultCode = Convert.ToInt32(result.resultCode);
            var uploadStatus = Convert.ToInt32(result.uploadStatus);

            if (result.fileError != null || resultCode != 0)
            {
                tcs.SetException(new CloudUnknownException(result.description));
            }
            else
            {
                if (uploadStatus == 99)
                {
                    tcs.SetResult(result);
                }
                else
                {
                    // If the token is cancelled during the wait, the second callback cancels the
                    // task; TrySetCanceled does nothing if the task is already complete.
                    Utils.DelayExecute(3000, cancellationToken, () =>
                     {
                         RetryRetrievePollUploadResult(tcs, reqURLString, service, cancellationToken);
                     }, () => tcs.TrySetCanceled());
                }
            }
        }

        /// <summary>
        /// Sends the same poll request again and passes the reply back to TryParseUploadStatus. The
        /// two methods call each other until the status is 99, a poll fails, or cancellation stops
        /// the wait.
        /// </summary>
        static void RetryRetrievePollUploadResult(TaskCompletionSource<PollUploadResult> tcs, string reqURLString, MediaFireService service, CancellationToken cancellationToken)
        {
            service.HttpExecute<PollUploadResult>(reqURLString, (startTcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<PollUploadResponseMessage>(req, PollUploadResponseMessageSerializer, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, pollUploadResponseMessage =>
                    {
                        TryParseUploadStatus(tcs, pollUploadResponseMessage.responseContent.pollUploadResult, reqURLString, service, cancellationToken);
                    }, HandleException);
            })
            .ContinueWithExceptionHandlerTCS(tcs, finishedResult =>
            {
                tcs.SetResult(finishedResult);
            }, HandleException);
        }

        /// <summary>
        /// Requests both direct and normal download links in one call and uses the first entry of
        /// the reply's link list. An entry with an error string goes to ThrowGetLinkException; an
        /// entry without a direct URL completes with CloudFileNotFoundException, even when only the
        /// normal URL is wanted, as in ShareFile.
        /// </summary>
        static Task<SingleFileShareLinks> QueryShareLinkDetails(string fileId, MediaFireService service)
        {
            string reqURLString = string.Format(MediaFireFileAPIURL, "get_links", fileId);

            return service.HttpExecute<SingleFileShareLinks>(reqURLString + "&link_type=direct_download,normal_download", (tcs, req) =>
            {
                req.Method = "POST";

                HttpWebRequestExtension.GetJsonResponse<GetShareLinksResponseMessage>(req, GetShareLinksResponseMessageSerializer)
                    .ContinueWithExceptionHandlerTCS(tcs, responseMessage =>
                    {
                        var links = responseMessage.responseContent.allFileLinks[0];
                        var error = links.error;
                        if (error != null)
                        {
                            ThrowGetLinkException(error);
                        }
                        else if (links.directDownloadURLString == null)
                        {
                            tcs.TrySetException(new CloudFileNotFoundException());
                        }
                        else
                        {
                            // TrySetResult and TrySetException do not throw if the task has
                            // already been completed.
                            tcs.TrySetResult(links);
                        }
                    }, HandleException);
            });
        }

        /// <summary>
        /// Checks a new file name before renaming: null passes both checks, a name longer than 255
        /// characters throws CloudNameTooLongException, and one shorter than 3 throws
        /// CloudInvaildFileNameException. So "ab" is refused, "abc" is accepted, and 256 characters
        /// are refused.
        /// </summary>
        static void HandleNewNameError(string newName)
        {
            if (newName != null && newName.Length > 255)
                throw new CloudNameTooLongException(newName);

            if (newName != null && newName.Length < 3)
                throw new CloudInvaildFileNameException(newName);
        }

        /// <summary>
        /// Formats each byte as two lowercase hex digits with "x2", so 0x0A becomes "0a" and
        /// leading zeros are kept.
        /// </summary>
        static string ConvertToHashInString(byte[] hashInByte)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashInByte)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the resumable check URL: the name is escaped, while folder key, hash and size are
        /// appended as they are; resumable=yes asks for resumable-upload details in the reply.
        /// </summary>
        static string CombinePreuploadResumableURL(string fileName, string folderId, string fileHash, long fileLength)
        {
            var sb = new StringBuilder();

            sb.Append(string.Format(MediaFireUploadAPIURL, "check"));
            sb.Append("&filename=").Append(Uri.EscapeDataString(fileName));
            sb.Append("&folder_key=").Append(folderId);
            sb.Append("&hash=").Append(fileHash);
            sb.Append("&size=").Append(Convert.ToString(fileLength));
            sb.Append("&resumable=yes");

            return sb.ToString();
        }

        /// <summary>
        /// Builds the session-token URL. A null email leaves "&amp;email=" empty, because
        /// StringBuilder.Append(null) adds nothing. The password is escaped, and
        /// Uri.EscapeDataString throws ArgumentNullException for a null password. Application id
        /// and signature are appended unescaped.
        /// </summary>
        static string CombineGetSessionTokenURL(string email, string password, string applicationId, string signature)
        {
            var sb = new StringBuilder();

            sb.Append(string.Format(MediaFireUserAPIURL, "get_session_token"));
            sb.Append("&email=").Append(email != null ? Uri.EscapeDataString(email) : null);
            sb.Append("&password=").Append(Uri.EscapeDataString(password));
            sb.Append("&application_id=").Append(applicationId);
            sb.Append("&signature=").Append(signature);

            return sb.ToString();
        }

        #endregion

        #region Exception Handlers

        /// <summary>
        /// Always throws. "Invalid QuickKey", in any letter case, becomes
        /// CloudFileNotFoundException; any other message becomes CloudUnknownException.
        /// </summary>
        static void ThrowGetLinkException(string errorMessage)
        {
            if (errorMessage.Equals("Invalid QuickKey", StringComparison.OrdinalIgnoreCase))
                throw new CloudFileNotFoundException(errorMessage);

            throw new CloudUnknownException(errorMessage);
        }

        /// <summary>
        /// Maps a failed step to an exception on tcs. A WebException that carries an HTTP response
        /// has its JSON error body read: if the body parses, the code and message decide the
        /// exception; if not, the HTTP status does; if reading is cancelled, tcs is cancelled. A
        /// WebException without a response is mapped by its status, and other exceptions go to
        /// HandleOtherException. Only Try* setters are used, so a tcs that is already complete is
        /// left as it is.
        /// </summary>
        static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var webException = exception.InnerException as WebException;
            if (webException != null)
            {
                var response = webException.Response as HttpWebResponse;
                if (response != null)
                {
                    // The status code is taken before the body is read so it is still at hand if
                    // the body cannot be parsed.
                    var code = response.StatusCode;
                    HttpWebRequestExtension.GetJsonResponse<ErrorResponseMessage>(response, ErrorResponseMessageSerializer)
                        .ContinueWithTCSTask(tcs, task =>
                        {
                            switch (task.Status)
                            {
                                case TaskStatus.RanToCompletion:
                                    var errorMessage = task.Result;

                                    tcs.TrySetException(HandleExceptionError(errorMessage, webException));
                                    break;
                                case TaskStatus.Canceled:
                                    tcs.TrySetCanceled();
                                    break;
                                case TaskStatus.Faulted:
                                    var faultedTaskException = task.Exception;

                                    // Example: a 503 reply whose body is not valid error JSON
                                    // becomes CloudServiceUnavailableException here.
                                    tcs.TrySetException(HandleExceptionResponseStatus(code, webException));
                                    break;
                            }
                        });
                }
                else
                {
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                }
            }
            else
            {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Maps an HTTP status to an exception when no error body could be read. BadGateway is
        /// reported as CloudNoNetworkConnnectionException, and any status not listed, such as 404,
        /// becomes CloudConnectFailureException.
        /// </summary>
        static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException)
        {
            switch (code)
            {
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(null, webException);

                case HttpStatusCode.InternalServerError:
                    return new CloudInternalServerErrorException(webException);

                case HttpStatusCode.ServiceUnavailable:
                    return new CloudServiceUnavailableException(webException);

                case HttpStatusCode.Unauthorized:
                    return new CloudUnauthorizedAccessException(null, webException);

                case HttpStatusCode.Forbidden:
                    return new CloudForbiddenException(webException.Message, webException);

                case HttpStatusCode.BadGateway:
                    return new CloudNoNetworkConnnectionException(webException);

                case HttpStatusCode.RequestEntityTooLarge:
                    return new CloudRequestEntityTooLargeException(webException);

                default:
                    return new CloudConnectFailureException(webException);
            }
        }

        /// <summary>
        /// Only -203 has a specific mapping, to CloudFileNotFoundException with an empty message;
        /// every other negative id becomes CloudUnknownException.
        /// </summary>
        static Exception HandleUploadExceptionResultId(int resultId)
        {
            if (resultId == -203)
            {
                return new CloudFileNotFoundException(string.Empty);
            }
            else
            {
                return new CloudUnknownException();
            }
        }

        /// <summary>
        /// Maps failures that produced no HTTP response. Four statuses get Cloud* types; any other
        /// status, such as Timeout, returns the original WebException unchanged.
        /// </summary>
        static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException)
        {
            if (status == WebExceptionStatus.NameResolutionFailure)
            {
                return new CloudNoNetworkConnnectionException(webException);
            }
            else if (status == WebExceptionStatus.ConnectFailure)
            {
                return new CloudConnectFailureException(webException);
            }
            else if (status == WebExceptionStatus.ConnectionClosed)
            {
                return new CloudConnectionClosedException(webException);
            }
            else if(status == WebExceptionStatus.ReceiveFailure)
            {
                return new CloudReceiveFailureException(webException);
            }
            else
            {
                return webException;
            }
        }

        /// <summary>
        /// Maps the server's error body. A specific exception needs both the code and the exact
        /// message, compared ignoring case. Code 110 with other wording, or any code not listed,
        /// becomes CloudUnknownException carrying the server's message. Codes 104, 105, 107 and 127
        /// all become CloudUnauthorizedAccessException.
        /// </summary>
        static Exception HandleExceptionError(ErrorResponseMessage errorMessage, WebException webException)
        {
            var errorCode = errorMessage.responseContent.errorCode;
            var errorMessageString = errorMessage.responseContent.errorMessageString;

            if ((errorCode == 104 && (errorMessageString.Equals("Session Token is missing", StringComparison.OrdinalIgnoreCase)))
                || (errorCode == 105 && (errorMessageString.Equals("The supplied Session Token is expired or invalid", StringComparison.OrdinalIgnoreCase))))
            {
                return new CloudUnauthorizedAccessException(errorMessageString, webException);
            }
            else if ((errorCode == 110 && (errorMessageString.Equals("Unknown or Invalid QuickKey", StringComparison.OrdinalIgnoreCase))))
            {
                return new CloudFileNotFoundException(errorMessageString, webException);
            }
            else if ((errorCode == 112 && (errorMessageString.Equals("Unknown or Invalid FolderKey", StringComparison.OrdinalIgnoreCase))))
            {
                // The folder-key case uses the constructor that takes an extra null argument,
                // unlike the file-key case above.
                return new CloudFileNotFoundException(errorMessageString, null, webException);
            }
            else if ((errorCode == 118 && (errorMessageString.Equals("The File Name specified is invalid", StringComparison.OrdinalIgnoreCase))))
            {
                return new CloudInvaildFileNameException(errorMessageString, webException);
            }
            else if ((errorCode == 127 && (errorMessageString.Equals("The signature you specified is invalid", StringComparison.OrdinalIgnoreCase))))
            {
                return new CloudUnauthorizedAccessException(errorMessageString, webException);
            }
            else if ((errorCode == 129 && (errorMessageString.Equals("One or more parameters for this request are invalid", StringComparison.OrdinalIgnoreCase))))
            {
                return new CloudSearchInvalidCharactersException(errorMessageString, webException);
            }
            else if ((errorCode == 107 && (errorMessageString.Equals("The Credentials you entered are invalid", StringComparison.OrdinalIgnoreCase))))
            {
                return new CloudUnauthorizedAccessException(errorMessageString, webException);
            }
            else if ((errorCode == 158 && (errorMessageString.Equals("This file exists already", StringComparison.OrdinalIgnoreCase))))
            {
                return new CloudDuplicateFileNameException(errorMessageString, webException);
            }
            else if((errorCode == 185 && (errorMessageString.Equals("The specified Folder Name is invalid", StringComparison.OrdinalIgnoreCase))))
            {
                return new CloudInvaildFileNameException(errorMessageString, webException);
            }
            else
            {
                return new CloudUnknownException(errorMessageString, webException);
            }
        }

        /// <summary>
        /// IOExceptions are passed to the shared helper for mapping; any other exception is
        /// returned as it is.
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

        #endregion
    }
}

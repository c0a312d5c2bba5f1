/*
 * Turns ZenlaRo REST calls into tasks. Most calls give service.HttpExecute a URL and a callback
 * that receives a completion source and a request. The callback sets the method and body, then
 * completes the source through GetData, a stream helper or a void response. SetJsonBody writes a
 * JSON body and then hands the request to GetData, which unwraps the data field of the answer.
 * Every failure goes through HandleException. It maps a missing response by its network status, or
 * reads the Error body and lets HandleError pick a Cloud exception. Login and GetReShareUri create
 * their own completion source.
 */
using CloudStorageService;
using CloudStorageService.ZenlaRo;
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PackageServiceCore.CloudStorageCommon
{
    // ZenlaRo's REST API: JSON bodies, a bearer access token, every answer {"status":"OK","data":...},
    // every failure an Error body {"status":"ERROR","code":...,"message":...,"type":...}.
    internal static class ZenlaRoAPI
    {
        /// <summary>
        /// Each endpoint appends a relative path to this base, so the trailing slash matters: URL +
        /// "user" gives ".../v1/user".
        /// </summary>
        internal const string URL = "https://api.zenlaro.com/v1/";

        /// <summary>
        /// Envelope of every successful answer; GetData passes on only data and does not check
        /// status.
        /// </summary>
        [DataContract]
        private class Result<T>
        {
            [DataMember(Name = "status")]
            public string status;
            [DataMember(Name = "data")]
            public T data;
        }

        /// <summary>
        /// One serializer is kept for error bodies because their type never changes, while GetData
        /// builds a Result&lt;T&gt; serializer per call.
        /// </summary>
        private static readonly DataContractJsonSerializer ErrorSerializer = new DataContractJsonSerializer(typeof(Error));

        /// <summary>
        /// Builds a request with the usual timeout and the header "Bearer " followed by the access
        /// token.
        /// </summary>
        internal static HttpWebRequest CreateHttp(string url, string accessToken)
        {
            var req = url.CreateHttpWebRequestWithTimeout();
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
            return req;
        }

        public static Task<AuthorizationInfo> Login(string email, string password, CancellationToken cancellationToken)
        {
            return Task<AuthorizationInfo>.Factory.StartNewTCS(tcs =>
            {
                // No Authorization header here, since the token is what this call obtains.
                var req = (URL + "auth/login").CreateHttpWebRequestWithTimeout();
                req.Method = "POST";
                SetJsonBody(req, new { email, password }, tcs, cancellationToken);
            });
        }

        public static Task<UserInfo> GetUserInfo(ZenlaRoService service)
        {
            // Passes CancellationToken.None, so this call cannot be cancelled.
            return service.HttpExecute<UserInfo>(URL + "user", (tcs, req) => GetData(req, tcs, CancellationToken.None));
        }

        public static Task<FileList> GetSharedFileList(ZenlaRoService service, CancellationToken cancellationToken = default(CancellationToken))
        {
            return service.HttpExecute<FileList>(URL + "files", (tcs, req) => GetData(req, tcs, cancellationToken));
        }

        public static Task<FileInfo> SearchFile(ZenlaRoService service, string cloud, string fileName)
        {
            // Both values are escaped, so "a b&c" becomes "a%20b%26c" and cannot add query
            // parameters.
            string url = URL + "files/search?cloud=" + Uri.EscapeDataString(cloud) + "&name=" + Uri.EscapeDataString(fileName);
            return service.HttpExecute<FileInfo>(url, (tcs, req) => GetData(req, tcs, CancellationToken.None));
        }

        // fileId "0" uploads a new file; cloud "" stores it in the account's own cloud.
        public static Task<FileInfo> UploadFile(string name, string fileId, long length, string cloud, bool isDirectZenlaRoFolder, bool isIncludeZenlaRoMetadata,
            Func<long, System.IO.Stream, Task> writeAction, ZenlaRoService service, CancellationToken cancellationToken)
        {
            // For fileId "0", name "a.txt", cloud "", direct true and metadata false this gives
            // "files/0/content?name=a.txt&cloud=&direct=true&metadata=false".
            string url = URL + "files/" + Uri.EscapeDataString(fileId) + "/content?name=" + Uri.EscapeDataString(name) + "&cloud=" + Uri.EscapeDataString(cloud)
                + "&direct=" + (isDirectZenlaRoFolder ? "true" : "false") + "&metadata=" + (isIncludeZenlaRoMetadata ? "true" : "false");
            return service.HttpExecute<FileInfo>(url, (tcs, req) =>
            {
                req.Method = "PUT";
                req.ContentType = "application/octet-stream";
                // The body is streamed first, and the answer is read by GetData only after the
                // write succeeds; a failed write goes to HandleException instead.
                req.SetStreamBody(length, writeAction, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () => GetData(req, tcs, cancellationToken), HandleException);
            });
        }

        public static Task DownLoadFile(ZenlaRoService service, string fileId, long rangeOffset, long rangeSize, Func<long, System.IO.Stream, Task> readAction,
            CancellationToken cancellationToken)
        {
            // VoidTaskResult because the data goes to readAction, limited by rangeOffset and
            // rangeSize, rather than into the task's result.
            return service.HttpExecute<VoidTaskResult>(URL + "files/" + Uri.EscapeDataString(fileId) + "/content", (tcs, req) =>
            {
                req.GetStreamResponse(rangeOffset, rangeSize, readAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<FileInfo> RenameFile(ZenlaRoService service, string fileId, string newName)
        {
            return service.HttpExecute<FileInfo>(URL + "files/" + Uri.EscapeDataString(fileId), (tcs, req) =>
            {
                // The answer's data is the renamed file's information.
                req.Method = "PATCH";
                SetJsonBody(req, new { name = newName }, tcs, CancellationToken.None);
            });
        }

        public static Task DeleteFile(ZenlaRoService service, string fileId, CancellationToken cancellationToken)
        {
            return Delete(service, URL + "files/" + Uri.EscapeDataString(fileId), cancellationToken);
        }

        public static Task<TrackShareLinkFileList> ListTrackShareLinkFiles(ZenlaRoService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<TrackShareLinkFileList>(URL + "sharelinks", (tcs, req) => GetData(req, tcs, cancellationToken));
        }

        // A new tracked link to the file that the share link or tracked link uri leads to.
        public static Task<Uri> GetReShareUri(ZenlaRoService service, Uri uri)
        {
            // The outer source yields a Uri, while the inner HttpExecute yields the Bookmark
            // answer to the POST of the link.
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                service.HttpExecute<Bookmark>(URL + "sharelinks", (tcs1, req) =>
                {
                    req.Method = "POST";
                    SetJsonBody(req, new { url = uri.AbsoluteUri }, tcs1, CancellationToken.None);
                }).ContinueWithTCS(tcs, bookmark => tcs.TrySetResult(new Uri(bookmark.trackedUrl)));
            });
        }

        public static Task StopShareForTrackShareLinkFile(ZenlaRoService service, string id)
        {
            return Delete(service, URL + "sharelinks/" + Uri.EscapeDataString(id), CancellationToken.None);
        }

        /// <summary>
        /// Used for both files and share links; only success or failure is kept, and no answer data
        /// is read.
        /// </summary>
        private static Task Delete(ZenlaRoService service, string url, CancellationToken cancellationToken)
        {
            return service.HttpExecute<VoidTaskResult>(url, (tcs, req) =>
            {
                req.Method = "DELETE";
                req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        // Sends value as the JSON body and completes tcs with the data of the answer.
        private static void SetJsonBody<T>(HttpWebRequest req, object value, TaskCompletionSource<T> tcs, CancellationToken cancellationToken)
        {
            req.ContentType = "application/json";
            // JavaScriptSerializer names JSON members after the anonymous type's properties, so
            // new { email, password } gives {"email":"...","password":"..."}.
            req.SetStringBody(new JavaScriptSerializer().Serialize(value), cancellationToken)
                .ContinueWithExceptionHandlerTCS(tcs, () => GetData(req, tcs, cancellationToken), HandleException);
        }

        private static void GetData<T>(HttpWebRequest req, TaskCompletionSource<T> tcs, CancellationToken cancellationToken)
        {
            // Only result.data reaches tcs; a status other than "OK" in a successful answer is not
            // looked at here.
            req.GetJsonResponse<Result<T>>(new DataContractJsonSerializer(typeof(Result<T>)), cancellationToken)
                .ContinueWithExceptionHandlerTCS(tcs, result => tcs.TrySetResult(result.data), HandleException);
        }

        /// <summary>
        /// Exceptions with no HTTP response are mapped at once. Otherwise the error body is read
        /// asynchronously and the response is disposed. TrySetException leaves an already completed
        /// source untouched.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            var webException = exception.InnerException as WebException;
            var response = webException != null ? webException.Response as HttpWebResponse : null;
            if (response == null)
            {
                // An IOException goes through HandleIOException, and any other non-web exception
                // is passed on unchanged.
                tcs.TrySetException(webException != null ? HandleWebExceptionStatus(webException)
                    : exception.InnerException is System.IO.IOException ? ((System.IO.IOException)exception.InnerException).HandleIOException() : exception.InnerException);
                return;
            }

            // The continuation has no condition, so it runs whether the error body parsed, failed
            // or was cancelled; an unreadable or null body falls back to CloudWebException.
            response.GetJsonResponse<Error>(ErrorSerializer).ContinueWith(task =>
            {
                // The response is disposed before tcs completes, on every path of the
                // continuation.
                response.Dispose();
                tcs.TrySetException(task.Status == TaskStatus.RanToCompletion && task.Result != null
                    ? HandleError(task.Result, webException) : new CloudWebException(webException));
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private static Exception HandleError(Error error, WebException webException)
        {
            // Known codes get specific exceptions: "QUOTA_EXCEEDED" gives
            // CloudNoEnoughSpaceException without the web exception. An unknown code keeps both
            // message and code in CloudUnknownException.
            switch (error.code)
            {
                case "UNAUTHORIZED":
                    return new CloudUnauthorizedAccessException(error.message, webException);
                case "NOT_FOUND":
                    return new CloudFileNotFoundException(error.message, null, webException);
                case "INVALID_NAME":
                    return new CloudInvaildFileNameException(error.message, webException);
                case "FILE_TOO_LARGE":
                    return new CloudRequestEntityTooLargeException(webException);
                case "QUOTA_EXCEEDED":
                    return new CloudNoEnoughSpaceException(error.message);
                default:
                    return new CloudUnknownException(error.message, error.code, webException);
            }
        }

        private static Exception HandleWebExceptionStatus(WebException webException)
        {
            // Only three statuses get their own types; any other, such as a secure channel
            // failure, becomes a plain CloudWebException.
            switch (webException.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return new CloudNoNetworkConnnectionException(webException);
                case WebExceptionStatus.ConnectFailure:
                    return new CloudConnectFailureException(webException);
                case WebExceptionStatus.Timeout:
                    return new CloudTimeOutException(webException);
                default:
                    return new CloudWebException(webException);
            }
        }
    }
}

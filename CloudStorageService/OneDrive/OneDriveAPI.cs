/*
 * Wraps the Microsoft Graph drive endpoints in task-returning calls for browsing, searching,
 * editing, sharing, downloading and uploading items. Most public methods build a URL from BaseURL
 * and GetProperUrl, then give OAuth2Service.HttpExecute a callback that receives the request and a
 * TaskCompletionSource. The callback sets the method and headers, writes any JSON body first, then
 * reads the reply through one of the shared serializers and completes the source. Failures go to
 * HandleException, which turns them into the Cloud* exception types. Copy polls a monitor URL,
 * downloads follow the Location header by hand, and resumable uploads send one fragment per
 * request until the service returns the item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.OneDrive {
    static class OneDriveAPI {

        public const string ContactsSkyDriveScope = "wl.contacts_skydrive";
        public const string SkyDriveScope = "wl.skydrive";
        public const string SkyDriveUpdateScope = "wl.skydrive_update";
        /// <summary>
        /// Root of every item URL built with GetProperUrl; User and Quota write out the same
        /// address plus "/drive" in full.
        /// </summary>
        public const string BaseURL = "https://graph.microsoft.com/v1.0/me";

        /// <summary>
        /// Serializers are built once and shared by every call, one per reply type, including
        /// WebError for parsing error bodies.
        /// </summary>
        private static readonly DataContractJsonSerializer DriveSerializer = new DataContractJsonSerializer(typeof(Drive));
        private static readonly DataContractJsonSerializer ItemSerializer = new DataContractJsonSerializer(typeof(Item));
        private static readonly DataContractJsonSerializer ChildrenSerializer = new DataContractJsonSerializer(typeof(Children));
        private static readonly DataContractJsonSerializer UploadSessionSerializer = new DataContractJsonSerializer(typeof(UploadSession));
        private static readonly DataContractJsonSerializer ShareLinkSerializer = new DataContractJsonSerializer(typeof(ShareLink));
        private static readonly DataContractJsonSerializer WebErrorSerializer = new DataContractJsonSerializer(typeof(WebError));
        private static readonly DataContractJsonSerializer PermissionSerializer = new DataContractJsonSerializer(typeof(Permissions));
        /// <summary>
        /// Largest fragment sent in one upload PUT: 4 * 1024 * 1024 = 4,194,304 bytes.
        /// </summary>
        private const long UNITSIZE = 4 * 1024 * 1024;

        // Must escape the following characters in a JSON string
        // --> The \ character is special. It always needs to be escaped
        // --> The ' character should be escaped (but doesn't need to)
        // --> The " character will cause a premature end to the string so it must be escaped
        private static string EscapeJsonString(string s) => s.Replace("\\", "\\\\").Replace("'", "\\\'").Replace("\"", "\\\"");

        /// <summary>
        /// Chooses the address form for an id. Example: "ABC!12" has '!' at index 3, so it becomes
        /// "/drives/ABC/items/ABC!12". An id with no '!', with '!' only at index 0, or a null or
        /// empty id falls to "/drive/items/" + id; for example, "root" gives "/drive/items/root".
        /// </summary>
        private static string GetProperUrl(string id) {
            if (id != null && id.Length > 0 && id.IndexOf('!') > 0) {
                return "/drives/" + id.Substring(0, id.IndexOf('!')) + "/items/" + id;
            } else {
                return "/drive/items/" + id;
            }
        }

        /// <summary>
        /// Fetches the drive resource and completes with its owner's user object. The inner
        /// continuation settles tcs itself, so the outer callback returns without a result.
        /// </summary>
        public static Task<User> User(OAuth2Service oauth) {
            return oauth.HttpExecute<User>("https://graph.microsoft.com/v1.0/me/drive", (tcs, req) => {
                req.GetJsonResponse<Drive>(DriveSerializer).ContinueWithExceptionHandlerTCS<User, Drive>(tcs, (drive) => {
                    tcs.TrySetResult(drive.owner.user);
                }, HandleException);
            });
        }

        /// <summary>
        /// "root" contains no '!', so the request goes to "/drive/items/root".
        /// </summary>
        public static Task<Item> Root(OAuth2Service oauth) {
            return Get("root", oauth);
        }

        /// <summary>
        /// The cancellation token reaches only the JSON read. Errors, including a missing item,
        /// come back already mapped by HandleException.
        /// </summary>
        public static Task<Item> Get(string id, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken)) {
            return oauth.HttpExecute<Item>(BaseURL + GetProperUrl(id), (tcs, req) => {
                req.GetJsonResponse<Item>(ItemSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<Item> CameraRoll(OAuth2Service oauth) {
            return GetSpecialItem("cameraroll", oauth);
        }

        public static Task<Item> MyDocuments(OAuth2Service oauth) {
            return GetSpecialItem("documents", oauth);
        }

        public static Task<Item> MyPhotos(OAuth2Service oauth) {
            return GetSpecialItem("photos", oauth);
        }

        public static Task<Item> MyMusic(OAuth2Service oauth) {
            return GetSpecialItem("music", oauth);
        }

        /// <summary>
        /// Special folders are addressed by name under /me/drive/special/ and bypass GetProperUrl.
        /// These calls take no cancellation token.
        /// </summary>
        private static Task<Item> GetSpecialItem(string folderName, OAuth2Service oauth) {
            return oauth.HttpExecute<Item>("https://graph.microsoft.com/v1.0/me/drive/special/" + folderName, (tcs, req) => {
                req.GetJsonResponse<Item>(ItemSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Ids ending in Utils.ROOTID_SHARED2MEFOLDER list the shared-with-me collection instead of
        /// a folder's children, and a null or empty id lists the root. A skiptoken from an earlier
        /// page is added to the query unchanged so the next page can be requested.
        /// </summary>
        public static Task<Children> List(string id, OAuth2Service oauth, string skiptoken, CancellationToken cancellationToken = default(CancellationToken)) {
            string url = BaseURL + (id != null && id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER) ? "/drive/sharedWithMe" : GetProperUrl(string.IsNullOrEmpty(id) ? "root" : id) + "/children");

            if (!string.IsNullOrEmpty(skiptoken))
                url += "?$skiptoken=" + skiptoken;

            return oauth.HttpExecute<Children>(url, (tcs, req) => {
                req.GetJsonResponse<Children>(ChildrenSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Scopes the search: shared-with-me ids search the whole drive, other ids search below
        /// that item, and a null or empty id searches below root. Example: searchName "a b" under
        /// root gives ".../drive/items/root/search(q='a%20b')".
        /// </summary>
        public static Task<Children> Search(string id, string searchName, SearchOptions searchOptions, OAuth2Service oauth, string skiptoken, CancellationToken cancellationToken = default(CancellationToken)) {
            string url = BaseURL;
            if (id != null && id.EndsWith(Utils.ROOTID_SHARED2MEFOLDER)) {
                url = url + "/drive";
            } else {
                url = url + GetProperUrl(string.IsNullOrEmpty(id) ? "root" : id);
            }

            url = url + "/search(q='" + Uri.EscapeDataString(searchName) + "')";

            if (!string.IsNullOrEmpty(skiptoken))
                url = url + "?$skiptoken=" + skiptoken;

            return oauth.HttpExecute<Children>(url, (tcs, req) => {
                req.GetJsonResponse<Children>(ChildrenSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// The body must be fully written before the reply is read, so GetJsonResponse starts only
        /// in the continuation of SetStringBody. The empty "folder" object in the body asks the
        /// service for a folder instead of a file.
        /// </summary>
        public static Task<Item> CreateFolder(string name, string parentId, OAuth2Service oauth, CancellationToken cancellationToken) {
            return oauth.HttpExecute<Item>(BaseURL + GetProperUrl(string.IsNullOrEmpty(parentId) ? "root" : parentId) + "/children", (tcs, req) => {
                req.Method = "POST";
                req.ContentType = "application/json";
                string json = "{\"name\":\"" + EscapeJsonString(name) + "\",\"folder\":{}}";
                req.SetStringBody(json, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<Item>(ItemSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Completes with no value once the service accepts the DELETE. Failures go through
        /// HandleException like every other call.
        /// </summary>
        public static Task Delete(string id, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken)) {
            return oauth.HttpExecute<VoidTaskResult>(BaseURL + GetProperUrl(id), (tcs, req) => {
                req.Method = "DELETE";
                req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Update with no parentId sends only the new name.
        /// </summary>
        public static Task<Item> Rename(string name, string id, OAuth2Service oauth) {
            return Update(name, id, null, oauth);
        }

        /// <summary>
        /// Update with no name sends only the new parent reference.
        /// </summary>
        public static Task<Item> Move(string id, string parentId, OAuth2Service oauth) {
            return Update(null, id, parentId, oauth);
        }

        /// <summary>
        /// Sends a PATCH whose body holds whichever of name and parentId are non-empty.
        /// </summary>
        private static Task<Item> Update(string name, string id, string parentId, OAuth2Service oauth) {
            return oauth.HttpExecute<Item>(BaseURL + GetProperUrl(id), (tcs, req) => {
                // Each branch below closes the object itself; doubled braces in the format strings
                // yield literal braces. Example: name "x", parentId "p" gives
                // {"name":"x","parentReference":{"id":"p"}}.
                StringBuilder body = new StringBuilder("{");
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(parentId)) {
                    body.AppendFormat("\"name\":\"{0}\",\"parentReference\":{{\"id\":\"{1}\"}}}}", EscapeJsonString(name), parentId);
                }
                if (!string.IsNullOrEmpty(name) && string.IsNullOrEmpty(parentId)) {
                    body.AppendFormat("\"name\":\"{0}\"}}", EscapeJsonString(name));
                }
                if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(parentId)) {
                    body.AppendFormat("\"parentReference\":{{\"id\":\"{0}\"}}}}", parentId);
                }

                req.Method = "PATCH";
                req.ContentType = "application/json";

                req.SetStringBody(body.ToString()).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<Item>(ItemSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Asks for an asynchronous copy. The result arrives by polling the URL in the reply's
        /// Location header, not from this reply's body.
        /// </summary>
        public static Task<Item> Copy(string id, string parentId, OAuth2Service oauth) {
            return oauth.HttpExecute<Item>(BaseURL + GetProperUrl(id) + "/action.copy", (tcs, req) => {
                req.Method = "POST";

                string json = "{\"parentReference\":{\"id\":\"" + parentId + "\"}}";
                req.ContentType = "application/json";
                // With "respond-async" the reply carries a monitor URL in Location, which
                // CheckCopyState then polls.
                req.Headers.Add("Prefer", "respond-async");
                req.SetStringBody(json).ContinueWithExceptionHandlerTCS(tcs, () => {
                    // The outer tcs is not completed here; it is handed on, and CheckCopyState or
                    // GetItemMetadata settles it later.
                    req.GetStringResponseHeader("Location").ContinueWithExceptionHandlerTCS(tcs, (head) => {
                        CheckCopyState(tcs, head, oauth);
                    }, HandleException);
                }, HandleException);
            });
        }

        public static Task<Permissions> GetPermissions(string id, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken)) {
            return oauth.HttpExecute<Permissions>(BaseURL + GetProperUrl(id) + "/permissions", (tcs, req) => {
                req.GetJsonResponse<Permissions>(PermissionSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Polls the copy monitor URL. tcs is the caller's copy task, and tcs1 only closes this one
        /// polling request.
        /// </summary>
        private static void CheckCopyState(TaskCompletionSource<Item> tcs, string url, OAuth2Service oauth) {
            oauth.HttpExecute<VoidTaskResult>(url, (tcs1, req) => {
                // Redirects must not be followed, so that a 303 reaches the switch and its
                // Location can be read.
                req.AllowAutoRedirect = false;
                req.GetResponseAsync(default(CancellationToken)).ContinueWithExceptionHandlerTCS(tcs, res => {
                    using (res) {
                        switch ((res as HttpWebResponse).StatusCode) {
                            // 202 means the copy is still running: wait 3000 ms, then poll again
                            // with the same tcs, so one copy task can span many polls.
                            case HttpStatusCode.Accepted:
                                Utils.DelayExecute(3000, CancellationToken.None, () => CheckCopyState(tcs, url, oauth), null);
                                break;
                            // 303 means the copy is done; its Location addresses the new item,
                            // which is fetched as the result.
                            case HttpStatusCode.SeeOther:
                                GetItemMetadata(tcs, res.Headers[HttpResponseHeader.Location], oauth);
                                break;
                            default:
                                tcs.TrySetException(new CloudUnknownException());
                                break;
                        }
                        // Closes this polling request whatever the outcome; the copy result lives
                        // only in tcs.
                        tcs1.TrySetResult();
                    }
                }, HandleException);
            });
        }

        /// <summary>
        /// Reads the finished copy's metadata into the copy task, then closes this helper request.
        /// Errors are reported on the copy task, not on tcs1.
        /// </summary>
        private static void GetItemMetadata(TaskCompletionSource<Item> tcs, string url, OAuth2Service oauth) {
            oauth.HttpExecute<VoidTaskResult>(url, (tcs1, req) => {
                req.GetJsonResponse<Item>(ItemSerializer).ContinueWithExceptionHandlerTCS(tcs, (item) => {
                    tcs.TrySetResult(item);
                    tcs1.TrySetResult();
                }, HandleException);
            });
        }

        /// <summary>
        /// The /content request does not follow the redirect. It reads the Location header and
        /// downloads from that address with a plain request created by HttpWebRequestExtension, not
        /// through oauth.
        /// </summary>
        public static Task Download(string fileId, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, OAuth2Service oauth, CancellationToken cancellationToken) {

            return oauth.HttpExecute<VoidTaskResult>(BaseURL + GetProperUrl(fileId) + "/content", (tcs, req) => {
                req.AllowAutoRedirect = false;
                req.GetStringResponseHeader("Location").ContinueWithExceptionHandlerTCS(tcs, (head) => {
                    Download(new Uri(head), rangeOffset, rangeSize, streamAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Resolves the content address the same way as Download, but writes the whole file into
        /// stream through the external downloader and reports progress.
        /// </summary>
        public static Task DownloadExternal(string fileId, Stream stream, CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth) {
            return oauth.HttpExecute<VoidTaskResult>(BaseURL + GetProperUrl(fileId) + "/content", (tcs, req) => {
                req.AllowAutoRedirect = false;
                req.GetStringResponseHeader("Location").ContinueWithExceptionHandlerTCS(tcs, head => {
                    DownloadExternal(new Uri(head), stream, cancellationToken, progress).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Adds AVoverride=1 to the redirect address. UriBuilder.Query includes the leading '?', so
        /// it is stripped before the query is set again. Example: "?a=1" becomes
        /// "a=1&amp;AVoverride=1".
        /// </summary>
        private static Task Download(Uri uri, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, CancellationToken cancellationToken) {
            UriBuilder builder = new UriBuilder(uri);
            string query = builder.Query;
            if (query.Length == 0) {
                builder.Query = "AVoverride=1";
            } else {
                builder.Query = query.Substring(1) + "&AVoverride=1";
            }
            // Range offset, size and the stream callback are handed to GetStreamResponse; the rest
            // of this call is only the query change above.
            return HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(builder.Uri).GetStreamResponse(rangeOffset, rangeSize, streamAction, cancellationToken);
        }

        /// <summary>
        /// Same query change as Download, then the whole file is streamed into the given stream
        /// with progress callbacks.
        /// </summary>
        private static Task DownloadExternal(Uri uri, Stream stream, CancellationToken cancellationToken, Action<long> progress) {
            UriBuilder builder = new UriBuilder(uri);
            string query = builder.Query;
            if (query.Length == 0) {
                builder.Query = "AVoverride=1";
            } else {
                builder.Query = query.Substring(1) + "&AVoverride=1";
            }
            return ExternalManager.ExternalTransfer.CreateExternalDownloader(builder.Uri.ToString()).DownloadToStreamAsync(stream, cancellationToken, progress);
        }

        /// <summary>
        /// For a normal upload, Id is the parent and ":/name:" addresses the child by name.
        /// Example: Id "root", fileName "a b.txt" gives
        /// ".../drive/items/root:/a%20b.txt:/createUploadSession". For a shared-with-me file, Id is
        /// the existing item itself and the name segment is left out.
        /// </summary>
        public static Task<UploadSession> CreateUploadSession(string fileName, string Id, OAuth2Service oauth, CancellationToken cancellationToken, bool isSharedWithMeFile = false) {
            string url = BaseURL + GetProperUrl(Id) + (isSharedWithMeFile ? null : string.Format(":/{0}:", Uri.EscapeDataString(fileName))) + "/createUploadSession";
            return oauth.HttpExecute<UploadSession>(url, (tcs, req) => {
                req.Method = "POST";
                // The POST carries no body, so the content length is set to zero explicitly.
                req.ContentLength = 0;
                req.ContentType = "application/json";
                req.GetJsonResponse<UploadSession>(UploadSessionSerializer).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        // An empty content, which an upload session takes no fragment of, is put whole.
        public static Task<Item> UploadEmpty(string fileName, string Id, OAuth2Service oauth, CancellationToken cancellationToken, bool isSharedWithMeFile = false) {
            // Builds the same address as CreateUploadSession but ends in /content, so a
            // zero-length PUT creates or replaces the file in one request.
            string url = BaseURL + GetProperUrl(Id) + (isSharedWithMeFile ? null : string.Format(":/{0}:", Uri.EscapeDataString(fileName))) + "/content";
            return oauth.HttpExecute<Item>(url, (tcs, req) => {
                req.Method = "PUT";
                req.ContentLength = 0;
                req.GetJsonResponse<Item>(ItemSerializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Asks an existing upload session where to resume and completes with the first entry of
        /// nextExpectedRanges, such as "4194304-", in the form ResumableUploadPart parses.
        /// </summary>
        public static Task<string> RequestUploadStatus(string uploadUrl, OAuth2Service oauth, CancellationToken cancellationToken) {
            return oauth.HttpExecute<string>(uploadUrl, (tcs, req) => {
                req.Method = "Get";
                req.ContentLength = 0;

                req.GetJsonResponse<UploadSession>(UploadSessionSerializer, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, session => {
                    tcs.TrySetResult(session.nextExpectedRanges[0]);
                }, HandleException);
            });
        }

        /// <summary>
        /// Starts the fragment loop on a TaskCompletionSource that the recursive ResumableUploadTcs
        /// settles when the upload finishes or fails.
        /// </summary>
        public static Task<Item> ResumableUploadMain(string url, string nextRange, long length, Stream stream, Action<long> progress, OAuth2Service oauth, CancellationToken cancellationToken) {
            return Task<Item>.Factory.StartNewTCS(tcs => ResumableUploadTcs(tcs, url, nextRange, length, stream, progress, oauth, cancellationToken));
        }

        /// <summary>
        /// Sends one fragment and decides on its reply. 202 carries the next expected range, so the
        /// method calls itself again with the same tcs.
        /// </summary>
        private static void ResumableUploadTcs(TaskCompletionSource<Item> tcs, string url, string nextRange, long length, Stream stream, Action<long> progress, OAuth2Service oauth, CancellationToken cancellationToken) {
            ResumableUploadPart(url, nextRange, length, stream, progress, oauth, cancellationToken).ContinueWithTCS(tcs, res => {
                HttpWebResponse r = (HttpWebResponse)res;
                using (Stream s = r.GetResponseStream()) {
                    switch (r.StatusCode) {
                        // 200 or 201 carries the final item, which is returned only after a 3000
                        // ms delay. If cancellationToken fires during that wait, the task is
                        // cancelled instead.
                        case HttpStatusCode.OK:
                        case HttpStatusCode.Created:
                            Item item = ItemSerializer.ReadObject(s) as Item;
                            Utils.DelayExecute(3000, cancellationToken, () => { tcs.TrySetResult(item); }, () => { tcs.TrySetCanceled(); });
                            return;
                        case HttpStatusCode.Accepted:
                            UploadSession session = UploadSessionSerializer.ReadObject(s) as UploadSession;
                            ResumableUploadTcs(tcs, url, session.nextExpectedRanges[0], length, stream, progress, oauth, cancellationToken);
                            return;
                        // Any other status falls through to CloudUnknownException after the
                        // switch.
                        default:
                            break;
                    }
                    tcs.TrySetException(new CloudUnknownException());
                }
            });
        }

        /// <summary>
        /// Works out one fragment from nextRange, which must hold a '-' because range[1] is read.
        /// Example: length 10,000,000 and "4194304-" give rangeLength min(4194304, 5805696) =
        /// 4194304 and the header "bytes 4194304-8388607/10000000". The next range, "8388608-",
        /// gives 1611392 bytes, ending at byte 9999999.
        /// </summary>
        private static Task<WebResponse> ResumableUploadPart(string url, string nextRange, long length, Stream stream, Action<long> progress, OAuth2Service oauth, CancellationToken cancellationToken) {

            string[] range = nextRange.Split('-');
            long rangeStart = Convert.ToInt64(range[0]);
            long rangeLength = Math.Min(UNITSIZE, length - rangeStart);

            // A closed range such as "0-999" caps the fragment at its end: 999 - 0 + 1 = 1000
            // bytes.
            if (!string.IsNullOrEmpty(range[1])) {
                rangeLength = Math.Min(rangeLength, Convert.ToInt64(range[1]) - rangeStart + 1);
            }

            // Progress from the fragment is offset by rangeStart, so the caller sees the position
            // in the whole stream.
            Action<long> subProgress = pos => progress(rangeStart + pos);

            // The stream must be positioned at rangeStart before the Substream is created, since
            // the fragment is read from the current position.
            stream.SetPosition(rangeStart);
            Stream subStream = new Substream(stream, rangeLength);
            return oauth.HttpExecute<WebResponse>(url, (tcs, req) => {
                req.Method = "PUT";
                req.Headers[HttpRequestHeader.ContentRange] = string.Format("bytes {0}-{1}/{2}", rangeStart, rangeLength + rangeStart - 1, length);
                req.ContentLength = rangeLength;

                // The response is requested only after the whole fragment has been written into
                // the request body.
                req.SetBody(subStream, cancellationToken, subProgress).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetResponseAsync(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Creates a "view" sharing link for the item and completes with its webUrl as a Uri.
        /// </summary>
        public static Task<Uri> ShareReadLink(string fileId, OAuth2Service oauth) {
            return oauth.HttpExecute<Uri>(BaseURL + GetProperUrl(fileId) + "/createLink", (tcs, req) => {
                req.Method = "POST";
                string json = "{\"type\":\"view\"}";
                req.ContentType = "application/json";
                req.SetStringBody(json).ContinueWithExceptionHandlerTCS(tcs, () => {
                    req.GetJsonResponse<ShareLink>(ShareLinkSerializer).ContinueWithExceptionHandlerTCS(tcs, (shareLink) => {
                        tcs.TrySetResult(new Uri(shareLink.link.webUrl));
                    }, HandleException);
                }, HandleException);
            });
        }

        /// <summary>
        /// Reads the same drive resource as User but completes with its quota part.
        /// </summary>
        public static Task<Quota> Quota(OAuth2Service oauth) {
            return oauth.HttpExecute<Quota>("https://graph.microsoft.com/v1.0/me/drive", (tcs, req) => {
                req.GetJsonResponse<Drive>(DriveSerializer).ContinueWithExceptionHandlerTCS(tcs, (drive) => {
                    tcs.TrySetResult(drive.quota);
                }, HandleException);
            });
        }

        /// <summary>
        /// Requests the medium-size image of the item's first thumbnail set (index 0) and completes
        /// with it as a Bitmap.
        /// </summary>
        public static Task<Bitmap> Thumbnail(string fileId, OAuth2Service oauth, CancellationToken cancellationToken = default(CancellationToken)) {
            return oauth.HttpExecute<Bitmap>(BaseURL + GetProperUrl(fileId) + "/thumbnails/0/medium/content", (tcs, req) => {
                req.GetBitmapResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        /// <summary>
        /// Maps a failed task onto tcs, looking only at the first inner exception. An HTTP reply is
        /// parsed as a WebError; a transport failure with no reply is mapped by WebExceptionStatus;
        /// anything else goes to HandleOtherException.
        /// </summary>
        private static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception) {
            WebException webException = exception.InnerException as WebException;
            if (webException != null) {
                HttpWebResponse response = webException.Response as HttpWebResponse;
                if (response != null) {
                    HttpStatusCode code = response.StatusCode;
                    // The error body is read asynchronously, so the status code is saved
                    // beforehand for use in the continuation.
                    response.GetJsonResponse<WebError>(WebErrorSerializer).ContinueWith((task) => {
                        // A 401 always maps by status code, even if its body parses, so it becomes
                        // CloudUnauthorizedAccessException. Bodies that fail to parse also fall
                        // back to the status code.
                        if (task.Status == TaskStatus.RanToCompletion && code != HttpStatusCode.Unauthorized) {
                            WebError error = task.Result;
                            tcs.TrySetException(HandleExceptionError(error, webException));
                        } else {
                            tcs.TrySetException(HandleExceptionResponseStatus(code, webException));
                        }
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                } else {
                    tcs.TrySetException(HandleWebExceptionStatus(webException.Status, webException));
                }
            } else {
                tcs.TrySetException(HandleOtherException(exception.InnerException));
            }
        }

        /// <summary>
        /// Chooses the exception from the service error code. "invalidRequest" becomes
        /// CloudPathTooLongException only when its inner error code is "parameterIsTooLong"; any
        /// other invalidRequest, like every unlisted code, becomes CloudUnknownException carrying
        /// the message and code.
        /// </summary>
        private static Exception HandleExceptionError(WebError error, WebException webException) {
            if (error.error.code == "nameAlreadyExists") {
                return new CloudDuplicateFileNameException(error.error.message, webException);
            } else if (error.error.code == "pathContainsInvalidCharacters") {
                return new CloudInvaildFileNameException(error.error.message, webException);
            } else if (error.error.code == "itemNotFound") {
                return new CloudFileNotFoundException(error.error.message, null, webException);
            } else if (error.error.code == "invalidRequest" && error.error.innererror != null && error.error.innererror.code == "parameterIsTooLong") {
                return new CloudPathTooLongException(error.error.message, webException);
            } else {
                return new CloudUnknownException(error.error.message, error.error.code, webException);
            }
        }

        /// <summary>
        /// Used when the body gave no usable error, or the status was 401. A 502 is reported as
        /// having no network connection. Unlisted codes return the original WebException unchanged.
        /// </summary>
        private static Exception HandleExceptionResponseStatus(HttpStatusCode code, WebException webException) {
            switch (code) {
                case HttpStatusCode.NotModified:
                    return new CloudNotModifiedException(null, webException);
                case HttpStatusCode.NotFound:
                    return new CloudFileNotFoundException(webException);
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
        /// Maps transport failures that arrived without any HTTP reply: a failed name lookup counts
        /// as no network. Other statuses return the WebException as it is.
        /// </summary>
        private static Exception HandleWebExceptionStatus(WebExceptionStatus status, WebException webException) {
            if (status == WebExceptionStatus.NameResolutionFailure) {
                return new CloudNoNetworkConnnectionException(webException);
            } else if (status == WebExceptionStatus.ConnectFailure) {
                return new CloudConnectFailureException(webException);
            } else if (status == WebExceptionStatus.KeepAliveFailure) {
                return new CloudKeepAliveFailureException(webException);
            } else {
                return webException;
            }
        }

        /// <summary>
        /// IOExceptions are converted by ExceptionHandleHelper; all other exceptions are returned
        /// unchanged.
        /// </summary>
        private static Exception HandleOtherException(Exception exception) {
            IOException ioEx = exception as IOException;
            if (ioEx != null) {
                return ExceptionHandleHelper.HandleIOException(ioEx);
            } else {
                return exception;
            }
        }
    }
}

/*
 * Turns SugarSync REST calls into tasks. GetRefreshToken and GetAccessToken post credentials and
 * return the Location header of the answer. Other calls go through the private helpers: Get reads
 * XML, Create POSTs and returns Location, Update PUTs, and Delete removes. Each runs over
 * service.HttpExecute, with bodies built by Xml and Element and failures mapped by HTTP status in
 * HandleException. Compound calls chain these: CopyFile creates and then reads details, UpdateFile
 * with data creates a version and then PUTs to it, and file renames and moves PUT and then
 * re-read. Ids are the last URL segment, and FolderUrl and FileUrl rebuild URLs from them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService.SugarSync
{
    // The SugarSync REST API: XML bodies, entries named by their URLs on api.sugarsync.com (the id is the last segment)
    // and the access token, itself a URL, as the Authorization header.
    static class SugarSyncAPI
    {
        /// <summary>
        /// No trailing slash; every path added here starts with "/".
        /// </summary>
        const string ApiUrl = "https://api.sugarsync.com";
        /// <summary>
        /// Page(0) gives "?start=0&amp;max=500".
        /// </summary>
        const int PageSize = 500;

        /// <summary>
        /// One serializer per reply type, built once.
        /// </summary>
        static readonly XmlSerializer UserSerializer = new XmlSerializer(typeof(UserStatus));
        static readonly XmlSerializer RootPagesSerializer = new XmlSerializer(typeof(RootPages));
        static readonly XmlSerializer ItemPagesSerializer = new XmlSerializer(typeof(ItemPages));
        static readonly XmlSerializer FolderSerializer = new XmlSerializer(typeof(FolderDetails));
        static readonly XmlSerializer FileSerializer = new XmlSerializer(typeof(FileDetails));

        // The refresh token: the URL of the application's authorization by the user.
        public static Task<string> GetRefreshToken(string username, string password, string applicationId, string accessKeyId, string privateAccessKey)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // Body is appAuthorization with username, password, application, accessKeyId and
                // privateAccessKey, each value escaped; the request has no Authorization header.
                Post((ApiUrl + "/app-authorization").CreateHttpWebRequestWithTimeout(),
                    Xml("appAuthorization", "username", username, "password", password, "application", applicationId,
                        "accessKeyId", accessKeyId, "privateAccessKey", privateAccessKey), CancellationToken.None)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<string> GetAccessToken(string accessKeyId, string privateAccessKey, string refreshToken)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // The Location header of this answer is the access token.
                Post((ApiUrl + "/authorization").CreateHttpWebRequestWithTimeout(),
                    Xml("tokenAuthRequest", "accessKeyId", accessKeyId, "privateAccessKey", privateAccessKey, "refreshToken", refreshToken),
                    CancellationToken.None).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<UserStatus> GetAccountInfo(string accessToken)
        {
            return Task<UserStatus>.Factory.StartNewTCS(tcs =>
            {
                // Builds the request with CreateHttp from the given token, without a service.
                CreateHttp(new Uri(ApiUrl + "/user"), accessToken).GetXMLResponse<UserStatus>(UserSerializer)
                    .CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        public static Task<UserStatus> GetAccountInfo(SugarSyncService service)
        {
            return Get<UserStatus>(ApiUrl + "/user", UserSerializer, service, CancellationToken.None);
        }

        public static HttpWebRequest CreateHttp(Uri uri, string accessToken)
        {
            HttpWebRequest req = uri.CreateHttpWebRequestWithTimeout();
            // The token goes in as it is, with no scheme prefix.
            req.Headers[HttpRequestHeader.Authorization] = accessToken;
            return req;
        }

        public static string ExtractId(string url)
        {
            return url.Substring(url.LastIndexOf('/') + 1);
        }

        public static Task<RootPages> ListRoot(string syncfoldersUrl, int start, SugarSyncService service, CancellationToken cancellationToken)
        {
            // Takes a full URL rather than an id, and appends the page query, so the URL must not
            // already have one.
            return Get<RootPages>(syncfoldersUrl + Page(start), RootPagesSerializer, service, cancellationToken);
        }

        public static Task<ItemPages> List(string folderId, int start, SugarSyncService service, CancellationToken cancellationToken)
        {
            // start 500 gives "?start=500&max=500", the second page of entries.
            return Get<ItemPages>(FolderUrl(folderId) + "/contents" + Page(start), ItemPagesSerializer, service, cancellationToken);
        }

        public static Task<FolderDetails> GetFolderDetails(string id, SugarSyncService service, CancellationToken cancellationToken)
        {
            return Get<FolderDetails>(FolderUrl(id), FolderSerializer, service, cancellationToken);
        }

        public static Task<FileDetails> GetFileDetails(string id, SugarSyncService service, CancellationToken cancellationToken)
        {
            return Get<FileDetails>(FileUrl(id), FileSerializer, service, cancellationToken);
        }

        // The new file's URL.
        public static Task<string> CreateFile(string folderId, string name, string mimeType, SugarSyncService service, CancellationToken cancellationToken)
        {
            // Creates only the entry; this request carries no file content.
            return Create(FolderUrl(folderId), Xml("file", "displayName", name, "mediaType", mimeType), service, cancellationToken);
        }

        // The new folder's URL.
        public static Task<string> CreateFolder(string folderId, string name, SugarSyncService service, CancellationToken cancellationToken)
        {
            return Create(FolderUrl(folderId), Xml("folder", "displayName", name), service, cancellationToken);
        }

        public static Task<FileDetails> RenameFile(string id, string name, SugarSyncService service)
        {
            return UpdateFile(id, Xml("file", "displayName", name), service);
        }

        public static Task<FileDetails> MoveFile(string id, string destFolderId, SugarSyncService service)
        {
            // The parent element holds the destination folder's full URL, not its id.
            return UpdateFile(id, Xml("file", "parent", FolderUrl(destFolderId)), service);
        }

        // The copy.
        public static Task<FileDetails> CopyFile(string id, string name, string destFolderId, SugarSyncService service)
        {
            return Task<FileDetails>.Factory.StartNewTCS(tcs =>
            {
                string xml = "<fileCopy source=\"" + SecurityElement.Escape(FileUrl(id)) + "\">" + Element("displayName", name) + "</fileCopy>";
                Create(FolderUrl(destFolderId), xml, service, CancellationToken.None).ContinueWithTCS(tcs, copyUrl =>
                {
                    // The copy's id comes from the Location URL that Create returns.
                    GetFileDetails(ExtractId(copyUrl), service, CancellationToken.None).CompleteWithTCS(tcs);
                });
            });
        }

        public static Task DeleteFile(string id, SugarSyncService service, CancellationToken cancellationToken)
        {
            return Delete(FileUrl(id), service, cancellationToken);
        }

        public static Task RenameFolder(string id, string name, SugarSyncService service)
        {
            // Unlike RenameFile, no details are read back.
            return Update(FolderUrl(id), Xml("folder", "displayName", name), service);
        }

        public static Task MoveFolder(string id, string destFolderId, SugarSyncService service)
        {
            return Update(FolderUrl(id), Xml("folder", "parent", FolderUrl(destFolderId)), service);
        }

        public static Task DeleteFolder(string id, SugarSyncService service, CancellationToken cancellationToken)
        {
            return Delete(FolderUrl(id), service, cancellationToken);
        }

        // Enables the file's public link and gives it.
        public static Task<Uri> ShareFile(string id, SugarSyncService service)
        {
            return Task<Uri>.Factory.StartNewTCS(tcs =>
            {
                // The PUT enables the link, and the details re-read by UpdateFile carry its URL.
                UpdateFile(id, "<file><publicLink enabled=\"true\"/></file>", service).ContinueWithTCS(tcs, file =>
                {
                    tcs.TrySetResult(new Uri(file.publicLink.url));
                });
            });
        }

        public static Task Download(string id, long offset, long size, Func<long, Stream, Task> readAction, SugarSyncService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<VoidTaskResult>(FileUrl(id) + "/data", (tcs, req) =>
            {
                // The data goes to readAction, limited by offset and size, so the task itself has
                // no result.
                req.GetStreamResponse(offset, size, readAction, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        // Makes a new version of the file and uploads its data.
        public static Task UpdateFile(string id, long length, Func<long, Stream, Task> writeAction, SugarSyncService service, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                // An empty POST to the version URL creates a version; its Location is a full URL,
                // so the data goes to versionUrl + "/data" without ExtractId.
                Create(FileUrl(id) + "/version", string.Empty, service, cancellationToken).ContinueWithTCS(tcs, versionUrl =>
                {
                    service.HttpExecute<VoidTaskResult>(versionUrl + "/data", (tcs1, req) =>
                    {
                        req.Method = "PUT";
                        // The body is streamed first, and only then is the empty answer awaited;
                        // either failure reaches HandleException.
                        req.SetStreamBody(length, writeAction, cancellationToken).ContinueWithExceptionHandlerTCS(tcs1, () =>
                        {
                            req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs1, HandleException);
                        }, HandleException);
                    }).CompleteWithTCS(tcs);
                });
            });
        }

        // The image scaled down by SugarSync; CloudThumbnailNotFoundException when there is none.
        public static Task<Bitmap> Thumbnail(string id, SugarSyncService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<Bitmap>(FileUrl(id) + "/data", (tcs, req) =>
            {
                // Asks through Accept parameters for a JPEG rendition rather than the stored file.
                req.Accept = "image/jpeg; pxmax=128; pymax=128; sq=0; r=0";
                req.GetBitmapResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, (tcs1, exception) =>
                {
                    // A 404 becomes CloudThumbnailNotFoundException here instead of the
                    // CloudFileNotFoundException HandleException would give.
                    var resp = exception.InnerException is WebException ? ((WebException)exception.InnerException).Response as HttpWebResponse : null;
                    if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                        tcs1.TrySetException(new CloudThumbnailNotFoundException(resp.StatusDescription, (WebException)exception.InnerException));
                    else
                        HandleException(tcs1, exception);
                });
            });
        }

        static string FolderUrl(string id)
        {
            return ApiUrl + "/folder/" + id;
        }

        static string FileUrl(string id)
        {
            return ApiUrl + "/file/" + id;
        }

        static string Page(int start)
        {
            return "?start=" + start + "&max=" + PageSize;
        }

        static string Element(string name, string value)
        {
            // Only the value is escaped; every name passed in this class is a literal.
            return "<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">";
        }

        // <root><name>value</name>...</root> from names and values in turn.
        static string Xml(string root, params string[] namesAndValues)
        {
            // Xml("folder", "displayName", "a&b") gives the declaration followed by
            // <folder><displayName>a&amp;b</displayName></folder>; an odd count of strings makes
            // namesAndValues[i + 1] throw IndexOutOfRangeException.
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + root + ">");
            for (int i = 0; i < namesAndValues.Length; i += 2)
                xml.Append(Element(namesAndValues[i], namesAndValues[i + 1]));
            return xml.Append("</" + root + ">").ToString();
        }

        static Task Send(HttpWebRequest req, string method, string xml, CancellationToken cancellationToken)
        {
            // Method and content type are set before the body is written, because HttpWebRequest
            // rejects such changes once the body has been sent.
            req.Method = method;
            req.ContentType = "application/xml; charset=UTF-8";
            return req.SetStringBody(xml, cancellationToken);
        }

        // POSTs the body; the response's Location is what it made.
        static Task<string> Post(HttpWebRequest req, string xml, CancellationToken cancellationToken)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                Send(req, "POST", xml, cancellationToken).ContinueWithTCS(tcs, () =>
                {
                    // The Location header becomes the result: a token for the authorization calls,
                    // the new entry's URL for creates.
                    req.GetStringResponseHeader("Location", cancellationToken).CompleteWithTCS(tcs);
                });
            });
        }

        static Task<T> Get<T>(string url, XmlSerializer serializer, SugarSyncService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<T>(url, (tcs, req) =>
            {
                req.GetXMLResponse<T>(serializer, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        static Task<string> Create(string url, string xml, SugarSyncService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<string>(url, (tcs, req) =>
            {
                // Post failures are mapped by HandleException before they reach the caller.
                Post(req, xml, cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        static Task Update(string url, string xml, SugarSyncService service)
        {
            return service.HttpExecute<VoidTaskResult>(url, (tcs, req) =>
            {
                // The answer to the PUT is read only for its status, never for its body.
                Send(req, "PUT", xml, CancellationToken.None).ContinueWithExceptionHandlerTCS(tcs, () =>
                {
                    req.GetVoidResponse().CompleteWithExceptionHandlerTCS(tcs, HandleException);
                }, HandleException);
            });
        }

        // PUTs the file's new information and reads the file back.
        static Task<FileDetails> UpdateFile(string id, string xml, SugarSyncService service)
        {
            return Task<FileDetails>.Factory.StartNewTCS(tcs =>
            {
                // The file is fetched again after the PUT because the PUT's answer is not read.
                Update(FileUrl(id), xml, service).ContinueWithTCS(tcs, () =>
                {
                    GetFileDetails(id, service, CancellationToken.None).CompleteWithTCS(tcs);
                });
            });
        }

        static Task Delete(string url, SugarSyncService service, CancellationToken cancellationToken)
        {
            return service.HttpExecute<VoidTaskResult>(url, (tcs, req) =>
            {
                req.Method = "DELETE";
                req.GetVoidResponse(cancellationToken).CompleteWithExceptionHandlerTCS(tcs, HandleException);
            });
        }

        static void HandleException<T>(TaskCompletionSource<T> tcs, AggregateException exception)
        {
            // With no HTTP response, a non-web exception passes through and a WebException is
            // wrapped. Otherwise 401, 403 and 404 get their own types, and any other status, such
            // as 500, becomes CloudUnknownException with code "500". The response body is not
            // read.
            var webException = exception.InnerException as WebException;
            var resp = webException == null ? null : webException.Response as HttpWebResponse;
            if (resp == null)
                tcs.TrySetException(webException == null ? exception.InnerException : new CloudWebException(webException));
            else if (resp.StatusCode == HttpStatusCode.Unauthorized)
                tcs.TrySetException(new CloudUnauthorizedAccessException(resp.StatusDescription, webException));
            else if (resp.StatusCode == HttpStatusCode.Forbidden)
                tcs.TrySetException(new CloudForbiddenException(resp.StatusDescription, webException));
            else if (resp.StatusCode == HttpStatusCode.NotFound)
                tcs.TrySetException(new CloudFileNotFoundException(webException: webException));
            else
                tcs.TrySetException(new CloudUnknownException(resp.StatusDescription, ((int)resp.StatusCode).ToString(), webException));
        }
    }
}

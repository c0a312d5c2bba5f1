using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService
{
    // The HTTP twin of FTP's FtpWebRequestExtension: requests, bodies and responses as tasks.
    public static class HttpWebRequestExtension
    {
        // The one setting that points every cloud request at another server (e.g. http://127.0.0.1:8080): the server is
        // the request's proxy, so the request keeps the service's own URL (over plain HTTP) and Host header.
        public const string ServerSetting = "CLOUDSTORAGE_SERVER";

        // The address of a service page for a browser, which takes no proxy: the server's address with the host as first segment.
        public static Uri MapForBrowser(Uri uri)
        {
            // Read on every call, so a change to the process environment applies to the next
            // address.
            string server = Environment.GetEnvironmentVariable(ServerSetting);
            // Loopback addresses are left as they are and never mapped onto the server.
            if (string.IsNullOrEmpty(server) || uri.IsLoopback)
                return uri;
            return new Uri(server.TrimEnd('/') + "/" + uri.Authority + uri.PathAndQuery);
        }

        public static HttpWebRequest CreateHttpWebRequestWithTimeout(this string requestUri)
        {
            return CreateHttpWebRequestWithTimeout(new Uri(requestUri));
        }

        public static HttpWebRequest CreateHttpWebRequestWithTimeout(this Uri requestUri)
        {
            string server = Environment.GetEnvironmentVariable(ServerSetting);
            HttpWebRequest req;
            if (string.IsNullOrEmpty(server) || requestUri.IsLoopback)
                req = (HttpWebRequest)WebRequest.Create(requestUri);
            else
            {
                req = (HttpWebRequest)WebRequest.Create("http" + requestUri.AbsoluteUri.Substring(requestUri.Scheme.Length));
                req.Proxy = new WebProxy(server);
            }
            // 12 seconds for each read or write on the request and response streams.
            req.ReadWriteTimeout = 12000;
            return req;
        }

        /// <summary>
        /// Cancelling aborts the request; the task then ends as cancelled, not faulted, and a
        /// response that still arrives is closed.
        /// </summary>
        public static Task<WebResponse> GetResponseAsync(this HttpWebRequest req, CancellationToken cancellationToken)
        {
            return Task<WebResponse>.Factory.StartNewTCS(tcs =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Abort ends the pending BeginGetResponse with a WebException, which the
                // continuation turns into a cancellation.
                CancellationTokenRegistration registration = cancellationToken.Register(req.Abort);
                Task<WebResponse>.Factory.FromAsync(req.BeginGetResponse, req.EndGetResponse, null).ContinueWithTCSTask(tcs, task =>
                {
                    // Disposed first, so a later cancel cannot abort a request that has already
                    // finished.
                    registration.Dispose();
                    if (cancellationToken.IsCancellationRequested)
                    {
                        if (task.Status == TaskStatus.RanToCompletion)
                            task.Result.Dispose();
                        tcs.TrySetCanceled();
                    }
                    else
                        task.TransferToTCS(tcs);
                });
            });
        }

        static Task<Stream> GetRequestStreamAsync(HttpWebRequest req, CancellationToken cancellationToken)
        {
            return Task<Stream>.Factory.StartNewTCS(tcs =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                CancellationTokenRegistration registration = cancellationToken.Register(req.Abort);
                Task<Stream>.Factory.FromAsync(req.BeginGetRequestStream, req.EndGetRequestStream, null).ContinueWithTCSTask(tcs, task =>
                {
                    registration.Dispose();
                    if (cancellationToken.IsCancellationRequested)
                        tcs.TrySetCanceled();
                    else
                        task.TransferToTCS(tcs);
                });
            });
        }

        public static Task SetStringBody(this HttpWebRequest req, string body, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The form content type is only a default; a type the caller set is kept.
            if (req.ContentType == null)
                req.ContentType = "application/x-www-form-urlencoded";
            // ContentLength counts bytes, not characters: "é" is one character but two UTF-8
            // bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            return req.SetStreamBody(bytes.Length, (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken), cancellationToken);
        }

        // Writes a body of the given length (chunked when it is unknown, -1) through requestStreamAction.
        public static Task SetStreamBody(this HttpWebRequest req, long length, Func<long, Stream, Task> requestStreamAction, CancellationToken cancellationToken)
        {
            // Zero means a known empty body; only a negative length switches to chunked transfer.
            if (length >= 0)
            {
                req.ContentLength = length;
                req.AllowWriteStreamBuffering = req.Credentials != null; // an authentication challenge sends the body again
            }
            else
                req.SendChunked = true;

            return Task.Factory.StartNewTCS(tcs =>
            {
                GetRequestStreamAsync(req, cancellationToken).ContinueWithTCS(tcs, reqStream =>
                {
                    // Until the continuation is attached, this frame owns the stream, so a
                    // synchronous throw from requestStreamAction still disposes it.
                    Stream ownedStream = reqStream;
                    try
                    {
                        requestStreamAction(length, reqStream).ContinueWithTCSTask(tcs, task =>
                        {
                            // Closing the stream completes the body; after a failure or a cancel,
                            // the request is aborted so a partial body is not finished as
                            // complete.
                            if (task.Status == TaskStatus.RanToCompletion)
                                reqStream.Dispose();
                            else
                                req.Abort();
                            task.TransferToTCS(tcs);
                        });
                        ownedStream = null;
                    }
                    finally
                    {
                        if (ownedStream != null)
                            ownedStream.Dispose();
                    }
                });
            });
        }

        // Sends the rest of the stream as the body, reporting the bytes sent.
        public static Task SetBody(this HttpWebRequest req, Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            // ContentLength is -1 until it is set. E.g. a seekable 1000-byte stream at position
            // 200 sends 800 bytes, while a stream that cannot seek goes chunked.
            long length = req.ContentLength >= 0 ? req.ContentLength : (stream.CanSeek ? stream.Length - stream.Position : -1);
            return req.SetStreamBody(length, Utils.UploadAction(stream, cancellationToken, progress), cancellationToken);
        }

        public static void SetExpect100Continue(this HttpWebRequest req, bool value)
        {
            req.ServicePoint.Expect100Continue = value;
        }

        public static void SetPreAuthenticate(this HttpWebRequest req, bool value)
        {
            req.PreAuthenticate = value;
        }

        public static void SetUnsafeAuthenticatedConnectionSharing(this HttpWebRequest req)
        {
            req.UnsafeAuthenticatedConnectionSharing = true;
        }

        static Task<T> GetResponse<T>(HttpWebRequest req, CancellationToken cancellationToken, Func<HttpWebResponse, T> read)
        {
            return Task<T>.Factory.StartNewTCS(tcs =>
            {
                req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
                {
                    using (resp)
                        tcs.TrySetResult(read((HttpWebResponse)resp));
                });
            });
        }

        static T Read<T>(WebResponse resp, Func<Stream, T> read)
        {
            using (Stream stream = resp.GetResponseStream())
                return read(stream);
        }

        static Task<T> ReadResponse<T>(WebResponse resp, Func<Stream, T> read)
        {
            return Task<T>.Factory.StartNewTCS(tcs => tcs.TrySetResult(Read(resp, read)));
        }

        public static Task<T> GetJsonResponse<T>(this HttpWebRequest req, DataContractJsonSerializer serializer, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetResponse(req, cancellationToken, resp => Read(resp, s => (T)serializer.ReadObject(s)));
        }

        public static Task<T> GetJsonResponse<T>(this HttpWebResponse resp, DataContractJsonSerializer serializer)
        {
            return ReadResponse(resp, s => (T)serializer.ReadObject(s));
        }

        public static Task<T> GetXMLResponse<T>(this HttpWebRequest req, XmlSerializer serializer, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetResponse(req, cancellationToken, resp => Read(resp, s => (T)serializer.Deserialize(s)));
        }

        public static Task<T> GetXMLResponse<T>(this HttpWebRequest req, XmlObjectSerializer serializer, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetResponse(req, cancellationToken, resp => Read(resp, s => (T)serializer.ReadObject(s)));
        }

        public static Task<T> GetXMLResponse<T>(this HttpWebResponse resp, XmlSerializer serializer)
        {
            return ReadResponse(resp, s => (T)serializer.Deserialize(s));
        }

        public static Task<T> GetXMLResponse<T>(this HttpWebResponse resp, XmlObjectSerializer serializer)
        {
            return ReadResponse(resp, s => (T)serializer.ReadObject(s));
        }

        public static Task GetVoidResponse(this HttpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Completes only for a success status, since HttpWebRequest raises WebException for
            // error statuses; the body is left unread.
            return GetResponse(req, cancellationToken, resp => default(VoidTaskResult));
        }

        public static Task<string> GetStringResponseHeader(this HttpWebRequest req, string headerName, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetResponse(req, cancellationToken, resp => resp.Headers[headerName]);
        }

        public static Task<Bitmap> GetBitmapResponse(this HttpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetResponse(req, cancellationToken, resp => Read(resp, s =>
            {
                // A Bitmap needs its stream for as long as it lives, so it gets this copy rather
                // than the response stream, which is closed afterwards.
                var memory = new MemoryStream();
                s.CopyTo(memory);
                memory.Position = 0;
                return new Bitmap(memory);
            }));
        }

        // Reads rangeSize bytes from rangeOffset (-1: to the end). A server that ignores the Range header is read from the offset too.
        public static Task GetStreamResponse(this HttpWebRequest req, long rangeOffset, long rangeSize, Func<long, Stream, Task> streamAction, CancellationToken cancellationToken)
        {
            // Offset 0 with size -1 sends no Range header: a plain GET of the whole body.
            bool ranged = rangeOffset > 0 || rangeSize >= 0;
            if (ranged)
            {
                if (rangeSize >= 0)
                    req.AddRange(rangeOffset, rangeOffset + rangeSize - 1);
                else
                    req.AddRange(rangeOffset);
            }

            return Task.Factory.StartNewTCS(tcs =>
            {
                req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, response =>
                {
                    var resp = (HttpWebResponse)response;
                    Stream respStream = null;
                    try
                    {
                        respStream = resp.GetResponseStream();
                        Stream body = respStream;
                        long length = resp.ContentLength;
                        // A full 200 response still starts at byte 0, so the offset is dropped
                        // here and the length is cut to the range.
                        if (ranged && resp.StatusCode != HttpStatusCode.PartialContent)
                        {
                            body.Skip(rangeOffset);
                            // E.g. with ContentLength 1000 and offset 100: size 50 gives 50 and
                            // size -1 gives 900. An unknown ContentLength keeps the size, and -1
                            // stays -1, read to the end.
                            length = length < 0 ? rangeSize : rangeSize >= 0 ? Math.Min(rangeSize, length - rangeOffset) : length - rangeOffset;
                            if (length >= 0)
                                body = new Substream(body, length);
                        }

                        // Ownership moves to the continuation; nulling respStream keeps the catch
                        // from disposing it a second time.
                        Stream ownedStream = respStream;
                        respStream = null;
                        streamAction(length, body).ContinueWithTCSTask(tcs, task =>
                        {
                            // Stream and response are closed whatever the action's outcome, before
                            // that outcome is passed on.
                            ownedStream.Dispose();
                            resp.Dispose();
                            task.TransferToTCS(tcs);
                        });
                    }
                    catch
                    {
                        respStream.SafeDispose();
                        resp.Dispose();
                        throw;
                    }
                });
            });
        }
    }
}

/*
 * Provides the desktop's external transfers, each a thin wrapper around one HttpWebRequest.
 * TransferExternal makes a downloader or an uploader for a URL, and each one builds its request
 * with a timeout when it is constructed. Headers and credentials are then set on that request, and
 * one transfer runs through request extension methods that take the stream, cancellation token and
 * progress callback. A downloader writes the response into a caller's stream. An uploader sends a
 * plain stream or a multipart body and then reads the response as JSON or XML. Each instance holds
 * its request for its whole life, so it serves a single request.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService.DesktopExtension
{
    // The desktop's external transfers: plain HTTP requests with progress.
    class TransferExternal : ITransferExternal
    {
        public IExternalDownloader CreateExternalDownloader(string url)
        {
            return new ExternalDownloader(url);
        }

        public IExternalUploader CreateExternalUploader(string url)
        {
            return new ExternalUploader(url);
        }

        /// <summary>
        /// Content-Type and Accept are restricted headers on HttpWebRequest and must be set through
        /// their properties, because setting them through the Headers collection throws
        /// ArgumentException. Any other name is added to Headers, or replaces an existing value
        /// there.
        /// </summary>
        internal static void SetHeader(HttpWebRequest req, string name, string value)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                req.ContentType = value;
            else if (string.Equals(name, "Accept", StringComparison.OrdinalIgnoreCase))
                req.Accept = value;
            else
                req.Headers[name] = value;
        }
    }

    class ExternalDownloader : IExternalDownloader
    {
        readonly HttpWebRequest _req;

        public ExternalDownloader(string url)
        {
            _req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(url);
        }

        public void SetHeader(string name, string value)
        {
            TransferExternal.SetHeader(_req, name, value);
        }

        public void SetCredential(string resource, string userName, string password)
        {
            // The uploader sets credentials the same way. PreAuthenticate asks HttpWebRequest to
            // send the credentials with later requests to the same URI once authentication has
            // succeeded.
            _req.Credentials = new NetworkCredential(userName, password);
            _req.PreAuthenticate = true;
        }

        public Task DownloadToStreamAsync(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return _req.GetStreamResponse(0, -1, Utils.DownloadAction(stream, cancellationToken, progress), cancellationToken);
        }
    }

    class ExternalUploader : IExternalUploader
    {
        readonly HttpWebRequest _req;

        public ExternalUploader(string url)
        {
            _req = HttpWebRequestExtension.CreateHttpWebRequestWithTimeout(url);
            // Uploads default to POST, and the Method property lets a caller choose another verb
            // for the same request.
            _req.Method = "POST";
        }

        public string Method
        {
            get { return _req.Method; }
            set { _req.Method = value; }
        }

        public void SetHeader(string name, string value)
        {
            TransferExternal.SetHeader(_req, name, value);
        }

        public void SetCredential(string resource, string userName, string password)
        {
            _req.Credentials = new NetworkCredential(userName, password);
            _req.PreAuthenticate = true;
        }

        public Task SetStreamBody(Stream stream, CancellationToken cancellationToken, Action<long> progress)
        {
            return _req.SetBody(stream, cancellationToken, progress);
        }

        public Task SetMultipart(ExternalContentPart[] parts, CancellationToken cancellationToken, Action<long> progress)
        {
            var multiParts = parts.Select(part =>
            {
                var filePart = part as ExternalFileStreamPart;
                if (filePart == null)
                    return (MultiPart.Part)new MultiPart.ParameterPart(part.Name, ((ExternalParameterPart)part).Value);
                // Only the bytes from the stream's current position to its end are sent: a
                // 1000-byte stream at position 200 gives an 800-byte part. Any part that is not a
                // file stream part must be an ExternalParameterPart, or the cast throws
                // InvalidCastException.
                long length = filePart.Stream.Length - filePart.Stream.Position;
                return new MultiPart.StreamActionPart(part.Name, filePart.FileName, filePart.ContentType, length,
                    Utils.UploadAction(filePart.Stream, cancellationToken, progress));
            }).ToArray();
            return _req.SetMultipart(multiParts, cancellationToken);
        }

        public Task<T> GetJsonResponse<T>(DataContractJsonSerializer serializer, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _req.GetJsonResponse<T>(serializer, cancellationToken);
        }

        public Task<T> GetXMLResponse<T>(XmlSerializer serializer, CancellationToken cancellationToken = default(CancellationToken))
        {
            return _req.GetXMLResponse<T>(serializer, cancellationToken);
        }
    }
}

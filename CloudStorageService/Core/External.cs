/*
 * Keeps the implementations the host supplies in static properties that stay null until the host
 * sets them, and declares what each must provide: hashing, task schedulers, JSON reading and
 * transfers. Code reads these properties at call time, as OAuth2Service does with ExternalTransfer
 * on every external download or upload, so they must be set before the first such call. The
 * content part classes describe the pieces of a multipart body for IExternalUploader.SetMultipart.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CloudStorageService
{
    // Services the host plugs in (DesktopExtension.Install() on the desktop).
    public static class ExternalManager
    {
        /// <summary>
        /// These are static and settable, so the whole process shares one instance of each, and
        /// replacing one affects every later call.
        /// </summary>
        public static ICryptographicExternal ExternalCryptographic { get; set; }
        public static IThreadExternal ExternalThread { get; set; }
        public static IThreadExternal2 ExternalThread2 { get; set; }
        public static ISerializerExternal ExternalSerializer { get; set; }
        public static ITransferExternal ExternalTransfer { get; set; }
    }

    public interface ICryptographicExternal
    {
        byte[] MD5(byte[] contentByte);
        byte[] HMAC_MD5(byte[] contentByte);
        /// <summary>
        /// Unlike the other members, this one takes the message and key as strings, so turning them
        /// into bytes is left to the implementation.
        /// </summary>
        byte[] HMAC_SHA1(string sign, string secretKey);
        byte[] SHA1(byte[] contentByte);
        /// <summary>
        /// There are two SHA256 overloads: one reads a stream, the other hashes a byte array.
        /// </summary>
        byte[] SHA256(Stream fs);
        byte[] SHA256(byte[] contentByte);
        byte[] HMAC_SHA256(byte[] key, byte[] data);
    }

    public interface IThreadExternal
    {
        TaskScheduler STATaskScheduler { get; }
    }

    public interface IThreadExternal2
    {
        TaskScheduler STATaskScheduler2 { get; }
    }

    public interface ISerializerExternal
    {
        T DeserializeJSON<T>(string jsonString);
    }

    // Transfers that the host runs for the *External upload and download paths.
    public interface ITransferExternal
    {
        /// <summary>
        /// OAuth2Service calls these once per attempt with the target url and then sets an
        /// Authorization header on the result.
        /// </summary>
        IExternalDownloader CreateExternalDownloader(string url);
        IExternalUploader CreateExternalUploader(string url);
    }

    public interface IExternalDownloader
    {
        void SetHeader(string name, string value);
        void SetCredential(string resource, string userName, string password);
        Task DownloadToStreamAsync(Stream stream, CancellationToken cancellationToken, Action<long> progress);
    }

    public interface IExternalUploader
    {
        /// <summary>
        /// The HTTP method of the upload request is set by the caller.
        /// </summary>
        string Method { get; set; }
        void SetHeader(string name, string value);
        void SetCredential(string resource, string userName, string password);
        Task SetStreamBody(Stream stream, CancellationToken cancellationToken, Action<long> progress);
        /// <summary>
        /// SetStreamBody sends one stream as the body; SetMultipart sends a list of parts built
        /// from the ExternalContentPart subclasses below.
        /// </summary>
        Task SetMultipart(ExternalContentPart[] parts, CancellationToken cancellationToken, Action<long> progress);
        /// <summary>
        /// The caller supplies the serializer that reads the response into T.
        /// </summary>
        Task<T> GetJsonResponse<T>(DataContractJsonSerializer serializer, CancellationToken cancellationToken = default(CancellationToken));
        Task<T> GetXMLResponse<T>(XmlSerializer serializer, CancellationToken cancellationToken = default(CancellationToken));
    }

    public abstract class ExternalContentPart
    {
        /// <summary>
        /// The constructor is protected, so parts exist only as subclasses, and Name is fixed at
        /// construction.
        /// </summary>
        protected ExternalContentPart(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ExternalParameterPart : ExternalContentPart
    {
        public ExternalParameterPart(string name, string value) : base(name)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public class ExternalFileStreamPart : ExternalContentPart
    {
        /// <summary>
        /// The part keeps the stream reference it is given and does not read from it itself.
        /// </summary>
        public ExternalFileStreamPart(string name, string fileName, string contentType, Stream stream) : base(name)
        {
            FileName = fileName;
            ContentType = contentType;
            Stream = stream;
        }

        public string FileName { get; private set; }
        public string ContentType { get; private set; }
        public Stream Stream { get; private set; }
    }
}

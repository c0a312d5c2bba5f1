/*
 * Builds one exception tree under CloudException, so a single catch takes any provider error while
 * narrower types let a caller react to one case. CloudWebException and its subclasses keep a
 * WebException as InnerException; the others take one only where a constructor asks for it. A few
 * types carry data for the handler: FileName, ErrorCode, DelaySeconds and MinLength. Through
 * ICloudResumableException, every one of them can also carry ResumableData. OAuth2Service raises
 * CloudUnauthorizedAccessException for refused tokens and reacts to it by refreshing or signing in
 * again.
 */
using System;
using System.Net;

namespace CloudStorageService
{
    // The errors of every provider, mapped from HTTP status codes, WebException states and error bodies.
    public class CloudException : Exception, ICloudResumableException
    {
        /// <summary>
        /// This constructor leaves Message to Exception's default text and InnerException null.
        /// </summary>
        public CloudException() { }
        public CloudException(string message, Exception innerException = null) : base(message, innerException) { }
        /// <summary>
        /// ResumableData is null unless whoever throws sets it; a retry hands it back as
        /// extraResumableData.
        /// </summary>
        public object ResumableData { get; set; }   // what a failed upload needs to resume
    }

    public class CloudFileNotFoundException : CloudException
    {
        /// <summary>
        /// The message comes from the inner exception. With a null inner exception, both the
        /// message and InnerException are null, and Exception then reports its default message.
        /// </summary>
        public CloudFileNotFoundException(Exception innerException) : base(innerException?.Message, innerException) { }
        /// <summary>
        /// Example: ("a.txt", null, webEx) gives Message "a.txt", InnerException webEx and FileName
        /// "a.txt". An innerException, when given, wins over webException.
        /// </summary>
        public CloudFileNotFoundException(string fileName = null, Exception innerException = null, WebException webException = null)
            : base(fileName, innerException ?? webException)
        {
            FileName = fileName;
        }
        /// <summary>
        /// FileName is null when the exception is built from the single-exception constructor.
        /// </summary>
        public string FileName { get; private set; }
    }

    public class CloudUnauthorizedAccessException : CloudException
    {
        public CloudUnauthorizedAccessException() { }
        /// <summary>
        /// OAuth2Service turns HTTP 400 and 401 from the token endpoint into this type. Its Login
        /// and AccessTokenTask take it as the sign to sign in again or refresh.
        /// </summary>
        public CloudUnauthorizedAccessException(string message, WebException webException) : base(message, webException) { }
    }

    public class CloudUnknownException : CloudException
    {
        public CloudUnknownException() { }
        public CloudUnknownException(string message) : base(message) { }
        public CloudUnknownException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Only this constructor sets ErrorCode; the others leave it null.
        /// </summary>
        public CloudUnknownException(string message, string errorCode, WebException webException) : base(message, webException)
        {
            ErrorCode = errorCode;
        }
        public string ErrorCode { get; private set; }
    }

    public class CloudInvaildFileNameException : CloudException
    {
        public CloudInvaildFileNameException() { }
        public CloudInvaildFileNameException(string fileName) : base(fileName) { }
        public CloudInvaildFileNameException(Exception innerException) : base(innerException?.Message, innerException) { }
        public CloudInvaildFileNameException(string message, WebException webException) : base(message, webException) { }
    }

    public class CloudNameTooLongException : CloudException
    {
        public CloudNameTooLongException() { }
        public CloudNameTooLongException(string name) : base(name) { }
        public CloudNameTooLongException(string message, WebException webException) : base(message, webException) { }
    }

    public class CloudPathTooLongException : CloudException
    {
        public CloudPathTooLongException(Exception innerException) : base(innerException?.Message, innerException) { }
        public CloudPathTooLongException(string message, WebException webException) : base(message, webException) { }
    }

    public class CloudRateLimitException : CloudException
    {
        /// <summary>
        /// DelaySeconds holds the wait the thrower gave; the exception itself does not wait.
        /// </summary>
        public CloudRateLimitException(string message, int delaySeconds, WebException webException) : base(message, webException)
        {
            DelaySeconds = delaySeconds;
        }
        public int DelaySeconds { get; private set; }
    }

    public class CloudThumbnailRetryException : CloudException
    {
        /// <summary>
        /// This exception carries only the delay, with no message or inner exception.
        /// </summary>
        public CloudThumbnailRetryException(int delaySeconds)
        {
            DelaySeconds = delaySeconds;
        }
        public int DelaySeconds { get; private set; }
    }

    public class CloudSearchLengthLimitException : CloudException
    {
        /// <summary>
        /// Example: ("svc", 3) gives Message "svc: at least 3 characters" and MinLength 3.
        /// </summary>
        public CloudSearchLengthLimitException(string serviceName, int minLength)
            : base(serviceName + ": at least " + minLength + " characters")
        {
            MinLength = minLength;
        }
        public int MinLength { get; private set; }
    }

    public class CloudWebException : CloudException
    {
        /// <summary>
        /// The message comes from the WebException; a null one gives no InnerException and
        /// Exception's default message.
        /// </summary>
        public CloudWebException(WebException webException) : base(webException?.Message, webException) { }
        public CloudWebException(string message, WebException webException) : base(message, webException) { }
    }

    /// <summary>
    /// These nine take only the WebException, so Message is that exception's message and the type
    /// alone tells the failures apart.
    /// </summary>
    public class CloudNoNetworkConnnectionException : CloudWebException { public CloudNoNetworkConnnectionException(WebException webException) : base(webException) { } }
    public class CloudConnectFailureException : CloudWebException { public CloudConnectFailureException(WebException webException) : base(webException) { } }
    public class CloudConnectionClosedException : CloudWebException { public CloudConnectionClosedException(WebException webException) : base(webException) { } }
    public class CloudReceiveFailureException : CloudWebException { public CloudReceiveFailureException(WebException webException) : base(webException) { } }
    public class CloudKeepAliveFailureException : CloudWebException { public CloudKeepAliveFailureException(WebException webException) : base(webException) { } }
    public class CloudTimeOutException : CloudWebException { public CloudTimeOutException(WebException webException) : base(webException) { } }
    public class CloudRequestEntityTooLargeException : CloudWebException { public CloudRequestEntityTooLargeException(WebException webException) : base(webException) { } }
    public class CloudServiceUnavailableException : CloudWebException { public CloudServiceUnavailableException(WebException webException) : base(webException) { } }
    public class CloudInternalServerErrorException : CloudWebException { public CloudInternalServerErrorException(WebException webException) : base(webException) { } }

    /// <summary>
    /// These take their own message alongside the WebException.
    /// </summary>
    public class CloudNotModifiedException : CloudWebException { public CloudNotModifiedException(string message, WebException webException) : base(message, webException) { } }
    public class CloudDuplicateFileNameException : CloudWebException { public CloudDuplicateFileNameException(string message, WebException webException) : base(message, webException) { } }
    public class CloudForbiddenException : CloudWebException { public CloudForbiddenException(string message, WebException webException) : base(message, webException) { } }
    public class CloudPreconditionFailedException : CloudWebException { public CloudPreconditionFailedException(string message, WebException webException) : base(message, webException) { } }
    public class CloudThumbnailNotFoundException : CloudWebException { public CloudThumbnailNotFoundException(string message, WebException webException) : base(message, webException) { } }
    public class CloudRestrictedContentException : CloudWebException { public CloudRestrictedContentException(string message, WebException webException) : base(message, webException) { } }
    public class CloudSearchInvalidCharactersException : CloudWebException { public CloudSearchInvalidCharactersException(string message, WebException webException) : base(message, webException) { } }

    /// <summary>
    /// These three derive from CloudException directly, so a catch of CloudWebException does not
    /// take them; they carry no inner exception.
    /// </summary>
    public class CloudAccessDeniedException : CloudException { public CloudAccessDeniedException(string message) : base(message) { } }
    public class CloudNoEnoughSpaceException : CloudException { public CloudNoEnoughSpaceException(string message) : base(message) { } }
    public class CloudFileTypeBlockedException : CloudException { public CloudFileTypeBlockedException(string fileName) : base(fileName) { } }

    /// <summary>
    /// These have only a parameterless constructor, so the type is all the information, with
    /// Exception's default message.
    /// </summary>
    public class CloudRenameNotSupportException : CloudException { }
    public class CloudMoveNotSupportException : CloudException { }
    public class CloudDeleteNotSupportException : CloudException { }
    public class CloudShareFolderNotSupportException : CloudException { }
    public class CloudCreateFolderNotSupportException : CloudException { }
    public class CloudCreateFileNotSupportException : CloudException { }
    public class CloudUserEmailNotVerifiedException : CloudException { }
}

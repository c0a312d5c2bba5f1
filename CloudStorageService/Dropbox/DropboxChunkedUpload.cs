/*
 * Uploads a stream to Dropbox in fixed-size pieces through an upload session. A new upload starts
 * the session with the first piece. UploadChunks then appends one piece at a time, each from the
 * continuation of the previous one, and the last piece finishes the session and yields the file.
 * The shared ChunkedUploadInfo holds the session and the offset of the next byte to send.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService.OAuth2;

namespace CloudStorageService.Dropbox
{
    // Uploads a stream in chunks through an upload session; a ChunkedUploadInfo of an earlier session resumes at its offset.
    static class DropboxChunkedUpload
    {
        /// <summary>
        /// 4 × 1024 × 1024 bytes, which is 4 MiB per request.
        /// </summary>
        private const long ChunkSize = 4194304L;

        public static Task<File> ChunkedUpload(string fileId, Stream stream, CancellationToken cancellationToken, Action<long> progress,
            OAuth2Service oauth, ChunkedUploadInfo uploadInfo)
        {
            return Task<File>.Factory.StartNewTCS((tcs) =>
            {
                if (uploadInfo != null)
                {
                    UploadChunks(tcs, uploadInfo, fileId, stream, cancellationToken, progress, oauth);
                    return;
                }
                // the first chunk, or the whole of a shorter stream
                long size = Math.Min(ChunkSize, stream.Length);
                // A stream shorter than one chunk is sent whole here. UploadChunks then finds a
                // size of 0 at the end and finishes the session with an empty piece.
                DropboxAPI.UploadSessionStart(new Substream(stream, size), Progress(progress, 0), oauth, cancellationToken).ContinueWithTCS(tcs, (info) =>
                {
                    // the session's answer holds no offset
                    info.offset = size;
                    UploadChunks(tcs, info, fileId, stream, cancellationToken, progress, oauth);
                });
            });
        }

        private static void UploadChunks(TaskCompletionSource<File> tcs, ChunkedUploadInfo info, string fileId, Stream stream,
            CancellationToken cancellationToken, Action<long> progress, OAuth2Service oauth)
        {
            long offset = info.offset;
            // Trace for a 10 MiB stream: the start sends bytes 0–4 MiB; offset 4 gives a 4 MiB
            // append; offset 8 gives 2 MiB, and since 8 + 2 equals the length, that piece finishes
            // the session.
            long size = Math.Min(ChunkSize, stream.Length - offset);
            // The stream must be seekable, because its Position is set from the offset before each
            // piece.
            stream.Position = offset;
            var chunk = new Substream(stream, size);
            if (offset + size == stream.Length)
            {
                DropboxAPI.UploadSessionFinish(info, fileId, chunk, Progress(progress, offset), oauth, cancellationToken).CompleteWithTCS(tcs);
                return;
            }
            DropboxAPI.UploadSessionAppend(info, chunk, Progress(progress, offset), oauth, cancellationToken).ContinueWithTCS(tcs, () =>
            {
                info.offset = offset + size;
                UploadChunks(tcs, info, fileId, stream, cancellationToken, progress, oauth);
            });
        }

        private static Action<long> Progress(Action<long> progress, long offset)
        {
            // Each request counts its progress from zero, so adding the chunk's offset turns those
            // values into bytes sent of the whole stream.
            return progress == null ? null : (Action<long>)(sent => progress(offset + sent));
        }
    }
}

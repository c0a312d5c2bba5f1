/*
 * Carries one upload through a Box upload session until it is committed. A new upload opens a
 * session first. A resumed one pages through the session's part list to learn what the session
 * already holds. UploadParts then looks, on each call, for the lowest part offset the session
 * lacks, uploads that part and calls itself again. Once no part is lacking it commits the parts in
 * offset order. Every failure after the session exists goes through ResumableExceptionHandler,
 * which attaches that session to the exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    // Uploads of 50 MB and more through an upload session: the parts the session lacks, one at a time, then the commit.
    // An upload that fails hands back its session (ICloudResumableException.ResumableData); given back as
    // extraResumableData, it resumes: the parts the session holds are not sent again.
    static class BoxChunkedUpload
    {
        /// <summary>
        /// The returned task completes only through tcs, which is handed down the whole chain of
        /// calls. A null session starts a new one, with an empty part list; a given session is
        /// listed first.
        /// </summary>
        public static Task<File> ChunkedUpload(string fileName, string folderId, Stream stream, Action<long> progress, BoxService service, CancellationToken cancellationToken, ChunkedUploadSessionInfo session)
        {
            return Task<File>.Factory.StartNewTCS(tcs =>
            {
                if (session == null)
                {
                    // A failure here goes to tcs without any resumable data, since no session
                    // exists yet.
                    BoxAPI.UploadSessionStart(fileName, folderId, stream.Length, service, cancellationToken).ContinueWithTCS(tcs, newSession =>
                    {
                        UploadParts(tcs, fileName, newSession, new List<UploadPart>(), stream, progress, service, cancellationToken);
                    });
                }
                else
                {
                    ListParts(tcs, fileName, session, new List<UploadPart>(), stream, progress, service, cancellationToken);
                }
            });
        }

        static void ListParts(TaskCompletionSource<File> tcs, string fileName, ChunkedUploadSessionInfo session, List<UploadPart> parts, Stream stream, Action<long> progress, BoxService service, CancellationToken cancellationToken)
        {
            // The offset of each page is the number of parts gathered so far, so every request
            // continues where the previous page ended.
            BoxAPI.ListParts(session.sessionEndpoints.listParts + "?offset=" + parts.Count, session.id, service, cancellationToken).ContinueWithExceptionHandlerTCS(tcs, list =>
            {
                parts.AddRange(list.entries);
                // An empty page also ends the paging, so a totalCount that is never reached cannot
                // make this loop forever.
                if (list.entries.Length > 0 && parts.Count < list.totalCount)
                    ListParts(tcs, fileName, session, parts, stream, progress, service, cancellationToken);
                else
                    UploadParts(tcs, fileName, session, parts, stream, progress, service, cancellationToken);
            }, ResumableExceptionHandler, session);
        }

        static void UploadParts(TaskCompletionSource<File> tcs, string fileName, ChunkedUploadSessionInfo session, List<UploadPart> parts, Stream stream, Action<long> progress, BoxService service, CancellationToken cancellationToken)
        {
            long offset = 0;
            // Walks the part grid in steps of partSize until it reaches an offset that no held
            // part starts at. For example, with 8 MB parts, a 20 MB stream and parts held at 0 and
            // 8 MB, offset ends at 16 MB.
            while (offset < stream.Length && parts.Any(p => p.offset == offset))
                offset += session.partSize;
            // Every grid offset is held, so the parts are committed in offset order, together with
            // the stream.
            if (offset >= stream.Length)
            {
                BoxAPI.CommitUpload(session.sessionEndpoints.commit, session.id, parts.OrderBy(p => p.offset).ToArray(), stream, service, cancellationToken)
                    .ContinueWithExceptionHandlerTCS(tcs, file => tcs.TrySetResult(file), ResumableExceptionHandler, session);
                return;
            }

            // The stream is positioned at the part's start before it is wrapped. The last part is
            // shorter: 20 − 16 = 4 MB in the example.
            stream.Position = offset;
            var part = new Substream(stream, Math.Min(session.partSize, stream.Length - offset));
            // The bytes already in the session are added to this part's sent bytes, so progress
            // counts from the whole file's start, not from the part's start.
            long done = parts.Sum(p => p.size);
            BoxAPI.UploadPart(session.sessionEndpoints.uploadPart, fileName, part, offset, stream.Length, session.id, sent => { if (progress != null) progress(done + sent); }, service, cancellationToken)
                .ContinueWithExceptionHandlerTCS(tcs, uploaded =>
                {
                    parts.Add(uploaded.part);
                    // Only one part is in flight at a time. The next one is chosen after this
                    // part's entry has joined the list.
                    UploadParts(tcs, fileName, session, parts, stream, progress, service, cancellationToken);
                }, ResumableExceptionHandler, session);
        }

        /// <summary>
        /// Stores the session on a resumable exception, so the caller can pass it back and resume.
        /// The task is then faulted with all inner exceptions, not only the first.
        /// </summary>
        static void ResumableExceptionHandler(TaskCompletionSource<File> tcs, AggregateException exception, ChunkedUploadSessionInfo session)
        {
            var resumableException = exception.InnerException as ICloudResumableException;
            if (resumableException != null)
                resumableException.ResumableData = session;
            tcs.TrySetException(exception.InnerExceptions);
        }
    }
}

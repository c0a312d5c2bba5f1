/*
 * Uploads a stream to MediaFire in resumable units. UploadFileResumable hashes the stream and asks
 * the preupload call whether the content is already known. Known content is either linked through
 * InstantFile or looked up by an existing file id. Otherwise the file is sent unit by unit through
 * StartUploadResumableByUnit, and the server is then polled for the final file record. A
 * ResumableUploadContext carries the unit size, unit count, bitmap and running length across
 * units. On failure the context is attached to any ICloudResumableException, so
 * PerformUploadFileInterruptedResumable can later continue from that same context.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;

namespace CloudStorageService.MediaFire
{
    static internal class MediaFireResumableUpload
    {
        /// <summary>
        /// The returned task is completed from one of three preupload outcomes, checked in this
        /// order: the hash is already known, resumable details are given, or an existing file id is
        /// returned. updateId is forwarded to InstantFile and is also appended to the resumable URL
        /// as quick_key.
        /// </summary>
        static public Task<FileInfo> UploadFileResumable(string uploadFileName, string folderId, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service, string updateId = null)
        {
            return Task<FileInfo>.Factory.StartNewTCS(uploadTcs =>
            {
                // The hash is computed once here and then passed to the preupload call,
                // InstantFile and the unit upload alike.
                string fileHash = MediaFireAPI.CalculateFileHash(stream);
                MediaFireAPI.PreuploadResumable(uploadFileName, folderId, fileHash, stream, service)
                    .ContinueWithTCS(uploadTcs, resumableMessageContent =>
                    {
                        // When the preupload reports the hash as existing, no unit upload takes
                        // place and InstantFile produces the file record instead.
                        if (resumableMessageContent.hashExistsString == "yes")
                        {
                            MediaFireAPI.InstantFile(uploadFileName, folderId, fileHash, stream, service, updateId)
                            .ContinueWithTCS(uploadTcs, fileInfo =>
                            {
                                uploadTcs.SetResult(fileInfo);
                            });
                        }
                        else if (resumableMessageContent.resumableUploadDetails != null)
                        {
                            // The upload URL template is filled with resumable, and the target
                            // folder is appended; for example, folderId abc adds &folder_key=abc.
                            string url = string.Format(MediaFireAPI.MediaFireUploadAPIURL, "resumable") + "&folder_key=" + folderId;

                            if (updateId != null)
                            {
                                url += "&quick_key=" + updateId;
                            }

                            PerformUploadFileResumable(uploadTcs, url, uploadFileName, fileHash, resumableMessageContent.resumableUploadDetails, stream, cancellationToken, progress, service);
                        }
                        else if (resumableMessageContent.existedFileId != null)
                        {
                            MediaFireAPI.GetFileInfo(resumableMessageContent.existedFileId, service)
                                .ContinueWithTCS(uploadTcs, fileInfo =>
                                    {
                                        uploadTcs.SetResult(fileInfo);
                                    });
                        }
                    });
            });
        }

        /// <summary>
        /// Builds the context from the preupload details and uploads every remaining unit. It then
        /// polls with the key returned by the unit loop and converts the poll result into a
        /// FileInfo.
        /// </summary>
        static private void PerformUploadFileResumable(TaskCompletionSource<FileInfo> uploadTcs, string url, string uploadfileName, string hash,
            ResumableUploadDetails details, Stream stream, CancellationToken cancellationToken, Action<long> progress, MediaFireService service)
        {
            // The bitmap arrives as 16-bit words, and CombineBitmap packs them into 32-bit ints
            // before the context receives them.
            ResumableUploadContext context = new ResumableUploadContext(url, uploadfileName, hash, details.eachUnitSize, details.numberOfUnits, CombineBitmap(details.uploadBitmap.words));
            StartUploadResumableByUnit(context, stream, cancellationToken, progress, service).ContinueWithTCS(uploadTcs, (uploadedKey) =>
            {
                MediaFireAPI.RetrievePollUploadResult(uploadedKey, service, cancellationToken).ContinueWithTCSTask(uploadTcs, task =>
                {
                    switch (task.Status)
                    {
                        case TaskStatus.RanToCompletion:
                            PollUploadResult pollUploadResult = task.Result;
                            FileInfo fileInfo = new FileInfo()
                            {
                                quickKey = pollUploadResult.fileId,
                                fileName = uploadfileName,
                                createdDateString = pollUploadResult.createdDateString,
                                fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                            };
                            uploadTcs.SetResult(fileInfo);
                            break;

                        case TaskStatus.Faulted:
                            // Attaching the context to the exception lets a caller retry through
                            // PerformUploadFileInterruptedResumable without repeating the hash and
                            // the preupload.
                            var iCloudResumableException = task.Exception.InnerException as ICloudResumableException;
                            if (iCloudResumableException != null)
                            {
                                iCloudResumableException.ResumableData = context;
                            }

                            // InnerExceptions is forwarded instead of the AggregateException
                            // itself, so the outer task's fault wraps the original errors
                            // directly.
                            uploadTcs.TrySetException(task.Exception.InnerExceptions);
                            break;

                        case TaskStatus.Canceled:
                            uploadTcs.TrySetCanceled();
                            break;
                    }
                });
            });
        }

        /// <summary>
        /// Continues an upload from a context taken from an earlier ICloudResumableException. It
        /// skips hashing and preupload and goes straight to the unit loop and the poll, handling
        /// results the same way PerformUploadFileResumable does. uploadfileName is used only to
        /// fill the returned FileInfo.
        /// </summary>
        static public Task<FileInfo> PerformUploadFileInterruptedResumable(string uploadfileName, ResumableUploadContext context, Stream stream,
            CancellationToken cancellationToken, Action<long> progressAction, MediaFireService service)
        {
            return Task<FileInfo>.Factory.StartNewTCS(tcs =>
                {
                    StartUploadResumableByUnit(context, stream, cancellationToken, progressAction, service).ContinueWithTCS(tcs, uploadedKey =>
                    {
                        MediaFireAPI.RetrievePollUploadResult(uploadedKey, service, cancellationToken).ContinueWithTCSTask(tcs, task =>
                            {
                                switch (task.Status)
                                {
                                    case TaskStatus.RanToCompletion:
                                        PollUploadResult pollUploadResult = task.Result;
                                        FileInfo fileInfo = new FileInfo()
                                        {
                                            quickKey = pollUploadResult.fileId,
                                            fileName = uploadfileName,
                                            createdDateString = pollUploadResult.createdDateString,
                                            fileSize = Convert.ToInt64(pollUploadResult.fileSize)
                                        };
                                        tcs.SetResult(fileInfo);
                                        break;

                                    case TaskStatus.Faulted:
                                        var iCloudResumableException = task.Exception.InnerException as ICloudResumableException;
                                        if (iCloudResumableException != null)
                                        {
                                            iCloudResumableException.ResumableData = context;
                                        }

                                        tcs.TrySetException(task.Exception.InnerExceptions);
                                        break;

                                    case TaskStatus.Canceled:
                                        tcs.TrySetCanceled();
                                        break;
                                }
                            });
                    });
                });
        }

        static private Task<string> StartUploadResumableByUnit(ResumableUploadContext context, Stream stream, CancellationToken cancellationToken,
            Action<long> progressAction, MediaFireService service)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                // Per-unit progress is offset by the length already finished, so the callback sees
                // a running total: with 2000 finished and 300 sent in the current unit, it
                // receives 2300.
                Action<long> fileProgress = progressValue =>
                {
                    progressAction?.Invoke(context.FinishedTotalLength + progressValue);
                };

                StartUploadResumableByUnitTCS(tcs, context, stream, cancellationToken, fileProgress, service);
            });
        }

        /// <summary>
        /// Uploads one unit, then either finishes or advances the context and calls itself from the
        /// continuation. Units therefore go out one after another, never in parallel.
        /// </summary>
        static private void StartUploadResumableByUnitTCS(TaskCompletionSource<string> tcs, ResumableUploadContext context, Stream stream,
            CancellationToken cancellationToken, Action<long> progressAction, MediaFireService service)
        {
            MediaFireAPI.UploadResumableByUnit(context, stream, cancellationToken, progressAction, service)
                .ContinueWithTCSTask(tcs, task =>
                {
                    // The loop ends on fault or cancellation, or when the finished length equals
                    // UnitCount minus one times ResumableLength. For example, with UnitCount 4 and
                    // ResumableLength 1000, it stops once the check sees FinishedTotalLength at
                    // 3000.
                    if (task.Status == TaskStatus.Faulted || task.Status == TaskStatus.Canceled ||
                        (task.Status == TaskStatus.RanToCompletion && context.FinishedTotalLength == (context.UnitCount - 1) * context.ResumableLength)   // every other unit is done
                        )
                    {
                        if (task.Status == TaskStatus.Faulted)
                        {
                            var iCloudResumableException = task.Exception.InnerException as ICloudResumableException;
                            
                            if (iCloudResumableException != null)
                            {
                                iCloudResumableException.ResumableData = context;
                            }
                        }

                        // The unit task's result, which the callers use as the uploaded key, is
                        // passed to tcs, as is a fault or cancellation.
                        task.TransferToTCS(tcs);
                        return;
                    }

                    // The context is advanced to the next unit before the recursive call uploads
                    // it.
                    context.NextUnitId();
                    StartUploadResumableByUnitTCS(tcs, context, stream, cancellationToken, progressAction, service);
                });
        }

        /// <summary>
        /// Packs pairs of 16-bit words into 32-bit ints: even indexes fill the low half and odd
        /// indexes the high half, so [0x0001, 0x0002] becomes 0x00020001. An odd count leaves the
        /// last int with only its low half set; for example, three words give two ints.
        /// </summary>
        static private int[] CombineBitmap(ushort[] words)
        {
            int[] combinedWords = new int[(words.Length + 1) / 2];

            for (int i = 0; i < words.Length; i++)
            {
                uint word = unchecked((uint)combinedWords[i / 2]);

                if (i % 2 == 0)
                {
                    word = word | (words[i] & 0xFFFFu);
                }
                else
                {
                    word = word | (((uint)((words[i] << 16)) & 0xFFFF0000u));
                }

                combinedWords[i / 2] = unchecked((int)word);
            }

            return combinedWords;
        } 
    }
}

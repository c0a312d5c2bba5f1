/*
 * Adds cancellable, task-based wrappers around FtpWebRequest's request-stream and response calls.
 * An upload goes through SetStreamBody, which first calls SetBodyLength (possibly forcing
 * ContentLength through reflection), then GetRequestStreamAsync, and then hands the stream to the
 * caller's action. Replies go through GetResponseAsync, on which GetStringResponse,
 * GetVoidResponse and GetStreamResponse build to read the reply as text, drop it, or pass its
 * stream to a caller. Cancellation is tied to req.Abort. The body and stream wrappers dispose the
 * streams and responses they open once the caller's work ends.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.FTP
{
    /// <summary>
    /// Content-length doesn't work in Mono -_-
    /// Userguide:
    /// 1) `FtpWebRequest.SetContentLength(long length);` must call before `GetRequestStreamAsync` in same usage.
    /// 2) If you don't use content length, the code will chunk body forever even after your upload code has finished.
    /// </summary>
    static class FtpWebRequestExtension
    {
        //64KB
        private const long WriteBufferMaxSize = 65536;

        /// <summary>
        /// This extension method allows to set the content length(file size).
        /// This can ensure that the web client will send all file data that we want to upload.
        /// </summary>
        /// <param name="req">FtpWebRequest</param>
        /// <param name="value">Content-Length/file size</param>
        public static bool SetContentLength(this FtpWebRequest req, long value)
        {
            try
            {
                // GetProperty returns null when no public ContentLength property exists. The
                // resulting NullReferenceException, like any error thrown by the setter, lands in
                // the catch, so the method reports false instead of throwing.
                typeof(FtpWebRequest).GetProperty("ContentLength").SetValue(req, value, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the BeginGetRequestStream/EndGetRequestStream pair into a task whose cancellation
        /// aborts the request.
        /// </summary>
        public static Task<Stream> GetRequestStreamAsync(this FtpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task
                .Factory
                .StartNew(() =>
                {
                    // This throws inside StartNew, which was given the same token, so a token
                    // already cancelled leaves the outer task Canceled rather than Faulted.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // Aborting the request on cancellation makes a pending BeginGetRequestStream
                    // end with an error, so the wait for the stream does not hang.
                    CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() => { req.Abort(); });
                    
                    Task<Stream> res =
                        Task<Stream>.Factory
                            .FromAsync(req.BeginGetRequestStream, req.EndGetRequestStream, null)
                            .ContinueWith(task1 =>
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                
                                // Rethrowing the inner exception lets callers catch, for example,
                                // a WebException directly instead of an AggregateException that
                                // wraps it.
                                if (task1.Status == TaskStatus.Faulted)
                                    throw task1.Exception.InnerException;
                                
                                return task1.Result;
                            }, 
                            cancellationToken,
                            TaskContinuationOptions.ExecuteSynchronously, 
                            TaskScheduler.Default);
                    
                    // This continuation uses CancellationToken.None so the registration is
                    // released however res ends, including when res itself is cancelled.
                    res.ContinueWith(_ => cancellationRegistration.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    
                    return res;
                }, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default)
                .Unwrap();
        }
        
        public static Task<WebResponse> GetResponseAsync(this FtpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNew(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // Once the token is cancelled, this callback aborts the request, which makes the
                // blocking GetResponse below throw.
                CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() => 
                {
                    try
                    {
                        // Errors from Abort are swallowed here, so they do not propagate out of
                        // the caller's Cancel call.
                        if (req != null)
                            req.Abort();
                    }
                    catch (Exception)
                    {
                    }
                });
                
                // The blocking GetResponse call runs inside this completion-source task, and its
                // outcome is recorded through tcs.
                Task<WebResponse> res = Task<WebResponse>.Factory.StartNewTCS(tcs =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled();
                        return;
                    }
                    
                    try
                    {
                        WebResponse result = req.GetResponse();
                        tcs.TrySetResult(result);
                    }
                    catch (Exception ex)
                    {
                        // An exception raised after cancellation is usually the effect of the
                        // Abort above, so it is reported as cancellation; any other exception
                        // faults the task.
                        if (cancellationToken.IsCancellationRequested)
                            tcs.TrySetCanceled();
                        else
                            tcs.TrySetException(ex);
                    }
                })
                .ContinueWith(task1 =>
                {
                    // When the token is signalled before this continuation runs, the continuation
                    // is cancelled too, so a response that arrives late is not returned.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    if (task1.Status == TaskStatus.Faulted)
                        throw task1.Exception.InnerException;
                    
                    return task1.Result;
                }, 
                cancellationToken,
                TaskContinuationOptions.ExecuteSynchronously, 
                TaskScheduler.Default);
                
                res.ContinueWith(_ => cancellationRegistration.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                
                return res;
            }, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default).Unwrap();
        }
        
        public static Task<string> GetStringResponse(this FtpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task<string>.Factory.StartNewTCS(tcs => {
                req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
                {
                    // The whole reply body is read as one string with StreamReader's default UTF-8
                    // decoding. The reader is disposed first, then the stream.
                    using (Stream respStream = resp.GetResponseStream())
                    using (var sr = new StreamReader(respStream))
                        tcs.TrySetResult(sr.ReadToEnd());
                });
            });
        }
        
        public static Task GetVoidResponse(this FtpWebRequest req, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
                {
                    // The reply body is never read. The response is only disposed, right after
                    // success is set.
                    using (resp)
                        tcs.TrySetResult();
                });
            });
        }
        
        /// <summary>
        /// Get response data from HTTP web request
        /// Notes: two special points
        /// 1> The inner response stream must be disposed first and then the response can be disposed too;
        /// 2> We cannot close inner response stream in `task1` first - WebException raised when invoking FtpWebRequest.GetResponse();
        /// </summary>
        /// <param name="req">FtpWebResquest</param>
        /// <param name="streamAction">Operation on the response stream</param>
        /// <param name="cancellationToken">CancellationToken</param>
        /// <returns>Task</returns>
        public static Task GetStreamResponse(this FtpWebRequest req, Func<long, Stream, Task> streamAction, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Factory.StartNewTCS(tcs =>
            {
                req.GetResponseAsync(cancellationToken).ContinueWithTCS(tcs, resp =>
                {
                    // ownedResp and ownedStream track which objects this block must still dispose
                    // itself if handing them on fails.
                    WebResponse ownedResp = resp;
                    try
                    {
                        Stream respStream = resp.GetResponseStream();
                        Stream ownedStream = respStream;
                        
                        try
                        {
                            streamAction(resp.ContentLength, respStream).ContinueWithTCSTask(tcs, task =>
                            {
                                try
                                {
                                    // Errors from disposal are ignored, so the finally still
                                    // passes the streamAction outcome on to tcs.
                                    respStream.Dispose();
                                    resp.Dispose();
                                }
                                catch(Exception)
                                {
                                }
                                finally
                                {
                                    task.TransferToTCS(tcs);
                                }
                            });
                            // Once the continuation is attached, it owns the stream and response,
                            // and clearing these stops the finally blocks from disposing them
                            // early. If streamAction throws synchronously, these lines are skipped
                            // and the finally blocks dispose the stream and then the response.
                            ownedStream = null;
                            ownedResp = null;
                        }
                        finally
                        {
                            if (ownedStream != null)
                                ownedStream.Dispose();
                        }
                    }
                    finally
                    {
                        if (ownedResp != null)
                            ownedResp.Dispose();
                    }
                });
            });
        }
        
        /// <summary>
        /// Only lengths above WriteBufferMaxSize set ContentLength. For example, 65536 bytes leaves
        /// it unset, while 65537 sets it to 65537.
        /// </summary>
        public static void SetBodyLength(this FtpWebRequest req, long length)
        {
            //use no chunk encoding when input stream is small (e.g. < WriteBufferMaxSize)
            if (length > WriteBufferMaxSize)
                req.SetContentLength(length);
        }

        public static Task SetStreamBody(this FtpWebRequest req, long length, Func<long, Stream, Task> requestStreamAction, CancellationToken cancellationToken)
        {
            // This has to run before GetRequestStreamAsync below, because the length must be set
            // before the request stream is obtained.
            req.SetBodyLength(length);
            
            return Task.Factory.StartNewTCS(tcs =>
            {
                req.GetRequestStreamAsync(cancellationToken).ContinueWithTCS(tcs, reqStream =>
                {
                    Stream ownedStream = reqStream;
                    try
                    {
                        // The action gets the same length that was used for SetBodyLength. The
                        // request stream is disposed when the action's task ends, and the task's
                        // outcome is then passed to tcs.
                        requestStreamAction(length, reqStream).ContinueWithTCSTask(tcs, (task) =>
                        {
                            reqStream.SafeDispose();
                            task.TransferToTCS(tcs);
                        });
                        // From here on, the continuation disposes reqStream. If
                        // requestStreamAction throws before returning a task, this line is skipped
                        // and the finally disposes the stream.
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

        public static FtpWebRequest CreateFtpWebRequestWithTimeout(string requestUri)
        {
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(requestUri);
            // ReadWriteTimeout is in milliseconds, so reads and writes on the request and response
            // streams time out after 12 seconds.
            req.ReadWriteTimeout = 12000;
            return req;
        }
    }
}

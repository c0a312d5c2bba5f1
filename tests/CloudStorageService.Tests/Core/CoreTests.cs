/*
 * Checks the core helpers shared by the services: the TaskCompletionSource continuation helpers,
 * ShareDataStore's shared and exclusive holding, and the HTTP response helpers. The continuation
 * tests check that a fault keeps the same exception object, that cancellation stays cancellation,
 * and that an exception handler runs only on a fault. The HTTP tests run against a local
 * HttpListener that ignores Range headers, so range cutting and cancellation happen in the client
 * helpers.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;
using Xunit;

public class TaskHelperTests
{
    [Fact]
    public async Task FaultsAndCancellationsPassOnThroughTheContinuations()
    {
        var failure = new CloudFileNotFoundException("x");
        var faulted = Task.Factory.StartNewTCS(tcs => throw failure);
        // StartNewTCS turns an exception thrown by its body into the task's fault; Assert.Same
        // shows the very same object comes out, not a wrapper.
        Assert.Same(failure, await Assert.ThrowsAsync<CloudFileNotFoundException>(() => faulted));

        // On a faulted antecedent, ContinueWithTCS copies the fault to tcs and the success action
        // never sets 1.
        var afterFault = Task<int>.Factory.StartNewTCS(tcs => faulted.ContinueWithTCS(tcs, () => tcs.TrySetResult(1)));
        Assert.Same(failure, await Assert.ThrowsAsync<CloudFileNotFoundException>(() => afterFault.Within()));

        var canceled = Task.Factory.StartNewTCS(tcs => throw new OperationCanceledException());
        // An OperationCanceledException from the body marks the task cancelled rather than
        // faulted.
        Assert.True(canceled.IsCanceled);
        var afterCancel = Task<int>.Factory.StartNewTCS(tcs => canceled.ContinueWithTCS(tcs, () => tcs.TrySetResult(1)));
        // A cancelled antecedent cancels the dependent task, which an await surfaces as
        // TaskCanceledException.
        await Assert.ThrowsAsync<TaskCanceledException>(() => afterCancel.Within());

        // An exception thrown inside the continuation action faults tcs instead of being lost.
        var thrownInside = Task<int>.Factory.StartNewTCS(tcs => Task.Factory.CompletedTask().ContinueWithTCS(tcs, () => throw new InvalidOperationException()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => thrownInside.Within());
    }

    [Fact]
    public async Task TheExceptionHandlerMapsAFaultAndOnlyAFault()
    {
        // The handler maps the fault to CloudUnknownException and keeps the original fault as its
        // inner exception.
        Action<TaskCompletionSource<string>, AggregateException> handler = (tcs, e) => tcs.TrySetException(new CloudUnknownException("mapped", e.InnerException));
        var mapped = Task<string>.Factory.StartNewTCS(tcs =>
            Task<int>.Factory.FaultedTask(new IOException()).ContinueWithExceptionHandlerTCS(tcs, n => tcs.TrySetResult("ok"), handler));
        Assert.IsType<IOException>((await Assert.ThrowsAsync<CloudUnknownException>(() => mapped.Within())).InnerException);

        var passed = Task<string>.Factory.StartNewTCS(tcs =>
            Task<int>.Factory.CompletedTask(5).ContinueWithExceptionHandlerTCS(tcs, n => tcs.TrySetResult("ok" + n), handler));
        Assert.Equal("ok5", await passed.Within());
    }

    [Fact]
    public void TransferringATaskThatHasNotEndedIsAnError()
    {
        var pending = new TaskCompletionSource<int>().Task;
        // The task never completes, so TransferToTCS must throw at once instead of waiting.
        Assert.Throws<InvalidOperationException>(() => pending.TransferToTCS(new TaskCompletionSource<int>()));
    }
}

public class ShareDataStoreTests
{
    [Fact]
    public async Task AnExclusiveHolderWaitsForTheSharedOnes()
    {
        var store = new ShareDataStore();
        var first = await store.Acquire(false).Within();
        var second = await store.Acquire(false).Within();
        var exclusive = store.Acquire(true);
        // Two shared holders are present, so the exclusive request stays pending until both are
        // disposed, not just the first.
        Assert.False(exclusive.IsCompleted);
        first.Dispose();
        Assert.False(exclusive.IsCompleted);
        second.Dispose();
        (await exclusive.Within()).Dispose();
    }

    [Fact]
    public async Task AnUpgradeTellsWhetherAnotherWriterCameInBetween()
    {
        var store = new ShareDataStore();
        var alone = await store.Acquire(false).Within();
        // A lone holder's upgrade returns true: no other writer came in between.
        Assert.True(await alone.SafeLockExclusive().Within());
        alone.Data = new byte[] { 1 };
        alone.SafeUnlockExclusive();
        alone.Dispose();

        var reader = await store.Acquire(false).Within();
        var other = await store.Acquire(false).Within();
        // Both readers ask to upgrade; the first request is granted, and the second waits while
        // the reader still holds.
        var upgrade = reader.LockExclusive();
        var otherUpgrade = other.LockExclusive();
        Assert.True(await upgrade.Within());
        reader.Data = new byte[] { 2 };
        reader.Dispose();
        // The second upgrade completes only after the writer is disposed, returns false, and other
        // sees the byte 2 it wrote.
        Assert.False(await otherUpgrade.Within());
        Assert.Equal(2, other.Data[0]);
        other.Dispose();
    }
}

public class HttpHelperTests
{
    // A server that ignores Range headers and answers slowly, or without a length, when asked to.
    static Task Serve(HttpListener listener, byte[] body, int delay = 0, bool chunked = false) => Task.Run(async () =>
    {
        var context = await listener.GetContextAsync();
        await Task.Delay(delay);
        if (chunked)
            context.Response.SendChunked = true;
        else
            context.Response.ContentLength64 = body.Length;
        try { context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } catch (Exception) { }
    });

    static HttpListener Listen(out string url)
    {
        var listener = new HttpListener();
        // Random.Next excludes its upper bound, so the port lies in 40000 to 49999; the prefix
        // needs the trailing slash, and the request URL adds a path under it.
        int port = new Random().Next(40000, 50000);
        url = "http://127.0.0.1:" + port + "/file";
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        return listener;
    }

    [Fact]
    public async Task ARangeIsCutFromAWholeResponse()
    {
        var listener = Listen(out string url);
        using (listener)
        {
            // the whole body comes, with its length or (chunked) without: the range's text and the length handed on
            async Task<(string, long)> Range(long offset, long size, bool chunked)
            {
                var serving = Serve(listener, Encoding.ASCII.GetBytes("0123456789"), chunked: chunked);
                var target = new MemoryStream();
                long length = 0;
                // GetStreamResponse must skip offset bytes of the whole body itself and stop after
                // size bytes, passing the length it hands on to the callback.
                await url.CreateHttpWebRequestWithTimeout().GetStreamResponse(offset, size, (n, s) => { length = n; return s.CopyToAsync(target); }, CancellationToken.None).Within();
                await serving;
                return (Encoding.ASCII.GetString(target.ToArray()), length);
            }

            // Offset 2 and size 5 of "0123456789" give "23456" with length 5, whether or not the
            // server sent a Content-Length.
            Assert.Equal(("23456", 5L), await Range(2, 5, false));
            Assert.Equal(("23456", 5L), await Range(2, 5, true));
            // Size -1 reads from offset 6 to the end, "6789", and the length stays -1.
            Assert.Equal(("6789", -1L), await Range(6, -1, true));
        }
    }

    [Fact]
    public async Task ACanceledRequestEndsCanceled()
    {
        var listener = Listen(out string url);
        using (listener)
        {
            // The server waits 3 s before answering while the token fires after 200 ms, so the
            // request must end cancelled rather than with a response.
            var serving = Serve(listener, new byte[10], 3000);
            var cancel = new CancellationTokenSource(200);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => url.CreateHttpWebRequestWithTimeout().GetVoidResponse(cancel.Token).Within());
        }
    }
}

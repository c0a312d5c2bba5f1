/*
 * Extension helpers for the tests: Within bounds each wait with a time limit, Unique makes names
 * that don't clash, and Write, Read and Child wrap the stream and listing calls of folders and
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudStorageService;

static class TestUtil
{
    // Waits for a task, failing the test when it hangs.
    public static async Task<T> Within<T>(this Task<T> task, int seconds = 60)
    {
        // If the delay finishes first, a TimeoutException is thrown while the task keeps running.
        if (await Task.WhenAny(task, Task.Delay(seconds * 1000)) != task)
            throw new TimeoutException();
        // Awaiting the finished task again passes on its result or rethrows its exception.
        return await task;
    }

    public static async Task Within(this Task task, int seconds = 60)
    {
        if (await Task.WhenAny(task, Task.Delay(seconds * 1000)) != task)
            throw new TimeoutException();
        await task;
    }

    /// <summary>
    /// A short random part goes before the extension: "deleted.txt" becomes something like
    /// "deleted-1a2b3c4d.txt".
    /// </summary>
    public static string Unique(string name) => Path.GetFileNameWithoutExtension(name) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(name);

    public static Task<ICloudFile> Write(this ICloudFolder folder, string name, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        return ((ICloudFolderCreateFileWrite)folder).CreateFileWriteStream(name, bytes.Length,
            (length, stream) => stream.WriteAsync(bytes, 0, bytes.Length), CancellationToken.None);
    }

    public static async Task<string> Read(this ICloudFile file, long offset = 0, long size = -1)
    {
        var target = new MemoryStream();
        // A size of -1 reads from the offset to the end.
        await ((ICloudFileReadWrite)file).ReadStream((length, stream) => stream.CopyToAsync(target), offset, size, CancellationToken.None).Within();
        return Encoding.UTF8.GetString(target.ToArray());
    }

    public static async Task<ICloudEntry> Child(this ICloudFolder folder, string name)
    {
        var entries = await folder.List().Within();
        return entries.SingleOrDefault(e => e.Name == name);
    }
}

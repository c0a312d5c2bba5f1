/*
 * Provides desktop implementations of the hashing, task-scheduling and JSON services that
 * ExternalManager exposes, and Install stores shared instances of them in ExternalManager's static
 * slots. The cryptographic wrapper creates a new .NET hash object on every call. Both
 * TaskSchedulers run work on STA background threads. The first sends every task through a blocking
 * queue to one long-lived worker thread. The second starts a new thread for each task. Each
 * scheduler is a lazily created singleton held only through a weak reference, so it is built again
 * on demand after being collected.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStorageService.DesktopExtension
{
    public static class DesktopExtension
    {
        /// <summary>
        /// Created once when the class is initialized, so every Install call hands out the same
        /// objects.
        /// </summary>
        private static readonly CryptographicExternal cryptographic = new CryptographicExternal();
        private static readonly ThreadExternal threadExternal = new ThreadExternal();
        private static readonly SerializerExternal serializerExternal = new SerializerExternal();
        private static readonly TransferExternal transferExternal = new TransferExternal();

        public static void Install()
        {
            ExternalManager.ExternalCryptographic = cryptographic;
            ExternalManager.ExternalThread = threadExternal;
            // The same object fills both thread slots because it implements both interfaces.
            ExternalManager.ExternalThread2 = threadExternal;
            ExternalManager.ExternalSerializer = serializerExternal;
            ExternalManager.ExternalTransfer = transferExternal;
        }
    }

    class CryptographicExternal : ICryptographicExternal
    {
        public byte[] MD5(byte[] contentByte)
        {
            var md5 = new MD5CryptoServiceProvider();
            return md5.ComputeHash(contentByte);
        }

        public byte[] HMAC_MD5(byte[] contentByte)
        {
            var hmacmd5 = new HMACMD5();
            hmacmd5.Key = contentByte;
            byte[] byteSign = new byte[] { };
            return hmacmd5.ComputeHash(byteSign);
        }


        public byte[] HMAC_SHA1(string sign, string secretKey)
        {
            // The key and the message are both UTF-8 encoded before hashing, so non-ASCII
            // characters produce multi-byte input.
            Encoding encoding = Encoding.UTF8;
            HMACSHA1 hmacsha1 = new HMACSHA1(encoding.GetBytes(secretKey));
            byte[] byteSign = encoding.GetBytes(sign);
            return hmacsha1.ComputeHash(byteSign);
        }

        public byte[] SHA1(byte[] contentByte)
        {
            var sha1 = new SHA1CryptoServiceProvider();
            return sha1.ComputeHash(contentByte);
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves the stream at the end.
        /// </summary>
        public byte[] SHA256(Stream fs)
        {
            var sha256 = new SHA256CryptoServiceProvider();
            return sha256.ComputeHash(fs);
        }

        public byte[] SHA256(byte[] contentByte)
        {
            var sha256 = new SHA256CryptoServiceProvider();
            return sha256.ComputeHash(contentByte);
        }

        public byte[] HMAC_SHA256(byte[] key, byte[] data)
        {
            HMACSHA256 hmacSHA = new HMACSHA256(key);
            return hmacSHA.ComputeHash(data);

        }
    }

    class ThreadExternal : IThreadExternal, IThreadExternal2
    {
        public TaskScheduler STATaskScheduler
        {
            get
            {
                return CloudStorageService.DesktopExtension.STATaskScheduler.Instance;
            }
        }
        public TaskScheduler STATaskScheduler2
        {
            get
            {
                return CloudStorageService.DesktopExtension.STATaskScheduler2.Instance;
            }
        }
    }

    class SerializerExternal : ISerializerExternal
    {
        /// <summary>
        /// One static serializer is shared by every instance and call.
        /// </summary>
        private static JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();

        public T DeserializeJSON<T>(string jsonString)
        {
            return javaScriptSerializer.Deserialize<T>(jsonString);
        }
    }
    class STATaskScheduler : TaskScheduler
    {
        /// <summary>
        /// Holding the scheduler weakly lets it be collected once no caller keeps a reference;
        /// Instance then creates a fresh one.
        /// </summary>
        private static readonly WeakReference _weakInstance = new WeakReference(null);

        public static TaskScheduler Instance
        {
            get
            {
                // A lock-free read serves the common case; the second read under the lock stops
                // two racing threads from each creating a scheduler.
                var scheduler = _weakInstance.Target as TaskScheduler;

                if (scheduler != null)
                    return scheduler;

                lock (_weakInstance)
                {
                    scheduler = _weakInstance.Target as TaskScheduler;
                    if (scheduler == null)
                        _weakInstance.Target = scheduler = new STATaskScheduler();
                }

                return scheduler;
            }
        }

        private readonly BlockingCollection<Action> _tasks = new BlockingCollection<Action>();
        private readonly Thread _workerThread;

        private STATaskScheduler()
        {
            _workerThread = new Thread(ThreadWorker);
            _workerThread.Name = "STATaskScheduler";
            _workerThread.IsBackground = true;
            _workerThread.SetApartmentState(ApartmentState.STA);
            // The worker receives only the queue, not the scheduler, so the running thread does
            // not keep the scheduler reachable and its finalizer can still run.
            _workerThread.Start(_tasks);
        }

        ~STATaskScheduler()
        {
            // Marking the queue complete lets the worker's loop finish the remaining actions and
            // exit, after which the worker disposes the queue.
            _tasks.CompleteAdding();
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return null;
        }

        protected override void QueueTask(Task task)
        {
            // Actions run one at a time in the order they were queued, all on the single worker
            // thread.
            _tasks.Add(() => TryExecuteTask(task));
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Inlining is allowed only on the worker itself; a task waited on from inside the
            // worker then runs there instead of waiting behind the blocked worker.
            if (Thread.CurrentThread != _workerThread)
                return false;
            return TryExecuteTask(task);
        }

        private static void ThreadWorker(object state)
        {
            var tasks = (BlockingCollection<Action>)state;
            // Blocks while the queue is empty and ends only after CompleteAdding has been called
            // and the queue is drained.
            foreach (var task in tasks.GetConsumingEnumerable())
                task();
            tasks.Dispose();
        }
    }

    class STATaskScheduler2 : TaskScheduler
    {
        private static readonly WeakReference _weakInstance = new WeakReference(null);

        public static TaskScheduler Instance
        {
            get
            {
                var scheduler = _weakInstance.Target as TaskScheduler;

                if (scheduler != null)
                    return scheduler;

                lock (_weakInstance)
                {
                    scheduler = _weakInstance.Target as TaskScheduler;
                    if (scheduler == null)
                        _weakInstance.Target = scheduler = new STATaskScheduler2();
                }

                return scheduler;
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return null;
        }

        protected override void QueueTask(Task task)
        {
            // No queue is kept; each task starts at once on its own thread.
            StartNewThreadAndRun(() => TryExecuteTask(task));
        }

        protected override bool TryDequeue(Task task)
        {
            // A queued task is already on its own thread, so it can never be taken back.
            return false;
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Refusing to inline keeps every task off the caller's thread, so it always runs on an
            // STA thread.
            return false;
        }

        public override int MaximumConcurrencyLevel
        {
            // This value is only reported to callers; QueueTask itself puts no limit on how many
            // threads it starts.
            get { return 10; }
        }

        private void StartNewThreadAndRun(Action action)
        {
            var staThread = new Thread(action.Invoke)
            {
                Name = "NewSTAThread"
            };
            staThread.SetApartmentState(ApartmentState.STA);
            // Background threads do not keep the process alive when it shuts down.
            staThread.IsBackground = true;
            staThread.Start();
        }
    }
}

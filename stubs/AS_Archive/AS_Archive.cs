// Stand-in for the AS archive engine (the native restore engine of the burn archive QuavoTorBurn.RBI + QuavoTor.bin,
// and its QuaneMex.Interop wrapper; neither can be had here). It restores from the archive index, read as XML:
//
//   <Archive>
//     <Password kind="user|group|master" name="master key name" sha256="hex SHA-256 of the password"/>
//     <Entry path="\QuavoTorBurn\Session\Folder\File.txt" size="12" time="FILETIME, UTC" directory="1" show="0"/>
//   </Archive>
//
// parses it on a worker, checks passwords against the hashes, and lists the entries of a folder once the archive is
// open (no password, or a right one given). Return values: 0 success, -1 failure. Only what ClassicBurn calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace QuaneMex.Interop
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct AS_Archive_FindData
    {
        public uint nFileAttributes;
        public ulong nFileSize;
        public ulong nLastWriteTime;
        public int bIsShow;
        public string strFileName;
    }

    public struct AS_Archive_ParseState
    {
        public uint bIsComplete;
    }

    public static class AS_Archive
    {
        public enum AS_Archive_RestoreCmd
        {
            RBF_RESTORE_CMD_INITIALIZE_ASYNC,
            RBF_RESTORE_CMD_SET_MASTER_PASSWORD,
            RBF_RESTORE_CMD_SET_PASSWORD,
            RBF_RESTORE_CMD_SET_MASTER_NAME,
            RBF_RESTORE_CMD_VERIFY_PASSWORD
        }

        public enum AS_Archive_RestoreData
        {
            RBF_RESTORE_DATA_PARSE_STATE,
            RBF_RESTORE_DATA_PASSWORD_COUNT,
            RBF_RESTORE_DATA_IS_PASSWORD_ENCRYPTED,
            RBF_RESTORE_DATA_IS_PASSWORD_INCORRECT,
            RBF_RESTORE_DATA_IS_MASTER_PASSWORD,
            RBF_RESTORE_DATA_EXTERNAL_MASTER
        }

        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_ARCHIVE = 0x20;

        private class Restore
        {
            public Task<XElement> Index;
            public string MasterName;
            public bool Unlocked;

            public IEnumerable<XElement> Passwords(string kind)
            {
                return Index.Result.Elements("Password").Where(p => kind == null || (string)p.Attribute("kind") == kind);
            }
        }

        private class Search
        {
            public IEnumerator<XElement> Entries;
        }

        private static IntPtr Open(object value)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(value));
        }

        private static T Get<T>(IntPtr handle) where T : class
        {
            return handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target as T;
        }

        private static int Close(IntPtr handle)
        {
            GCHandle.FromIntPtr(handle).Free();
            return 0;
        }

        private static bool Matches(XElement password, string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                string hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
                return string.Equals((string)password.Attribute("sha256"), hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static int AS_Archive_OpenEngine(out IntPtr engine)
        {
            engine = Open(new object());
            return 0;
        }

        public static int AS_Archive_OpenRestore(IntPtr engine, out IntPtr restore)
        {
            restore = Open(new Restore());
            return 0;
        }

        public static int AS_Archive_SetupRestore(IntPtr restore, AS_Archive_RestoreCmd cmd, IntPtr data)
        {
            Restore r = Get<Restore>(restore);
            if (cmd == AS_Archive_RestoreCmd.RBF_RESTORE_CMD_INITIALIZE_ASYNC)
            {
                string indexFile = Marshal.PtrToStringUni(data);
                r.Index = Task.Run(() => XDocument.Load(indexFile).Root);
                return 0;
            }
            if (r.Index == null || r.Index.Status != TaskStatus.RanToCompletion)
                return -1;
            if (cmd == AS_Archive_RestoreCmd.RBF_RESTORE_CMD_SET_MASTER_NAME)
            {
                r.MasterName = Marshal.PtrToStringUni(data);
                return r.Passwords("master").Any(p => (string)p.Attribute("name") == r.MasterName) ? 0 : -1;
            }

            string password = Marshal.PtrToStringAnsi(data);
            IEnumerable<XElement> candidates;
            if (cmd == AS_Archive_RestoreCmd.RBF_RESTORE_CMD_SET_MASTER_PASSWORD)
                candidates = r.Passwords("master").Where(p => r.MasterName == null || (string)p.Attribute("name") == r.MasterName);
            else if (cmd == AS_Archive_RestoreCmd.RBF_RESTORE_CMD_SET_PASSWORD)
                candidates = r.Passwords("user");
            else
                candidates = r.Passwords(null).Where(p => (string)p.Attribute("kind") != "master");
            if (!candidates.Any(p => Matches(p, password)))
                return -1;
            r.Unlocked = true;
            return 0;
        }

        public static int AS_Archive_QueryRestore(IntPtr restore, AS_Archive_RestoreData what, out AS_Archive_ParseState state)
        {
            Task<XElement> index = Get<Restore>(restore).Index;
            state = new AS_Archive_ParseState { bIsComplete = index.IsCompleted ? 1u : 0u };
            return index.IsFaulted ? -1 : 0;
        }

        public static int AS_Archive_QueryRestore(IntPtr restore, AS_Archive_RestoreData what, out uint value)
        {
            Restore r = Get<Restore>(restore);
            value = 0;
            if (r.Index.Status != TaskStatus.RanToCompletion)
                return -1;
            switch (what)
            {
                case AS_Archive_RestoreData.RBF_RESTORE_DATA_PASSWORD_COUNT:
                    value = (uint)r.Passwords(null).Count();
                    break;
                case AS_Archive_RestoreData.RBF_RESTORE_DATA_IS_PASSWORD_ENCRYPTED:
                    value = r.Passwords("group").Any() ? 1u : 0u;
                    break;
                case AS_Archive_RestoreData.RBF_RESTORE_DATA_IS_PASSWORD_INCORRECT:
                    value = !r.Unlocked && r.Passwords("user").Any() ? 1u : 0u;
                    break;
                case AS_Archive_RestoreData.RBF_RESTORE_DATA_IS_MASTER_PASSWORD:
                    value = r.Passwords("master").Any() ? 1u : 0u;
                    break;
                default:
                    return -1;
            }
            return 0;
        }

        public static int AS_Archive_QueryRestore(IntPtr restore, AS_Archive_RestoreData what, StringBuilder buffer)
        {
            Restore r = Get<Restore>(restore);
            XElement master = r.Index.Status == TaskStatus.RanToCompletion ? r.Passwords("master").FirstOrDefault() : null;
            if (what != AS_Archive_RestoreData.RBF_RESTORE_DATA_EXTERNAL_MASTER || master == null)
                return -1;
            string name = (string)master.Attribute("name") ?? string.Empty;
            buffer.Append(name.Length < buffer.Capacity ? name : name.Substring(0, buffer.Capacity - 1));
            return 0;
        }

        /// <summary>Lists the folder of the pattern "&lt;folder&gt;\*.*"; IntPtr.Zero when it is empty or the archive is locked.</summary>
        public static IntPtr AS_Archive_FindFirstFile(IntPtr restore, StringBuilder pattern, out AS_Archive_FindData fd)
        {
            Restore r = Get<Restore>(restore);
            fd = new AS_Archive_FindData();
            if (r.Index.Status != TaskStatus.RanToCompletion || (!r.Unlocked && r.Passwords(null).Any()))
                return IntPtr.Zero;
            string p = pattern.ToString();
            string folder = p.Substring(0, p.LastIndexOf('\\'));
            Search search = new Search
            {
                Entries = r.Index.Result.Elements("Entry").Where(e =>
                {
                    string path = (string)e.Attribute("path");
                    return path.LastIndexOf('\\') >= 0 && path.Substring(0, path.LastIndexOf('\\')) == folder;
                }).ToList().GetEnumerator()
            };
            if (!Next(search, out fd))
                return IntPtr.Zero;
            return Open(search);
        }

        /// <summary>0 while there is another entry; at the end the search is closed.</summary>
        public static int AS_Archive_FindNextFile(IntPtr search, out AS_Archive_FindData fd)
        {
            if (Next(Get<Search>(search), out fd))
                return 0;
            Close(search);
            return 1;
        }

        private static bool Next(Search search, out AS_Archive_FindData fd)
        {
            fd = new AS_Archive_FindData();
            if (!search.Entries.MoveNext())
                return false;
            XElement e = search.Entries.Current;
            string path = (string)e.Attribute("path");
            fd.strFileName = path.Substring(path.LastIndexOf('\\') + 1);
            fd.nFileAttributes = (string)e.Attribute("directory") == "1" ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_ARCHIVE;
            fd.nFileSize = (ulong?)e.Attribute("size") ?? 0;
            fd.nLastWriteTime = (ulong?)e.Attribute("time") ?? 0;
            fd.bIsShow = (string)e.Attribute("show") == "0" ? 0 : 1;
            return true;
        }

        public static int AS_Archive_CloseRestore(IntPtr restore)
        {
            return Close(restore);
        }

        public static int AS_Archive_CloseEngine(IntPtr engine)
        {
            return Close(engine);
        }
    }
}

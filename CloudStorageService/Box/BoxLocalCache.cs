using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CloudStorageService.Box
{
    // The copy of an entry that the Box desktop client keeps on this machine: Box Drive shows "All Files" in the
    // user's folder "Box", Box Sync in "Box Sync".
    internal static class BoxLocalCache
    {
        static readonly string[] SyncRootNames = { "Box", "Box Sync" };

        public static bool DetectLocalCacheEnable()
        {
            return GetLocalSyncRootPath() != null;
        }

        internal static Task<string> GetCacheEntryPath(BoxService service, BoxEntry entry)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                string localSyncRootPath = GetLocalSyncRootPath();
                if (localSyncRootPath == null)
                {
                    tcs.SetResult(null);
                    return;
                }
                entry.LoadWithAllParent().ContinueWithTCS(tcs, () => tcs.SetResult(GetLocalPath(entry, localSyncRootPath)));
            });
        }

        static string GetLocalSyncRootPath()
        {
            string userFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return SyncRootNames.Select(name => Path.Combine(userFolder, name)).FirstOrDefault(Directory.Exists);
        }

        // The file only while it is the same as the cloud's: same size and content modified time.
        static string GetLocalPath(BoxEntry entry, string localSyncRootPath)
        {
            var names = new List<string>();
            for (ICloudEntry current = entry; current.Parent != null; current = current.Parent)
                names.Insert(0, current.Name);
            string localPath = Path.Combine(localSyncRootPath, Path.Combine(names.ToArray()));

            var file = entry as BoxFile;
            if (file == null)
                return Directory.Exists(localPath) ? localPath : null;
            var fileInfo = new FileInfo(localPath);
            if (fileInfo.Exists && fileInfo.Length == file.FileSize && Math.Abs((fileInfo.LastWriteTime - entry.ContentModifiedDate).TotalSeconds) < 1)
                return localPath;
            return null;
        }
    }
}

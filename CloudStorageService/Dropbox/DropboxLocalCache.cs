/*
 * Finds the local copy of a Dropbox entry by reading the desktop client's info.json, taking
 * personal.path as the sync root and mapping the entry's path parts beneath it. A file counts as
 * cached only when its size and modification time match the cloud entry; a folder only has to
 * exist. A null result means there is no info.json, no usable root, or no matching local copy.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace CloudStorageService.Dropbox
{

    /// <summary>
    /// JSON shape read from info.json; only the "personal" object is mapped.
    /// </summary>
    [DataContract]
    internal class LocalInfo
    {
        [DataMember(Name = "personal")]
        public Personal personal;
    }

    [DataContract]
    internal class Personal
    {
        /// <summary>
        /// The sync root that GetLocalPath builds local paths under.
        /// </summary>
        [DataMember(Name = "path")]
        public string path;

        [DataMember(Name = "host")]
        public string host;
    }

    /// <summary>
    /// see https://www.dropbox.com/help/4224/en
    /// </summary>
    internal static class DropboxLocalCache
    {
        /// <summary>
        /// One serializer instance is shared by every call.
        /// </summary>
        static readonly DataContractJsonSerializer LocalInfosSerializer = new DataContractJsonSerializer(typeof(LocalInfo));

        /// <summary>
        /// Local application data is checked before roaming. The entry is loaded first when needed,
        /// because GetLocalPath reads FullPath, ModifiedDate and FileSize.
        /// </summary>
        public static Task<string> GetCacheFilePath(OAuth2.OAuth2Service oauth, DropboxEntry cloudEntry)
        {
            return Task<string>.Factory.StartNewTCS((tcs) =>
            {
                string dropboxInfoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Dropbox\info.json");
                if (!System.IO.File.Exists(dropboxInfoPath))
                {
                    dropboxInfoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Dropbox\info.json");
                    if (!System.IO.File.Exists(dropboxInfoPath))
                    {
                        // we cannot detect Dropbox local cache folder.
                        tcs.SetResult(null);
                        return;
                    }
                }

                LocalInfo jsonInfos;
                using (FileStream fs = System.IO.File.OpenRead(dropboxInfoPath))
                {
                    jsonInfos = (LocalInfo)LocalInfosSerializer.ReadObject(fs);
                }

                if (jsonInfos == null || jsonInfos.personal == null || string.IsNullOrEmpty(jsonInfos.personal.path))
                {
                    // we cannot detect Dropbox local cache folder.
                    tcs.SetResult(null);
                    return;
                }

                string localSyncRootPath = jsonInfos.personal.path;
                if (cloudEntry.Loaded)
                {
                    tcs.SetResult(GetLocalPath(cloudEntry, localSyncRootPath));
                }
                else
                {
                    cloudEntry.Load().ContinueWithTCS(tcs, () => tcs.SetResult(GetLocalPath(cloudEntry, localSyncRootPath)));
                }
            });
        }

        private static string GetLocalPath(DropboxEntry cloudEntry, string localSyncRootPath)
        {
            string cacheFile = null;
            // With root D:\Sync and FullPath ["/", "Docs", "a.txt"], the loop skips index 0 and
            // gives D:\Sync\Docs\a.txt.
            string localPath = localSyncRootPath;

            // When the first path component is / , it means current user's syncroot
            for (int i = 1; i < cloudEntry.FullPath.Length; i++)
            {
                localPath = Path.Combine(localPath, cloudEntry.FullPath[i]);
            }

            if (cloudEntry is DropboxFile)
            {
                if (System.IO.File.Exists(localPath))
                {
                    // Check file size and last modify befor returning
                    FileInfo fileInfo = new FileInfo(localPath);
                    // The sizes must be equal and the times less than one second apart. For
                    // example, 10:00:00.4 and 10:00:01.2 differ by 0.8 s and still match.
                    double diffTotalSeconds = Math.Abs((fileInfo.LastWriteTime - cloudEntry.ModifiedDate).TotalSeconds);
                    if (fileInfo.Length == ((DropboxFile)cloudEntry).FileSize && diffTotalSeconds < 1)
                    {
                        cacheFile = localPath;
                    }
                }
            }
            else
            {
                if (Directory.Exists(localPath))
                {
                    cacheFile = localPath;
                }
            }

            return cacheFile;
        }

        /// <summary>
        /// Returns true if info.json exists at either location. It does not parse the file, so it
        /// can be true while GetCacheFilePath still returns null.
        /// </summary>
        public static bool DetectLocalCacheEnable()
        {
            bool result = false;

            string dropboxInfoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Dropbox\info.json");
            if (System.IO.File.Exists(dropboxInfoPath))
            {
                result = true;
            }
            else
            {
                dropboxInfoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Dropbox\info.json");
                if (System.IO.File.Exists(dropboxInfoPath))
                {
                    result = true;
                }
            }
            return result;
        }
    }
}

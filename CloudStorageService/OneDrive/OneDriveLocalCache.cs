/*
 * Finds where a cloud entry sits in the desktop client's locally synced folder. The current user's
 * registry is read (the older SkyDrive key first, then the OneDrive key) to get the sync root and
 * the settings directory. GetCacheFilePath checks that the signed-in cloud user has a settings
 * .ini there naming the same sync root. It then loads the entry's parent chain and maps the
 * entry's cloud path onto the sync root, giving null whenever a step does not match.
 */
namespace CloudStorageService.OneDrive
{
    using System;
    using System.IO;
    using System.Text;
    using Microsoft.Win32;
    using System.Threading.Tasks;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using CloudStorageService.OAuth2;

    /// <summary>
    /// Check and get the local cache path in OneDirve desktop client.
    /// </summary>
    internal static class OneDriveLocalCache
    {
        /// <summary>
        /// True when either registry location gives a sync folder. The paths it finds are thrown
        /// away.
        /// </summary>
        public static bool DetectLocalCacheEnable()
        {
            string userFolder = null;
            string personalPath = null;
            return GetClientInfo(out userFolder, out personalPath);
        }

        /// <summary>
        /// Resolves to null when no client is set up or the client belongs to another account. The
        /// parent chain has to be loaded before FetchLocalPath, because the relative path is built
        /// from Parent links.
        /// </summary>
        public static Task<string> GetCacheFilePath(OAuth2Service oauth, OneDriveEntry cloudEntry)
        {
            return Task<string>.Factory.StartNewTCS((tcs) =>
            {
                string userFolder = null;
                string personalPath = null;
                if (!GetClientInfo(out userFolder, out personalPath))
                {
                    tcs.SetResult(null);
                    return;
                }

                OneDriveAPI.User(oauth).ContinueWithTCS(tcs, (user) =>
                {
                    if (!IsClientUserMatchCloud(user, personalPath, userFolder))
                    {
                        tcs.SetResult(null);
                        return;
                    }

                    cloudEntry.LoadWithAllParent().ContinueWithTCS(tcs, () =>
                    {
                        var filePath = FetchLocalPath(userFolder, cloudEntry);
                        tcs.SetResult(filePath);
                    });
                });
            });
        }

        /// <summary>
        /// Returns true with both outputs set on success. On false the outputs may be partly
        /// filled, since userFolder from the OneDrive key is assigned before the trigger check.
        /// </summary>
        private static bool GetClientInfo(out string userFolder, out string personalPath)
        {
            userFolder = null;
            personalPath = null;

            // "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\SkyDrive"
            using (var skydriveStore = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\SkyDrive"))
            {
                if (skydriveStore != null)
                {
                    userFolder = (string)skydriveStore.GetValue(@"UserFolder");
                }
            }

            // The SkyDrive key wins when it gives a non-empty folder, and its settings live under
            // the local application data folder.
            if (!String.IsNullOrEmpty(userFolder))
            {
                // SkyDrive
                personalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            @"Microsoft\Windows\SkyDrive\settings");
                return true;
            }
            else 
            {
                // OneDrive
                using (var oneDriveStore = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive"))
                {
                    if (oneDriveStore == null)
                    {
                        return false;
                    }

                    var trigger = (string)oneDriveStore.GetValue(@"OneDriveTrigger");
                    userFolder = (string)oneDriveStore.GetValue(@"UserFolder");
                    if (String.IsNullOrEmpty(trigger) || String.IsNullOrEmpty(userFolder))
                    {
                        return false;
                    }

                    // The settings directory sits beside the trigger file. A trigger at
                    // C:\App\OneDrive.exe gives C:\App\settings\Personal.
                    personalPath = Path.Combine(Path.GetDirectoryName(trigger), @"settings\Personal");
                }

                return true;
            }
        }

        /// <summary>
        /// Matches when &lt;personalPath&gt;\&lt;user id&gt;.ini exists and its UTF-16 text
        /// contains Me personal "&lt;userFolder&gt;". For user id abc and sync folder C:\Sync, it
        /// looks in abc.ini for Me personal "C:\Sync". A null user never matches.
        /// </summary>
        private static bool IsClientUserMatchCloud(User user, string personalPath, string userFolder)
        {
            string pfnPath = null;
            if (user != null)
            {
                pfnPath = Path.Combine(personalPath, user.id + ".ini");
                if (!System.IO.File.Exists(pfnPath))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            using (var pfnStream = new StreamReader(pfnPath, Encoding.Unicode))
            {
                var content = pfnStream.ReadToEnd();
                var userFolderMark = @"Me personal ""{0}""";
                if (!content.Contains(String.Format(userFolderMark, userFolder)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A folder matches if the directory exists. A file matches only when its size equals the
        /// cloud size and either the write times differ by less than one second or the local hash
        /// equals the cloud Sha1Hash. Because || short-circuits, the hash is computed only when the
        /// times differ.
        /// </summary>
        private static string FetchLocalPath(string userFolder, OneDriveEntry cloudEntry)
        {
            var localPath = Path.Combine(userFolder, GetFullPath(cloudEntry));
            if (cloudEntry is OneDriveFile)
            {
                if (System.IO.File.Exists(localPath))
                {
                    var fileInfo = new FileInfo(localPath);
                    var diffWriteTime = Math.Abs((fileInfo.LastWriteTime - cloudEntry.ModifiedDate).TotalSeconds);
                    if (fileInfo.Length == (cloudEntry as OneDriveFile).FileSize &&
                        (diffWriteTime < 1 || (cloudEntry as OneDriveFile).Sha1Hash == GetFileSha1(localPath)))
                    {
                        return localPath;
                    }
                }
            }
            else
            {
                if (Directory.Exists(localPath))
                {
                    return localPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a backslash-separated path relative to the sync root and leaves out the root
        /// folder itself. For Root/Docs/a.txt it gives Docs\a.txt, and for the root entry an empty
        /// string.
        /// </summary>
        private static string GetFullPath(OneDriveEntry cloudEntry)
        {
            var strBld = new StringBuilder(cloudEntry.Parent != null ? cloudEntry.Name : string.Empty);
            var parent = cloudEntry.Parent;
            while (parent != null && parent.Parent != null)
            {
                strBld.Insert(0, '\\').Insert(0, parent.Name);
                parent = parent.Parent;
            }

            return strBld.ToString();
        }

        /// <summary>
        /// Returns the digest from ExternalCryptographic.SHA1 as uppercase hex with the dashes
        /// removed, or an empty string if the file cannot be read. The whole file is loaded into
        /// memory first.
        /// </summary>
        private static string GetFileSha1(string filePath)
        {
            string sha1 = string.Empty;
            try
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var byteBuf = new byte[stream.Length];
                    stream.Read(byteBuf, 0, byteBuf.Length);
                    sha1 = BitConverter.ToString(ExternalManager.ExternalCryptographic.SHA1(byteBuf)).Replace("-", null);
                }
            }
            catch
            {
                sha1 = string.Empty;
            }

            return sha1;
        }
    }
}

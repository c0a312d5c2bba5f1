/*
 * Finds the local copy of a Google Drive entry kept by the desktop sync client. A registry value
 * gives the client folder, whose user_default subfolder holds two SQLite databases: sync_config.db
 * gives the signed-in email and sync root, and snapshot.db maps cloud document ids to local file
 * names. GetCacheFilePath checks that the client's email equals the OAuth account's email, loads
 * the entry's parents and joins the matched names under the sync root. Each failed step yields a
 * null path instead of an error.
 */
using System;
using System.IO;

using Microsoft.Win32;
using System.Data.SQLite;
using CloudStorageService.OAuth2;
using System.Text;
using System.Collections.Generic;

namespace CloudStorageService.GoogleDrive
{
    static class GoogleDriveLocalCache
    {
        private const string _regPath = "Software\\Google\\Drive";

        /// <summary>
        /// Runs the same registry, file and database checks as GetCacheFilePath without contacting
        /// the service, and discards the out values.
        /// </summary>
        public static bool DetectLocalCacheEnable()
        {
            string syncConfigDB;
            string snapshotDB;
            string clientUserEmail;
            string localSyncRootPath;
            return (GetDBFiles(out syncConfigDB, out snapshotDB) &&
                GetClientInfo(syncConfigDB, out clientUserEmail, out localSyncRootPath));
        }

        /// <summary>
        /// The email and parent lookups are chained onto the same completion source. The result is
        /// null when the client is missing, the accounts differ or no matching local item exists.
        /// </summary>
        public static System.Threading.Tasks.Task<string> GetCacheFilePath(OAuth2Service oauth, GoogleDriveEntry cloudEntry)
        {
            return TaskFactoryExtension.StartNewTCS<string>(System.Threading.Tasks.Task<string>.Factory, tcs =>
            {
                string syncConfigDB;
                string snapshotDB;
                string localSyncRootPath;
                string clientUserEmail;

                if (!(GetDBFiles(out syncConfigDB, out snapshotDB) &&
                    GetClientInfo(syncConfigDB, out clientUserEmail, out localSyncRootPath)))
                {
                    tcs.SetResult(null);
                    return;
                }

                GoogleDriveAPI.GetUserEmail(null, oauth).ContinueWithTCS(tcs, cloudUserEmail =>
                {
                    // A different account in the desktop client means its files are not this
                    // entry's copies.
                    if (cloudUserEmail == null || clientUserEmail != cloudUserEmail)
                    {
                        tcs.SetResult(null);
                        return;
                    }
                    CloudFileExtension.LoadWithAllParent(cloudEntry).ContinueWithTCS(tcs, () =>
                    {
                        var fileIds = new List<string>();
                        var current = (ICloudEntry)cloudEntry;
                        // Collects ids upward and stops at the entry with no parent, which is left
                        // out because the sync root path takes its place. For example, root > A >
                        // B.txt gives [B, A], which is reversed to [A, B].
                        while (current != null && current.Parent != null)
                        {
                            fileIds.Add(current.Id);
                            current = current.Parent;
                        }
                        fileIds.Reverse();
                        var path = FetchLocalPath(fileIds, cloudEntry, snapshotDB, localSyncRootPath);
                        tcs.SetResult(path);
                    });
                });
            });
        }

        /// <summary>
        /// Both outs stay null unless the registry value Path names a folder whose user_default
        /// subfolder holds both databases.
        /// </summary>
        static private bool GetDBFiles(out string syncConfigDB, out string snapshotDB)
        {
            snapshotDB = null;
            syncConfigDB = null;
            
            string GoogleDriveFolderPath = null;
            using (var key = Registry.CurrentUser.OpenSubKey(_regPath))
            {
                if (key == null)
                {
                    return false;
                }
                else
                {
                    GoogleDriveFolderPath = (string)key.GetValue("Path");
                }

            }
            if(string.IsNullOrEmpty(GoogleDriveFolderPath))
            {
                return false;
            }

            var DBRootPath = Path.Combine(GoogleDriveFolderPath, @"user_default");
            syncConfigDB = Path.Combine(DBRootPath, "sync_config.db");
            snapshotDB = Path.Combine(DBRootPath, "snapshot.db");
            if (!System.IO.File.Exists(syncConfigDB) || !System.IO.File.Exists(snapshotDB))
            {
                return false;
            }
            return true;
        }

        

        static private bool GetClientInfo(string syncConfigDB, out string clientUserEmail, out string localSyncRootPath)
        {
            localSyncRootPath = null;
            clientUserEmail = null;
            

            using (var connection = new SQLiteConnection(string.Format("Data Source={0};Version=3;", syncConfigDB)))
            {
                connection.Open();
                using (var command = new SQLiteCommand("select entry_key, data_value from data where entry_key = 'local_sync_root_path' or entry_key = 'user_email';", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The cells are read with as string and then trimmed, so a missing or
                        // non-text cell becomes an empty string.
                        string key = (reader["entry_key"] as string ?? string.Empty).Trim();
                        string value = (reader["data_value"] as string ?? string.Empty).Trim();
                        if (key == "local_sync_root_path")
                        {
                            // Only a root stored with the \\?\ long-path prefix is accepted, and
                            // the four prefix characters are cut: \\?\D:\Drive becomes D:\Drive. A
                            // root without the prefix leaves the path null, so the check fails.
                            if (value.StartsWith(@"\\?\"))
                                localSyncRootPath = value.Substring(4);
                        }
                        else if (key == "user_email")
                        {
                            clientUserEmail = value;
                        }
                        if (localSyncRootPath != null && clientUserEmail != null)
                            break;
                    }
                }
            }


            // An empty email, or a root that was only the prefix, also counts as missing.
            if (string.IsNullOrEmpty(localSyncRootPath) || string.IsNullOrEmpty(clientUserEmail))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up all ids in one query and builds a path only when each id has a local entry. A
        /// file must also match in size and modified time, while a folder only has to exist.
        /// </summary>
        static private string FetchLocalPath(List<string> fileIds, GoogleDriveEntry googleEntry, string snapshotDB, string localSyncRootPath)
        {
            var bFile = googleEntry is GoogleDriveFile;
            if (fileIds.Count == 0)
            {
                return null;
            }

            using (var connection = new SQLiteConnection(string.Format("Data Source={0};Version=3;", snapshotDB)))
            {
                connection.Open();
                StringBuilder sb = new StringBuilder(@"select m.doc_id, le.filename from local_entry le inner join mapping m on le.inode = m.inode where m.doc_id in (");
                for (int i = 0; i < fileIds.Count; ++i)
                {
                    // Each id gets its own parameter. For two ids the text ends "in (@fileId0,
                    // @fileId1, ", and the next line cuts the trailing ", " before closing the
                    // list.
                    sb.AppendFormat("@fileId{0}, ", i);
                }
                sb.Remove(sb.Length - 2, 2).Append(");");
                using (var command = new SQLiteCommand(sb.ToString(), connection))
                {
                    for (int i = 0; i < fileIds.Count; ++i)
                    {
                        command.Parameters.Add(new SQLiteParameter("@fileId" + i, fileIds[i]));
                    }
                    
                    var docPairs = new Dictionary<string, string>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string docId = ((string)reader["doc_id"]).Trim();
                            string filename = ((string)reader["filename"]).Trim();
                            docPairs.Add(docId, filename);
                        }
                        // A count below fileIds.Count means some ancestor has no local entry, and
                        // the method falls through to null.
                        if (docPairs.Count == fileIds.Count)
                        {
                            StringBuilder localFilePath = new StringBuilder();
                            for (int i = 0; i < fileIds.Count; ++i)
                            {
                                // Names are joined in root-to-entry order with backslashes. Ids
                                // [A, B] named Work and a.txt give Work\a.txt under the sync root.
                                localFilePath.Append(docPairs[fileIds[i]]).Append('\\');
                            }
                            var fullPath = Path.Combine(localSyncRootPath, localFilePath.Remove(localFilePath.Length - 1, 1).ToString());

                            if (bFile)
                            {
                                if (System.IO.File.Exists(fullPath))
                                {
                                    var fi = new FileInfo(fullPath);
                                    // A local file counts as the same version only when its byte
                                    // count is equal and its write time is within one second of
                                    // the cloud modified date.
                                    var timeDiff = Math.Abs((fi.LastWriteTime - googleEntry.ModifiedDate).TotalSeconds);
                                    if (fi.Length == (googleEntry as GoogleDriveFile).FileSize && timeDiff < 1)
                                    {
                                        return fullPath;
                                    }
                                }
                            }
                            else
                            {
                                if (Directory.Exists(fullPath))
                                {
                                    return fullPath;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}

/*
 * Maps a SugarSync cloud entry to its copy in the locally installed SugarSync client, using the
 * client's SQLite database under LocalApplicationData. GetSyncDbAndTryGetDefaultDB only checks
 * that this database exists; DetectLocalCacheEnable reports that check, and GetCacheFilePath runs
 * it before looking anything up. FetchLocalPath reads the local path in two queries, first
 * ScFsInfo and then ScBase. It rewrites a leading GUID volume prefix to a drive root, and accepts
 * a file only when its size and timestamp match the cloud entry.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CloudStorageService.SugarSync
{
    static class SugarSyncLocalCache
    {
        public static bool DetectLocalCacheEnable()
        {
            string syncDB = null;
            string localRoot = null;
            return GetSyncDbAndTryGetDefaultDB(out syncDB, out localRoot);
        }

        public static Task<string> GetCacheFilePath(SugarSyncService oauth, SugarSyncEntry cloudEntry)
        {
            // Resolves to null when no database is found or no matching local item is found; the
            // lookup needs the entry's metadata, so an unloaded entry is loaded first.
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                string localPath = null;
                string syncDB = null;
                string localSyncRootPath = null;
                if (!GetSyncDbAndTryGetDefaultDB(out syncDB, out localSyncRootPath))
                {
                    tcs.SetResult(null);
                    return;
                }

                // The database key uses '/' where the cloud id uses ':', for example "a:b" becomes
                // "a/b".
                string fileId = cloudEntry.Id.Replace(":", "/");
                if (cloudEntry.Loaded)
                {
                    FetchLocalPath(syncDB, fileId, cloudEntry, out localPath);
                    tcs.TrySetResult(localPath);
                }
                else
                {
                    // A failed or cancelled Load is passed to tcs by ContinueWithTCS, so the
                    // lookup below runs only after a successful load.
                    cloudEntry.Load().ContinueWithTCS(tcs, () =>
                    {
                        FetchLocalPath(syncDB, fileId, cloudEntry, out localPath);
                        tcs.SetResult(localPath);
                    });
                }
            });
        }
               
        /// <summary>
        /// Returns true only if the database file exists; localSyncRootPath is always left null,
        /// and syncDB is set only on success.
        /// </summary>
        private static bool GetSyncDbAndTryGetDefaultDB(out string syncDB, out string localSyncRootPath)
        {
            syncDB = null;
            localSyncRootPath = null;

            // The result is LocalApplicationData\SugarSync\fslink.db\default_db.sqlite, so
            // fslink.db is a folder here, not the database itself.
            string dbPath = Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"SugarSync\fslink.db"),
                @"default_db.sqlite");
            if (!File.Exists(dbPath))
            {
                return false;
            }

            syncDB = dbPath;
            return true;
        }
        
        /// <summary>
        /// Returns true when the matched local file or folder exists, but for files localPath is
        /// set only when size and time also match, so a true result can still leave localPath null.
        /// </summary>
        private static bool FetchLocalPath(string dbPath, string fileId, SugarSyncEntry cloudEntry, out string localPath)
        {
            localPath = null;
            string tempPath = null;

            // The query is parameterized, so the file id is bound as data rather than spliced into
            // the SQL text.
            StringBuilder sb = new StringBuilder("select id from ScFsInfo");
            sb.Append(" where dsid = @fileId;");

            using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};Version=3;", dbPath)))
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();

                cmd.CommandText = sb.ToString();

                cmd.Parameters.Add(new SQLiteParameter("@fileId", fileId));

                string id = null;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // If several rows match, the last one read wins.
                    while (reader.Read())
                    {
                        id = reader["id"].ToString().Trim();
                    }
                }

                if (String.IsNullOrEmpty(id))
                {
                    return false;
                }

                StringBuilder sbl = new StringBuilder("select P from ScBase");
                sbl.Append(" where id = @ID;");

                cmd.CommandText = sbl.ToString();
                // The command object is reused, so the first query's parameter must be removed
                // before binding @ID.
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SQLiteParameter("@ID", id));

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tempPath = reader["P"].ToString();
                    }
                }

                // Stored paths may start with a 36-character GUID in place of a drive letter; that
                // prefix is swapped for the root of the LocalApplicationData drive.
                if (StartWithGuid(tempPath))
                {
                    string drive = Path.GetPathRoot(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

                    string gid = tempPath.Substring(0, Guid.Empty.ToString().Length);
                    // For example, "<guid>:\Docs\a.txt" becomes "C:\Docs\a.txt" when
                    // LocalApplicationData is on C:.
                    tempPath = tempPath.Replace(gid + ":\\", drive);
                }

                if (cloudEntry is SugarSyncFile)
                {
                    if (File.Exists(tempPath))
                    {
                        FileInfo fInfo = new FileInfo(tempPath);
                        // Absolute difference in seconds, so the check passes whether the local
                        // copy is slightly older or slightly newer.
                        double diffSecond = Math.Abs((fInfo.LastWriteTime - cloudEntry.ModifiedDate).TotalSeconds);
                        // Both checks must pass: with sizes 1,024 and 1,024 and timestamps 0.4 s
                        // apart the path is used, but a 1.2 s gap leaves localPath null.
                        if (fInfo.Length == (cloudEntry as SugarSyncFile).FileSize && diffSecond < 1)
                        {
                            localPath = tempPath;
                        }
                        return true;
                    }
                }
                else
                {
                    // Folders have no size or timestamp check; existence alone is enough.
                    if (Directory.Exists(tempPath))
                    {
                        localPath = tempPath;
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool StartWithGuid(string path)
        {
            // Guid.Empty.ToString() gives the 36-character hyphenated form, so shorter paths
            // cannot carry the prefix.
            if (path == null || path.Length < Guid.Empty.ToString().Length)
            {
                return false;
            }
            string subGuid = path.Substring(0, Guid.Empty.ToString().Length);
            // A parse failure in the Guid constructor is the normal "not a GUID" case and is
            // turned into false.
            try
            {
                Guid g = new Guid(subGuid);
                if (g != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}

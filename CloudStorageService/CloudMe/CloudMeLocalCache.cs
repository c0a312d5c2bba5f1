/*
 * Finds a local copy of a CloudMe entry by reading the SQLite cache.db kept by the CloudMe Sync
 * client under LocalApplicationData. The database is read in place; if SQLite reports it busy or
 * locked, a copy under 50 MiB is made next to it and read instead, then deleted. GetCacheFilePath
 * checks that the cached user id matches the signed-in account and loads the entry's ancestor
 * chain. It then builds the entry's name path and queries the sync tables to map the entry onto a
 * folder under the local sync root. A path is returned only if the local file matches size and
 * timestamp or the local directory exists; every failed step yields null.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CloudStorageService.CloudMe
{
    internal static class CloudMeLocalCache
    {
        /// <summary>
        /// Holds one candidate row from the first lookup: the root folder id and the name of the
        /// entry's containing folder.
        /// </summary>
        private class CloudMeItem
        {
            public string parentId;
            public string parentName;
        }

        //
        // summary:
        //      maxium acceptable(creatable) db file size
        const long MAX_COPIED_DB_SIZE = 52428800;

        //
        // summary:
        //      sub path name (after a prefix unique to each copy) within cloudme sync local application tmp directory
        const string COPIED_SYNC_DB_NAME = "sync_wz_copy.db";

        /// <summary>
        /// Returns true when the database yields both a sync root and a user id, or when a locked
        /// database was copied. In the copy case the copy is not read before it is deleted.
        /// </summary>
        public static bool DetectLocalCacheEnable()
        {
            string syncDB = null, localSyncRootPath = null, userId = null;
            bool isCopiedSyncDB = false;
            
            bool enabled = GetSyncDbAndTryGetSyncfolderAndUser(out syncDB, out isCopiedSyncDB, out localSyncRootPath, out userId);
            if(isCopiedSyncDB)
                System.IO.File.Delete(syncDB);
            return enabled;
        }

        /// <summary>
        /// Completes with null when the database is unusable, the user differs, or no matching
        /// local item exists; otherwise completes with the local path.
        /// </summary>
        public static Task<string> GetCacheFilePath(CloudMeService service, CloudMeEntry cloudMeEntry)
        {
            return Task<string>.Factory.StartNewTCS(tcs =>
            {
                string syncDB = null, localSyncRootPath = null, userId = null;
                bool isCopiedSyncDB = false;

                if(!GetSyncDbAndTryGetSyncfolderAndUser(out syncDB, out isCopiedSyncDB, out localSyncRootPath, out userId))
                {
                    tcs.SetResult(null);
                    return;
                }
                if(isCopiedSyncDB)
                {
                    // the copy is deleted however the lookup ends
                    tcs.Task.ContinueWith(task => System.IO.File.Delete(syncDB), TaskContinuationOptions.ExecuteSynchronously);
                    // When a copy was made, the root and user were not read from the locked
                    // original, so they are read from the copy here.
                    if(!GetSyncfolderAndUser(syncDB, out localSyncRootPath, out userId))
                    {
                        tcs.SetResult(null);
                        return;
                    }
                }

                // A null or different user id means the cache belongs to another account, so it is
                // not used.
                CloudMeAPI.GetUserInfo(service).ContinueWithTCS(tcs, userStatus =>
                {
                    if(userStatus.body.user.userId == null || userStatus.body.user.userId != userId)
                    {
                        tcs.SetResult(null);
                        return;
                    }

                    // Walks Parent links upward, stopping at the entry whose Parent is null, then
                    // reverses the list. Example: top, then A, B and the entry C gives
                    // ["A","B","C"].
                    cloudMeEntry.LoadWithAllParent().ContinueWithTCS(tcs, () =>
                    {
                        List<string> entryNames = new();
                        ICloudEntry tmpEntry = cloudMeEntry;
                        while(tmpEntry != null && tmpEntry.Parent != null)
                        {
                            entryNames.Add(tmpEntry.Name);
                            tmpEntry = tmpEntry.Parent;
                        }
                        entryNames.Reverse();

                        string localPath = null;
                        FetchLocalEntryPath(syncDB, entryNames, cloudMeEntry, out localPath);
                        
                        if(isCopiedSyncDB)
                        {
                            // Forces finalization so any SQLite connection handles still pending
                            // release the file before the copy is deleted.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();

                            System.IO.File.Delete(syncDB);
                        }

                        tcs.SetResult(localPath);
                    });
                });
            });
        }

        //
        // summary:
        //      get usable sync db cache file
        //      might create a copied cache file. 
        // 
        private static bool GetSyncDbAndTryGetSyncfolderAndUser(out string syncDB, out bool isCopiedSyncDB, out string localSyncRootPath, out string userId)
        {
            syncDB = null;
            isCopiedSyncDB = false;

            localSyncRootPath = null;
            userId = null;

            // The client's data lives in "CloudMe\Sync" under LocalApplicationData, with the
            // database named cache.db.
            string cloudMeAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudMe\\Sync");
            string origSyncDB = Path.Combine(cloudMeAppData, "cache.db");

            if(!System.IO.File.Exists(origSyncDB))
                return false;

            try
            {
                // The original is used only if it yields both a non-empty sync root and a user id.
                if(GetSyncfolderAndUser(origSyncDB, out localSyncRootPath, out userId))
                {
                    syncDB = origSyncDB;
                    return true;
                }
            }
            catch(SQLiteException e)
            {
                // if sqlite busy, copy the whole db file.
                if(e.ResultCode == SQLiteErrorCode.Busy || e.ResultCode == SQLiteErrorCode.Locked)
                {
                    // Only Busy and Locked lead to a copy; other SQLite errors propagate, and an
                    // oversized file returns false.
                    FileInfo file = new(origSyncDB);
                    // just try max limited length to make a copy. 
                    if(file.Length < MAX_COPIED_DB_SIZE)
                    {
                        // A GUID in "N" format (32 hex digits) keeps each copy's name unique
                        // within the Sync directory; an existing file of that name is overwritten.
                        string tmpCopiedSyncDB = Path.Combine(cloudMeAppData, Guid.NewGuid().ToString("N") + "_" + COPIED_SYNC_DB_NAME);
                        System.IO.File.Copy(origSyncDB, tmpCopiedSyncDB, true);

                        syncDB = tmpCopiedSyncDB;
                        isCopiedSyncDB = true;

                        return true;
                    }
                }
            }

            return false;
        }

        //
        // return 
        //      sync root local path
        private static bool GetSyncfolderAndUser(string dbPath, out string localSyncRootPath, out string userId)
        {
            localSyncRootPath = null;
            userId = null;

            using(SQLiteConnection cnn = new(String.Format("Data Source={0};Version=3;", dbPath)))
            {
                using(SQLiteCommand sqliteCommand = cnn.CreateCommand())
                {
                    cnn.Open();

                    sqliteCommand.CommandText = "select name, local_path from syncfolder_table where name = 'CloudMe';";
                    // A one-second timeout makes a busy database fail quickly into the copy path.
                    sqliteCommand.CommandTimeout = 1;
                    using(SQLiteDataReader reader = sqliteCommand.ExecuteReader())
                    {
                        // If several rows match, the last one read wins; the name is compared
                        // after trimming.
                        while(reader.Read())
                        {
                            string readName = (reader["name"] as string ?? string.Empty).Trim();
                            string readPath = reader["local_path"] as string ?? string.Empty;
                            readPath = readPath.Trim();

                            if(readName == "CloudMe")
                                localSyncRootPath = readPath;
                        }
                    }

                    sqliteCommand.CommandText = "select user_id from user_table;";
                    sqliteCommand.CommandTimeout = 1;
                    using(SQLiteDataReader reader = sqliteCommand.ExecuteReader())
                    {
                        // Every row overwrites userId, so the last user row in the table is used.
                        while(reader.Read())
                        {
                            string readUserId = reader["user_id"].ToString() ?? string.Empty;
                            readUserId = readUserId.Trim();

                            userId = readUserId;
                        }
                    }
                }
            }
            if(string.IsNullOrEmpty(localSyncRootPath) || string.IsNullOrEmpty(userId))
                return false;

            return true;
        }

        /// <summary>
        /// Runs two queries. The first finds the folder containing the entry and that folder's
        /// root_folder_id. The second resolves that root to a local sync path, then appends names
        /// to reach the entry.
        /// </summary>
        private static bool FetchLocalEntryPath(string dbPath, List<string> entryNames, CloudMeEntry entry, out string localPath)
        {
            bool isFileQuery = false;
            if(entry is CloudMeFile)
                isFileQuery = true;

            StringBuilder sqlBuilder = new();
            localPath = null;

            // For a file, the document row leads to its containing folder row. For a folder, the
            // table is self-joined: m1 is the entry's own row and m2 is its parent's row.
            if(isFileQuery)
            {
                sqlBuilder = new StringBuilder("select m.name, m.root_folder_id " +
                                        "from syncfolder_document_table li inner join syncfolder_folder_table m on li.folder_id = m.child_folder_id");
                sqlBuilder.Append(" where li.document_id = @entryId;");
            }
            else
            {
                sqlBuilder = new StringBuilder("select m2.name, m1.root_folder_id " +
                                        "from syncfolder_folder_table m1, syncfolder_folder_table m2");
                sqlBuilder.Append(" where m1.child_folder_id = @entryId and m1.folder_id = m2.child_folder_id;");
            }

            List<CloudMeItem> finderEntity = new();
            using(SQLiteConnection cnn = new(String.Format("Data Source={0};Version=3;", dbPath)))
            {
                using(SQLiteCommand sqlCommand = cnn.CreateCommand())
                {
                    cnn.Open();

                    sqlCommand.CommandText = sqlBuilder.ToString();
                    // Queries by the last colon segment of the entry id, which is the server id.
                    sqlCommand.Parameters.Add(new SQLiteParameter("@entryId", ExtractId(entry.Id)));
                    using(SQLiteDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while(reader.Read())
                        {
                            CloudMeItem item = new();
                            item.parentId = reader["root_folder_id"].ToString().Trim();
                            item.parentName = reader["name"].ToString().Trim();

                            // Keeps only rows whose folder name equals the entry's parent name,
                            // which narrows out same-id rows under other parents.
                            if(item.parentName == entry.Parent.Name)
                                finderEntity.Add(item);
                        }
                    }

                    // Zero or several candidates leave localPath null and return false.
                    if(finderEntity.Count != 1)
                        return false;

                    // we find the first one, only because there should be only one, extremly rare to be two or more.
                    StringBuilder selectLocalParentBuilder =
                            new("select m.name, m.local_path from syncfolder_folder_table li inner join syncfolder_table m on li.root_folder_id = m.folder_id");
                    // Looks up the sync root entry for the candidate's root folder, matched by
                    // both root id and parent name, to get its local_path.
                    selectLocalParentBuilder.Append(" where (li.root_folder_id = @parentId and li.name = @parentName);");
                    sqlCommand.CommandText = selectLocalParentBuilder.ToString();
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.Add(new SQLiteParameter("@parentId", finderEntity[0].parentId));
                    sqlCommand.Parameters.Add(new SQLiteParameter("@parentName", finderEntity[0].parentName));

                    string readName = null;
                    string readPath = null;
                    using(SQLiteDataReader reader = sqlCommand.ExecuteReader())
                    {
                        while(reader.Read())
                        {
                            readName = reader["name"].ToString().Trim();
                            readPath = reader["local_path"].ToString().Trim();
                        }
                    }

                    string ret = null;
                    if(readName == entry.Parent.Name) // means this cloudEntry is a root folder, parent is in sync base directory
                    {
                        ret = readPath + "\\" + entry.Name;
                    }
                    else
                    {
                        ret = readPath;

                        // root folder only have one parent layer but it may contains several sub layers
                        // so here we loop from the root folder.
                        string[] ids = entry.Id.Split(':');
                        int idIndex = new List<string>(ids).FindIndex(id => id == finderEntity[0].parentId);
                        for(int nameIndex = idIndex; nameIndex < Math.Min(entryNames.Count, ids.Length); ++nameIndex)
                        {
                            ret = ret + "\\" + entryNames[nameIndex];
                        }
                    }

                    if(isFileQuery)
                    {
                        if(System.IO.File.Exists(ret))
                        {
                            FileInfo localInfo = new(ret);
                            // A local file counts only if its length equals FileSize exactly and
                            // its last write time is within one second of ModifiedDate; otherwise
                            // it is treated as out of date.
                            double ts = Math.Abs((localInfo.LastWriteTime - entry.ModifiedDate).TotalSeconds);
                            if(localInfo.Length == (entry as CloudMeFile).FileSize && ts < 1.0)
                            {
                                localPath = ret;
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // Folders need no content check; only the directory's existence is tested.
                        if(Directory.Exists(ret))
                        {
                            localPath = ret;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the segment after the last colon, e.g. "r:a:b" gives "b"; an id without a colon
        /// is returned whole.
        /// </summary>
        private static string ExtractId(string id)
        {
            if(id.LastIndexOf(':') == -1)
                return id;
            return id.Substring(id.LastIndexOf(':') + 1);
        }
    }
}

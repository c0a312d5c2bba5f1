// Stand-in for MediaFire's API 1.5 (www.mediafire.com/api/1.5) and its direct download links: session tokens from
// email, password and the application's SHA-1 signature; files and folders on a FileTree per account; simple,
// instant and resumable uploads with poll_upload; errors as MediaFire's envelopes with its codes and messages.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudServer
{
    public class MediaFireAccount
    {
        public string Email, Password, DisplayName;
        public bool Premium;
        public long StorageLimit;
        public readonly FileTree Tree = new FileTree("myfiles", "myfiles", MediaFireServer.NewKey);
    }

    public class MediaFireServer : Provider
    {
        public const int ChunkSize = 100;              // entries per folder/get_content chunk
        public const long UnitSize = 1 << 20;          // bytes per resumable upload unit
        public const long MaxChunkFileSize = 20L << 30, MaxTotalFileSize = 100L << 30;
        public TimeSpan Verifying = TimeSpan.Zero;     // how long poll_upload reports a file just uploaded as still being verified

        class Error : Exception
        {
            public readonly int Code;
            public Error(int code) { Code = code; }
        }

        static readonly Dictionary<int, string> Messages = new Dictionary<int, string>
        {
            { 104, "Session Token is missing" }, { 105, "The supplied Session Token is expired or invalid" },
            { 107, "The Credentials you entered are invalid" }, { 110, "Unknown or Invalid QuickKey" },
            { 112, "Unknown or Invalid FolderKey" }, { 118, "The File Name specified is invalid" },
            { 127, "The signature you specified is invalid" }, { 129, "One or more parameters for this request are invalid" },
            { 185, "The specified Folder Name is invalid" },
        };

        class Resumable
        {
            public string Key;
            public byte[][] Units;
        }

        // application id -> API key; the client's ServiceFactory names this application
        readonly Dictionary<string, string> _applications = new Dictionary<string, string> { { "YOUR_APPLICATION_ID", "YOUR_API_KEY" } };
        static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(10);

        readonly Dictionary<string, MediaFireAccount> _accounts = new Dictionary<string, MediaFireAccount>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Tuple<MediaFireAccount, DateTime>> _sessions = new Dictionary<string, Tuple<MediaFireAccount, DateTime>>();
        readonly Dictionary<string, Node> _uploads = new Dictionary<string, Node>();       // upload key -> uploaded file
        readonly Dictionary<string, Resumable> _resumables = new Dictionary<string, Resumable>();
        readonly Dictionary<string, Node> _links = new Dictionary<string, Node>();         // direct download key -> file

        public override string[] Hosts { get { return new[] { "www.mediafire.com", "download.mediafire.com" }; } }

        public static string NewKey()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 13);
        }

        public MediaFireAccount AddAccount(string email, string password, bool premium = false)
        {
            return _accounts[email] = new MediaFireAccount
            {
                Email = email, Password = password, DisplayName = email.Split('@')[0], Premium = premium,
                StorageLimit = premium ? 1L << 40 : 10L << 30,
            };
        }

        public void ExpireSessionTokens()
        {
            foreach (var token in _sessions.Keys.ToList())
                _sessions[token] = Tuple.Create(_sessions[token].Item1, DateTime.MinValue);
        }

        public override void Handle(Request request, Response response)
        {
            if (request.Host != "www.mediafire.com")
            {
                Download(request, response);
                return;
            }
            var match = Regex.Match(request.Path, @"^/api/1\.5/(\w+/\w+)\.php$");
            if (!match.Success)
            {
                response.Text("Not found", status: 404);
                return;
            }
            string action = match.Groups[1].Value;
            try
            {
                if (action == "user/get_session_token")
                    Ok(response, action, new { session_token = SignIn(request.Query) });
                else
                    Route(action, request, response, Session(request.Query["session_token"]));
            }
            catch (Error e)
            {
                response.Json(new { response = new { action, result = "Error", error = e.Code, message = Messages[e.Code], current_api_version = "1.5" } }, 403);
            }
        }

        string SignIn(NameValueCollection q)
        {
            string email = q["email"], password = q["password"], app = q["application_id"] ?? "", apiKey;
            if (!_applications.TryGetValue(app, out apiKey) || !string.Equals(q["signature"], Hex(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(email + password + app + apiKey))), StringComparison.OrdinalIgnoreCase))
                throw new Error(127);
            MediaFireAccount account;
            if (email == null || !_accounts.TryGetValue(email, out account) || account.Password != password)
                throw new Error(107);
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            _sessions[token] = Tuple.Create(account, DateTime.UtcNow + SessionLifetime);
            return token;
        }

        MediaFireAccount Session(string token)
        {
            Tuple<MediaFireAccount, DateTime> session;
            if (string.IsNullOrEmpty(token))
                throw new Error(104);
            if (!_sessions.TryGetValue(token, out session) || session.Item2 <= DateTime.UtcNow)
                throw new Error(105);
            return session.Item1;
        }

        void Route(string action, Request request, Response response, MediaFireAccount a)
        {
            var q = request.Query;
            var tree = a.Tree;
            switch (action)
            {
                case "system/get_limits":
                    Ok(response, action, new { limits = new { max_chunk_filesize = MaxChunkFileSize, max_total_filesize = MaxTotalFileSize } });
                    return;
                case "user/get_info":
                    long used = tree.Descendants(tree.Root).Sum(n => n.Size);
                    Ok(response, action, new
                    {
                        user_info = new
                        {
                            email = a.Email, display_name = a.DisplayName, first_name = a.DisplayName, last_name = "", location = "",
                            premium = a.Premium ? "Yes" : "No", validated = "yes", used_storage_size = used, base_storage = a.StorageLimit,
                            bonus_storage = 0, storage_limit = a.StorageLimit, storage_limit_exceeded = used > a.StorageLimit ? "yes" : "no",
                        }
                    });
                    return;
                case "file/get_info":
                    Ok(response, action, new { file_info = FileInfo(File(a, q["quick_key"])) });
                    return;
                case "folder/get_info":
                    Ok(response, action, new { folder_info = FolderInfo(Folder(a, q["folder_key"])) });
                    return;
                case "file/update":
                    Rename(tree, File(a, q["quick_key"]), q["filename"], 118);
                    break;
                case "folder/update":
                    Rename(tree, Folder(a, q["folder_key"]), q["foldername"], 185);
                    break;
                case "file/move":
                    MoveTo(tree, File(a, q["quick_key"]), Folder(a, q["folder_key"]));
                    break;
                case "folder/move":
                    MoveTo(tree, Folder(a, q["folder_key_src"]), Folder(a, q["folder_key_dst"]));
                    break;
                case "file/delete":
                    tree.MoveToTrash(File(a, q["quick_key"]));
                    break;
                case "folder/delete":
                    tree.MoveToTrash(Folder(a, q["folder_key"]));
                    break;
                case "folder/create":
                    var parent = Folder(a, q["parent_key"]);
                    var folder = tree.Add(parent, ValidName(q["foldername"], 185), true);
                    Ok(response, action, new { folder_key = folder.Id, name = folder.Name, created = Date(folder.Created), parent_folderkey = parent.Id });
                    return;
                case "folder/get_content":
                    Content(response, action, a, Folder(a, q["folder_key"]), q["content_type"] == "files", int.Parse(q["chunk"] ?? "1"));
                    return;
                case "folder/search":
                    if (string.IsNullOrEmpty(q["search_text"]))
                        throw new Error(129);
                    var results = tree.Descendants(Folder(a, q["folder_key"]))
                        .Where(n => n.Name.IndexOf(q["search_text"], StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(n => n.IsFolder ? (object)new { type = "folder", folderkey = n.Id, name = n.Name, created = Date(n.Created), parent_folderkey = n.Parent.Id }
                            : new { type = "file", quickkey = n.Id, filename = n.Name, created = Date(n.Created), size = n.Size, parent_folderkey = n.Parent.Id }).ToList();
                    Ok(response, action, new { results, results_count = results.Count });
                    return;
                case "file/get_links":
                    Ok(response, action, new { links = new[] { Links(a, q["quick_key"]) } });
                    return;
                case "upload/simple":
                case "upload/update":
                case "upload/upload":
                    Upload(action, request, response, a);
                    return;
                case "upload/check":
                    Check(response, action, a, Folder(a, q["folder_key"]), q["filename"], q["hash"], long.Parse(q["size"]));
                    return;
                case "upload/resumable":
                    UploadUnit(action, request, response, a);
                    return;
                case "upload/instant":
                    Instant(response, action, a, q);
                    return;
                case "upload/poll_upload":
                    Node uploaded;
                    if (_uploads.TryGetValue(q["key"] ?? "", out uploaded) && DateTime.UtcNow - uploaded.Modified < Verifying)
                        Ok(response, action, new { doupload = new { result = 0, status = 6, description = "Verifying File" } });
                    else if (uploaded != null)
                        Ok(response, action, new { doupload = new { result = 0, status = 99, description = "No more requests for this key", quickkey = uploaded.Id, filename = uploaded.Name, size = uploaded.Size, created = Date(uploaded.Created) } });
                    else
                        Ok(response, action, new { doupload = new { result = -80, description = "Upload Key not found" } });
                    return;
                default:
                    response.Text("Unknown API " + action, status: 404);
                    return;
            }
            Ok(response, action, null);
        }

        static void Ok(Response response, string action, object fields)
        {
            var body = new Dictionary<string, object> { { "action", action }, { "result", "Success" }, { "current_api_version", "1.5" } };
            if (fields != null)
                foreach (var property in fields.GetType().GetProperties())
                    body[property.Name] = property.GetValue(fields);
            response.Json(new { response = body });
        }

        static string Date(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(bytes));
        }

        static object FileInfo(Node n)
        {
            // The downloads count is a fixed 0 in this stub, whereas MediaFire's file/get_info
            // reports how often the file has been downloaded.
            return new { quickkey = n.Id, filename = n.Name, created = Date(n.Created), size = n.Size, hash = Sha256(n.Content), parent_folderkey = n.Parent.Id, downloads = 0 };
        }

        static object FolderInfo(Node n)
        {
            return new { folderkey = n.Id, name = n.Name, created = Date(n.Created), parent_folderkey = n.Parent == null ? "" : n.Parent.Id };
        }

        static Node File(MediaFireAccount a, string key)
        {
            var node = a.Tree.Get(key);
            if (node == null || node.IsFolder)
                throw new Error(110);
            return node;
        }

        static Node Folder(MediaFireAccount a, string key)
        {
            var node = a.Tree.Get(string.IsNullOrEmpty(key) ? a.Tree.Root.Id : key);
            if (node == null || !node.IsFolder)
                throw new Error(112);
            return node;
        }

        static string ValidName(string name, int error)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new Error(error);
            return name;
        }

        static void Rename(FileTree tree, Node node, string name, int error)
        {
            if (name != null)
                tree.Move(node, node.Parent, ValidName(name, error));
        }

        // a deleted entry moved to a folder comes back from the trash
        static void MoveTo(FileTree tree, Node node, Node folder)
        {
            node.Trashed = false;
            tree.Move(node, folder);
        }

        static void Content(Response response, string action, MediaFireAccount a, Node folder, bool files, int chunk)
        {
            var entries = a.Tree.ChildrenOf(folder).Where(n => n.IsFolder != files).ToList();
            var content = new Dictionary<string, object>
            {
                { "chunk_size", ChunkSize }, { "content_type", files ? "files" : "folders" }, { "chunk_number", chunk },
                { "folderkey", folder.Id }, { "more_chunks", entries.Count > chunk * ChunkSize ? "yes" : "no" },
            };
            content[files ? "files" : "folders"] = entries.Skip((chunk - 1) * ChunkSize).Take(ChunkSize).Select(files ? (Func<Node, object>)FileInfo : FolderInfo).ToList();
            Ok(response, action, new { folder_content = content });
        }

        object Links(MediaFireAccount a, string key)
        {
            var node = a.Tree.Get(key);
            if (node == null || node.IsFolder)
                return new { quickkey = key, error = "Invalid QuickKey" };
            string direct;
            if (!node.Extra.TryGetValue("direct", out direct))
                _links[node.Extra["direct"] = direct = NewKey()] = node;
            string name = Uri.EscapeDataString(node.Name);
            return new
            {
                quickkey = node.Id, normal_download = "https://www.mediafire.com/file/" + node.Id + "/" + name + "/file",
                direct_download = "https://download.mediafire.com/" + direct + "/" + node.Id + "/" + name,
            };
        }

        // GET https://download.mediafire.com/<direct key>/<quickkey>/<name>, whole or a Range
        void Download(Request request, Response response)
        {
            var parts = request.Path.Split('/');
            Node node;
            if (parts.Length < 3 || !_links.TryGetValue(parts[1], out node) || node.Id != parts[2])
            {
                response.Text("Not found", status: 404);
                return;
            }
            response.Content(request, node.Content);
        }

        void Uploaded(Response response, string action, Node node, string key = null)
        {
            _uploads[key = key ?? NewKey()] = node;
            Ok(response, action, new { doupload = new { result = 0, key } });
        }

        static void Failed(Response response, string action, string description)
        {
            Ok(response, action, new { doupload = new { result = -32, description } });
        }

        // simple: a new file in folder_key; update: the file quick_key; upload (the older API): quickkey, else uploadkey's folder
        void Upload(string action, Request request, Response response, MediaFireAccount a)
        {
            var q = request.Query;
            if (request.Body.LongLength != long.Parse(request.Header("x-filesize") ?? "-1"))
            {
                Failed(response, action, "The file size does not match x-filesize");
                return;
            }
            string quickKey = q["quick_key"] ?? q["quickkey"];
            Node node;
            if (action == "upload/update" || action == "upload/upload" && !string.IsNullOrEmpty(quickKey))
            {
                if (a.Tree.Get(quickKey) == null)
                {
                    Ok(response, action, new { doupload = new { result = -203, description = "Invalid quickkey or file does not belong to session user" } });
                    return;
                }
                a.Tree.Write(node = File(a, quickKey), request.Body);
            }
            else
                node = a.Tree.Add(Folder(a, q["folder_key"] ?? q["uploadkey"]), ValidName(Uri.UnescapeDataString(request.Header("x-filename") ?? ""), 118), false, request.Body);
            Uploaded(response, action, node);
        }

        IEnumerable<Node> WithContent(MediaFireAccount a, string hash, long size)
        {
            return a.Tree.Descendants(a.Tree.Root).Where(n => !n.IsFolder && n.Size == size && Sha256(n.Content) == hash);
        }

        Resumable ResumableOf(MediaFireAccount a, Node folder, string hash, long size)
        {
            string id = a.Email + "|" + folder.Id + "|" + hash + "|" + size;
            Resumable state;
            if (!_resumables.TryGetValue(id, out state))
                _resumables[id] = state = new Resumable { Key = NewKey(), Units = new byte[Math.Max(1, (size + UnitSize - 1) / UnitSize)][] };
            return state;
        }

        void Check(Response response, string action, MediaFireAccount a, Node folder, string name, string hash, long size)
        {
            var same = WithContent(a, hash, size).ToList();
            var existing = a.Tree.Child(folder, name);
            var state = ResumableOf(a, folder, hash, size);
            var words = new int[(state.Units.Length + 15) / 16];
            for (int i = 0; i < state.Units.Length; i++)
                if (state.Units[i] != null)
                    words[i / 16] |= 1 << (i % 16);
            // In this stub, all_units_ready is a fixed "no" even when every unit is already
            // present, and hash_exists only searches this account, so it always equals in_account.
            // In MediaFire, all_units_ready becomes "yes" once all units are uploaded, and
            // hash_exists reflects content anywhere on the service.
            Ok(response, action, new
            {
                hash_exists = same.Any() ? "yes" : "no", in_account = same.Any() ? "yes" : "no",
                in_folder = same.Any(n => n.Parent == folder) ? "yes" : "no", file_exists = existing != null ? "yes" : "no",
                duplicate_quickkey = existing != null && !existing.IsFolder ? existing.Id : null,
                resumable_upload = new
                {
                    all_units_ready = "no", number_of_units = state.Units.Length, unit_size = UnitSize, upload_key = state.Key,
                    bitmap = new { count = words.Length, words },
                },
            });
        }

        // one unit of a resumable upload; the last one missing makes the file (new in folder_key, or the content of quick_key)
        void UploadUnit(string action, Request request, Response response, MediaFireAccount a)
        {
            var folder = Folder(a, request.Query["folder_key"]);
            string hash = request.Header("x-filehash");
            long size = long.Parse(request.Header("x-filesize"));
            int unit = int.Parse(request.Header("x-unit-id"));
            var state = ResumableOf(a, folder, hash, size);
            if (unit < 0 || unit >= state.Units.Length || request.Body.LongLength != long.Parse(request.Header("x-unit-size")) || Sha256(request.Body) != request.Header("x-unit-hash"))
            {
                Failed(response, action, "The unit does not match its id, size or hash");
                return;
            }
            state.Units[unit] = request.Body;
            if (state.Units.Any(u => u == null))
            {
                Ok(response, action, new { doupload = new { result = 0, key = state.Key } });
                return;
            }
            _resumables.Remove(a.Email + "|" + folder.Id + "|" + hash + "|" + size);
            var content = state.Units.SelectMany(u => u).ToArray();
            if (content.LongLength != size || Sha256(content) != hash)
            {
                Failed(response, action, "The file does not match its size or hash");
                return;
            }
            string quickKey = request.Query["quick_key"];
            Node node;
            if (string.IsNullOrEmpty(quickKey))
                node = a.Tree.Add(folder, ValidName(Uri.UnescapeDataString(request.Header("x-filename") ?? ""), 118), false, content);
            else
                a.Tree.Write(node = File(a, quickKey), content);
            Uploaded(response, action, node, state.Key);
        }

        // a file whose content the account already holds (by hash and size): a new file, or the content of quickkey
        void Instant(Response response, string action, MediaFireAccount a, NameValueCollection q)
        {
            var folder = Folder(a, q["folder_key"]);
            var source = WithContent(a, q["hash"], long.Parse(q["size"])).FirstOrDefault();
            if (source == null)
                throw new Error(129);
            string name = ValidName(q["filename"], 118);
            var node = string.IsNullOrEmpty(q["quickkey"]) ? q["action_on_duplicate"] == "replace" ? a.Tree.Child(folder, name) : null : File(a, q["quickkey"]);
            if (node == null || node.IsFolder)
                node = a.Tree.Add(folder, name, false, (byte[])source.Content.Clone());
            else
                a.Tree.Write(node, (byte[])source.Content.Clone());
            Ok(response, action, new { quickkey = node.Id, filename = node.Name });
        }
    }
}

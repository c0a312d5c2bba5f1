// Stand-in for Dropbox: its OAuth 2 endpoints and API v2 (api.dropboxapi.com RPC with JSON bodies, content.dropboxapi.com
// with the Dropbox-API-Arg header) on an in-memory file tree with Dropbox ids and paths, revisions and a trash for restore.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace CloudServer
{
    public class DropboxServer : Provider
    {
        public const int PageSize = 10;   // entries a list_folder or search page holds

        public readonly OAuth2StandIn OAuth = new OAuth2StandIn();
        public readonly FileTree Tree;
        public string AccountId = "dbid:AAH4f99T0taONIb-OurWxbNQ6ywGRopQngc", DisplayName = "Dropbox User", Email = "user@dropbox.example", Country = "US";
        public long Allocated = 2L << 30;
        public int RateLimited;   // the next API calls are refused with 429 and Retry-After, as when an app sends too many
        public int Failing;       // the next API calls fail with 500, as when an error occurs on Dropbox's servers
        public long TeamUsedByOthers = -1;   // a team member's account: the space the team's other members use (-1: an individual account)

        readonly Dictionary<string, Tuple<Node, byte[]>> _revisions = new Dictionary<string, Tuple<Node, byte[]>>();
        readonly Dictionary<string, List<object>> _cursors = new Dictionary<string, List<object>>();
        readonly Dictionary<string, MemoryStream> _sessions = new Dictionary<string, MemoryStream>();
        int _ids, _revs;

        public DropboxServer()
        {
            Tree = new FileTree("", "", () => "id:a4ayc_80_OEAAAAAAA" + ++_ids);
        }

        public override string[] Hosts => new[] { "www.dropbox.com", "api.dropbox.com", "api.dropboxapi.com", "content.dropboxapi.com" };

        class DropboxError : Exception
        {
            public readonly int Status;
            public DropboxError(string summary, int status = 409) : base(summary) { Status = status; }
        }

        public override void Handle(Request request, Response response)
        {
            if (request.Host == "www.dropbox.com" && request.Path == "/oauth2/authorize")
                OAuth.Authorize(request, response);
            else if (request.Host == "api.dropbox.com" && request.Path == "/oauth2/token")
                OAuth.Token(request, response);
            else if (request.Host.EndsWith("dropboxapi.com") && !OAuth.Authorized(request))
                Error(response, new DropboxError("invalid_access_token/..", 401));
            else if (request.Host.EndsWith("dropboxapi.com") && RateLimited > 0)
            {
                RateLimited--;
                response.Headers["Retry-After"] = "1";
                Error(response, new DropboxError("too_many_requests/..", 429));
            }
            else if (request.Host.EndsWith("dropboxapi.com") && Failing > 0)
            {
                Failing--;
                response.Text("Internal Server Error", status: 500);
            }
            else
            {
                try
                {
                    if (request.Host == "content.dropboxapi.com")
                        Content(request, response, Arg(request));
                    else if (request.Host == "api.dropboxapi.com")
                        response.Json(Rpc(request.Path, request.Json));
                    else
                        response.Text("Unknown API function", status: 404);
                }
                catch (DropboxError e)
                {
                    Error(response, e);
                }
            }
        }

        static void Error(Response response, DropboxError e)
        {
            response.Json(new Dictionary<string, object> { { "error_summary", e.Message }, { "error", new Dictionary<string, object> { { ".tag", e.Message.Split('/')[0] } } } }, e.Status);
        }

        static Dictionary<string, object> Arg(Request request)
        {
            string arg = request.Header("Dropbox-API-Arg") ?? request.Query["arg"];
            return arg == null ? new Dictionary<string, object>() : (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(arg);
        }

        static string Str(Dictionary<string, object> json, string name)
        {
            object value;
            return json.TryGetValue(name, out value) ? value as string : null;
        }

        object Rpc(string path, Dictionary<string, object> json)
        {
            switch (path)
            {
                case "/2/users/get_current_account":
                    return new Dictionary<string, object>
                    {
                        { "account_id", AccountId }, { "email", Email }, { "country", Country }, { "referral_link", "https://db.tt/referral" },
                        { "name", new Dictionary<string, object> { { "given_name", DisplayName.Split(' ')[0] }, { "surname", DisplayName.Split(' ').Last() }, { "familiar_name", DisplayName.Split(' ')[0] }, { "display_name", DisplayName } } },
                    };
                case "/2/users/get_space_usage":
                    long used = Tree.Descendants(Tree.Root).Sum(n => n.Size);
                    var allocation = TeamUsedByOthers < 0 ? new Dictionary<string, object> { { ".tag", "individual" }, { "allocated", Allocated } }
                        : new Dictionary<string, object> { { ".tag", "team" }, { "used", used + TeamUsedByOthers }, { "allocated", Allocated } };
                    return new Dictionary<string, object> { { "used", used }, { "allocation", allocation } };
                case "/2/files/get_metadata":
                    // Dropbox refuses get_metadata on the root folder, but this stub returns
                    // folder metadata for the path "".
                    return Meta(Existing(Str(json, "path")));
                case "/2/files/list_folder":
                    var folder = Existing(Str(json, "path"));
                    if (!folder.IsFolder)
                        throw new DropboxError("path/not_folder/..");
                    // The recursive and limit arguments are ignored here, so only direct children
                    // are listed, in pages of PageSize; Dropbox lists the whole subtree when
                    // recursive is true and uses limit as an approximate page size.
                    return Page(Tree.ChildrenOf(folder).Select(n => (object)Meta(n)).ToList(), "entries");
                case "/2/files/list_folder/continue":
                    return Continue(Str(json, "cursor"), "entries");
                case "/2/files/search_v2":
                    return Search(Str(json, "query"), json.ContainsKey("options") ? (Dictionary<string, object>)json["options"] : new Dictionary<string, object>());
                case "/2/files/search/continue_v2":
                    return Continue(Str(json, "cursor"), "matches");
                case "/2/files/create_folder_v2":
                    if (Find(Str(json, "path")) != null)
                        throw new DropboxError("path/conflict/folder/..");
                    var target = Target(Str(json, "path"));
                    return Wrap(Tree.Add(target.Item1, target.Item2, true));
                case "/2/files/delete_v2":
                    var deleted = Existing(Str(json, "path"));
                    Tree.MoveToTrash(deleted);
                    return Wrap(deleted);
                case "/2/files/move_v2":
                case "/2/files/copy_v2":
                    return Wrap(Relocate(Existing(Str(json, "from_path"), "from_lookup"), Str(json, "to_path"), path == "/2/files/copy_v2"));
                case "/2/files/restore":
                    return Meta(Restore(Str(json, "path"), Str(json, "rev")));
                case "/2/sharing/create_shared_link_with_settings":
                    var shared = Existing(Str(json, "path"));
                    if (shared.SharedLink != null)
                        throw new DropboxError("shared_link_already_exists/..");
                    shared.SharedLink = "https://www.dropbox.com/s/" + Guid.NewGuid().ToString("N").Substring(0, 15) + "/" + Uri.EscapeDataString(shared.Name) + "?dl=0";
                    return Link(shared);
                case "/2/sharing/list_shared_links":
                    // Given a path, this stub returns only a link made for that exact node;
                    // Dropbox also returns links to the folders above it.
                    var links = Str(json, "path") != null ? new[] { Existing(Str(json, "path")) } : Tree.Descendants(Tree.Root);
                    return new Dictionary<string, object> { { "links", links.Where(n => n.SharedLink != null).Select(Link).ToList() }, { "has_more", false } };
                default:
                    throw new DropboxError("Unknown API function", 404);
            }
        }

        void Content(Request request, Response response, Dictionary<string, object> arg)
        {
            switch (request.Path)
            {
                case "/2/files/download":
                    response.Content(request, ExistingFile(Str(arg, "path")).Content);
                    break;
                case "/2/files/upload":
                    // The mode and autorename arguments are ignored, so an existing file at the
                    // path is always overwritten; Dropbox's default mode, add, instead reports a
                    // path/conflict/file error when autorename is false.
                    response.Json(Meta(Upload(Str(arg, "path"), request.Body)));
                    break;
                case "/2/files/upload_session/start":
                    string sessionId = Guid.NewGuid().ToString("N");
                    _sessions[sessionId] = new MemoryStream();
                    _sessions[sessionId].Write(request.Body, 0, request.Body.Length);
                    response.Json(new Dictionary<string, object> { { "session_id", sessionId } });
                    break;
                case "/2/files/upload_session/append_v2":
                    Append((Dictionary<string, object>)arg["cursor"], request.Body);
                    response.Json(null);
                    break;
                case "/2/files/upload_session/finish":
                    var cursor = (Dictionary<string, object>)arg["cursor"];
                    var content = Append(cursor, request.Body).ToArray();
                    _sessions.Remove(Str(cursor, "session_id"));
                    response.Json(Meta(Upload(Str((Dictionary<string, object>)arg["commit"], "path"), content)));
                    break;
                case "/2/files/get_thumbnail":
                    response.Bytes(Thumbnail(ExistingFile(Str(arg, "path")), arg), "image/jpeg");
                    break;
                default:
                    response.Text("Unknown API function", status: 404);
                    break;
            }
        }

        // The node at a path: "" (the root), "/a/b", "id:..." or "id:.../a/b"; null when it is missing or deleted.
        Node Find(string path)
        {
            if (path == null)
                throw new DropboxError("Path must not be empty", 400);
            var node = Tree.Root;
            if (path.StartsWith("id:"))
            {
                int slash = path.IndexOf('/');
                node = Tree.Get(slash < 0 ? path : path.Substring(0, slash));
                path = slash < 0 ? "" : path.Substring(slash);
                for (var n = node; n != null; n = n.Parent)
                    if (n.Trashed)
                        return null;
            }
            // A path of "/" resolves to the root here, while Dropbox wants the root given as ""
            // and rejects "/". The rev: and ns: path forms that Dropbox accepts are not recognised
            // here, so they come back as not found.
            foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                node = node != null && node.IsFolder ? Tree.Child(node, name) : null;
            return node;
        }

        Node Existing(string path, string lookup = "path")
        {
            return Find(path) ?? throw new DropboxError(lookup + "/not_found/..");
        }

        Node ExistingFile(string path)
        {
            var node = Existing(path);
            return node.IsFolder ? throw new DropboxError("path/not_file/..") : node;
        }

        // The parent folder of a path to write, made where it is missing, and the name.
        Tuple<Node, string> Target(string path)
        {
            int slash = path.LastIndexOf('/');
            string name = path.Substring(slash + 1);
            if (slash < 0 || name.Length == 0)
                throw new DropboxError("path/malformed_path/..");
            string parentPath = path.Substring(0, slash);
            var parent = Find(parentPath);
            if (parent == null && parentPath.Contains("/"))
            {
                var grandParent = Target(parentPath);
                parent = Tree.Add(grandParent.Item1, grandParent.Item2, true);
            }
            if (parent == null || !parent.IsFolder)
                throw new DropboxError("path/not_found/..");
            return Tuple.Create(parent, name);
        }

        Node Upload(string path, byte[] content)
        {
            var file = Find(path);
            if (file == null)
            {
                var target = Target(path);
                file = Tree.Add(target.Item1, target.Item2, false);
            }
            else if (file.IsFolder)
                throw new DropboxError("path/conflict/folder/..");
            Save(file, content);
            return file;
        }

        // Writes content as a new revision of the file.
        void Save(Node file, byte[] content)
        {
            Tree.Write(file, content);
            file.Extra.Remove("rev");
            Rev(file);
        }

        // The file's revision; a file put in the tree from outside gets its first one here.
        string Rev(Node file)
        {
            string rev;
            if (!file.Extra.TryGetValue("rev", out rev))
                _revisions[file.Extra["rev"] = rev = (++_revs).ToString("x9")] = Tuple.Create(file, file.Content);
            return rev;
        }

        Node Relocate(Node from, string toPath, bool copy)
        {
            var existing = Find(toPath);
            if (existing != null && existing != from)
                throw new DropboxError(existing.IsFolder ? "to/conflict/folder/.." : "to/conflict/file/..");
            var target = Target(toPath);
            if (copy)
                return Tree.Copy(from, target.Item1, target.Item2);
            Tree.Move(from, target.Item1, target.Item2);
            return from;
        }

        // Puts a revision of a file, deleted or not, back at the path as its newest revision.
        Node Restore(string path, string rev)
        {
            Tuple<Node, byte[]> revision;
            if (rev == null || !_revisions.TryGetValue(rev, out revision))
                throw new DropboxError("invalid_revision/..");
            var file = revision.Item1;
            var existing = Find(path);
            if (existing != null && existing != file)
            {
                if (existing.IsFolder)
                    throw new DropboxError("path/conflict/folder/..");
                Tree.MoveToTrash(existing);
            }
            if (existing != file)
            {
                var target = Target(path);
                file.Trashed = false;
                Tree.Move(file, target.Item1, target.Item2);
            }
            Save(file, revision.Item2);
            return file;
        }

        MemoryStream Append(Dictionary<string, object> cursor, byte[] body)
        {
            MemoryStream session;
            if (!_sessions.TryGetValue(Str(cursor, "session_id") ?? "", out session))
                throw new DropboxError("lookup_failed/not_found/..");
            if (Convert.ToInt64(cursor["offset"]) != session.Length)
                throw new DropboxError("lookup_failed/incorrect_offset/..");
            session.Write(body, 0, body.Length);
            return session;
        }

        // The image scaled to fit the size asked for (w64h64 by default), as JPEG or PNG.
        static byte[] Thumbnail(Node file, Dictionary<string, object> arg)
        {
            Image image;
            try { image = Image.FromStream(new MemoryStream(file.Content)); }
            catch (Exception) { throw new DropboxError("unsupported_image/.."); }
            string size = arg.ContainsKey("size") ? Str((Dictionary<string, object>)arg["size"], ".tag") : "w64h64";
            var box = size.Substring(1).Split('h').Select(int.Parse).ToArray();
            double scale = Math.Min(1.0, Math.Min((double)box[0] / image.Width, (double)box[1] / image.Height));
            using (image)
            using (var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
            {
                var output = new MemoryStream();
                bool png = arg.ContainsKey("format") && Str((Dictionary<string, object>)arg["format"], ".tag") == "png";
                thumbnail.Save(output, png ? ImageFormat.Png : ImageFormat.Jpeg);
                return output.ToArray();
            }
        }

        Dictionary<string, object> Search(string query, Dictionary<string, object> options)
        {
            var scope = Existing(Str(options, "path") ?? "");
            bool filenameOnly = options.ContainsKey("filename_only") && (bool)options["filename_only"];
            // The query is matched as one substring of the name, or of the content read as UTF-8,
            // and options.max_results is ignored. Every hit is reported with match_type filename,
            // while Dropbox reports content and combined matches with their own tags.
            var matches = Tree.Descendants(scope).Where(n => n.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                !filenameOnly && !n.IsFolder && Encoding.UTF8.GetString(n.Content).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            return Page(matches.Select(n => (object)new Dictionary<string, object>
            {
                { "match_type", new Dictionary<string, object> { { ".tag", "filename" } } },
                { "metadata", new Dictionary<string, object> { { ".tag", "metadata" }, { "metadata", Meta(n) } } },
            }).ToList(), "matches");
        }

        // One page of items; the rest waits under the cursor.
        Dictionary<string, object> Page(List<object> items, string key)
        {
            string cursor = Guid.NewGuid().ToString("N");
            bool more = items.Count > PageSize;
            if (more)
                _cursors[cursor] = items.Skip(PageSize).ToList();
            return new Dictionary<string, object> { { key, items.Take(PageSize).ToList() }, { "cursor", cursor }, { "has_more", more } };
        }

        Dictionary<string, object> Continue(string cursor, string key)
        {
            List<object> rest;
            if (cursor == null || !_cursors.TryGetValue(cursor, out rest))
                throw new DropboxError("reset/..");
            // This stub drops a cursor once its page is served, and it keeps no cursor after a
            // last page, so continuing from such a cursor gives reset. Dropbox keeps list_folder
            // cursors valid so that later changes can be fetched with them.
            _cursors.Remove(cursor);
            return Page(rest, key);
        }

        Dictionary<string, object> Meta(Node node)
        {
            string path = node == Tree.Root ? "" : Tree.PathOf(node);
            var meta = new Dictionary<string, object>
            {
                { ".tag", node.IsFolder ? "folder" : "file" }, { "name", node.Name }, { "id", node.Id },
                { "path_display", path }, { "path_lower", path.ToLowerInvariant() },
            };
            // File metadata here has no content_hash, which Dropbox includes for every file.
            if (!node.IsFolder)
            {
                meta["size"] = node.Size;
                meta["rev"] = Rev(node);
                meta["client_modified"] = meta["server_modified"] = node.Modified.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            }
            return meta;
        }

        Dictionary<string, object> Wrap(Node node)
        {
            return new Dictionary<string, object> { { "metadata", Meta(node) } };
        }

        Dictionary<string, object> Link(Node node)
        {
            return new Dictionary<string, object>
            {
                { ".tag", node.IsFolder ? "folder" : "file" }, { "url", node.SharedLink }, { "name", node.Name }, { "id", node.Id },
                { "path_lower", Tree.PathOf(node).ToLowerInvariant() },
            };
        }
    }
}

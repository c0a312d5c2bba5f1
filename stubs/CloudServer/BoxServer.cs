// Stand-in for Box: the API v2 routes (api.box.com), the upload API with its chunked upload sessions (upload.box.com)
// and the OAuth 2 sign-in (app.box.com authorize, api.box.com token and revoke; refresh tokens rotate), on an
// in-memory file tree. Errors come as Box's error bodies, whose code the client maps.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudServer
{
    public class BoxServer : Provider
    {
        const string UploadSessionsURL = "https://upload.box.com/api/2.0/files/upload_sessions/";
        /// <summary>
        /// Every session gets this part size whatever the file size, unlike Box, which picks
        /// part_size per session and can return larger parts for large files.
        /// </summary>
        const int PartSize = 8 * 1024 * 1024;

        public readonly FileTree Tree = new FileTree("0", "All Files");
        public readonly OAuth2StandIn OAuth = new OAuth2StandIn { RotateRefreshTokens = true };
        public long SpaceAmount = 10L << 30;
        public long MaxUploadSize = 5L << 30;

        readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        readonly HashSet<string> _thumbnails = new HashSet<string>();   // file versions whose thumbnail is made

        class Session
        {
            public string Id, FolderId, Name;
            public long Size;
            public readonly SortedDictionary<long, Part> Parts = new SortedDictionary<long, Part>();
            public int TotalParts { get { return (int)((Size + PartSize - 1) / PartSize); } }
        }

        class Part
        {
            public string Id, Sha1;
            public long Offset;
            public byte[] Bytes;
        }

        class BoxError : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public BoxError(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        public override string[] Hosts { get { return new[] { "api.box.com", "upload.box.com", "app.box.com" }; } }

        public override void Handle(Request request, Response response)
        {
            string path = request.Path;
            if (request.Host == "app.box.com" && path == "/api/oauth2/authorize")
                OAuth.Authorize(request, response);
            else if (request.Host == "api.box.com" && path == "/oauth2/token" && request.Method == "POST")
                OAuth.Token(request, response);
            else if (request.Host == "api.box.com" && path == "/oauth2/revoke" && request.Method == "POST")
                OAuth.Revoke(request, response);
            else if (!OAuth.Authorized(request))
            {
                response.Headers["WWW-Authenticate"] = "Bearer realm=\"Service\", error=\"invalid_token\"";
                Error(response, 401, "unauthorized", "Unauthorized");
            }
            else
            {
                string prefix = request.Host == "upload.box.com" ? "/api/2.0/" : "/2.0/";
                try
                {
                    if (request.Host == "app.box.com" || !path.StartsWith(prefix))
                        throw NotFound();
                    Route(request, response, path.Substring(prefix.Length).TrimEnd('/').Split('/'));
                }
                catch (BoxError e)
                {
                    Error(response, e.Status, e.Code, e.Message);
                }
            }
        }

        void Route(Request request, Response response, string[] s)
        {
            string method = request.Method;
            bool upload = request.Host == "upload.box.com";
            string id = s.Length > 1 ? s[1] : null;
            var t = (string[])s.Clone();
            if (t.Length > 1 && (t[0] == "folders" || t[0] == "files") && t[1] != "content" && t[1] != "upload_sessions")
                t[1] = "{id}";
            if (t.Length > 2 && t[1] == "upload_sessions")
                t[2] = "{id}";
            string route = (upload ? "upload " : "") + method + " " + string.Join("/", t);
            switch (route)
            {
                case "GET users/me": response.Json(User()); break;
                case "GET folders/{id}": response.Json(Item(Find(id, true))); break;
                case "GET files/{id}": response.Json(Item(Find(id, false))); break;
                case "GET folders/{id}/items": response.Json(Items(request, Find(id, true))); break;
                case "GET search": response.Json(Search(request)); break;
                case "POST folders": response.Json(Item(CreateFolder(request.Json)), 201); break;
                case "PUT folders/{id}":
                case "PUT files/{id}": response.Json(Item(Update(Find(id, s[0] == "folders", request), request.Json))); break;
                case "POST folders/{id}/copy":
                case "POST files/{id}/copy": response.Json(Item(Copy(Find(id, s[0] == "folders"), request.Json)), 201); break;
                case "DELETE folders/{id}": Trash(Find(id, true, request), request.Query["recursive"] == "true"); response.Status = 204; break;
                case "DELETE files/{id}": Trash(Find(id, false, request), true); response.Status = 204; break;
                case "POST folders/{id}":
                case "POST files/{id}": response.Json(Item(Restore(Find(id, s[0] == "folders", trashed: true))), 201); break;
                case "GET files/{id}/content": response.Content(request, Find(id, false).Content); break;
                case "GET files/{id}/thumbnail.png": Thumbnail(request, response, Find(id, false)); break;
                case "upload POST files/content": response.Json(Entries(Upload(request)), 201); break;
                case "upload POST files/{id}/content": response.Json(Entries(NewVersion(request, Find(id, false, request))), 201); break;
                case "upload POST files/upload_sessions": response.Json(SessionInfo(StartSession(request.Json)), 201); break;
                case "upload PUT files/upload_sessions/{id}": response.Json(new Dictionary<string, object> { { "part", PartInfo(UploadPart(request, FindSession(s[2]))) } }); break;
                case "upload GET files/upload_sessions/{id}/parts": response.Json(ListParts(request, FindSession(s[2]))); break;
                case "upload POST files/upload_sessions/{id}/commit": response.Json(Entries(Commit(request, FindSession(s[2]))), 201); break;
                default: throw NotFound();
            }
        }

        static void Error(Response response, int status, string code, string message)
        {
            response.Json(new Dictionary<string, object>
            {
                { "type", "error" }, { "status", status }, { "code", code }, { "message", message },
                { "request_id", Guid.NewGuid().ToString("N").Substring(0, 12) },
            }, status);
        }

        static BoxError NotFound()
        {
            return new BoxError(404, "not_found", "Not Found");
        }

        static BoxError BadRequest(string code, string message)
        {
            return new BoxError(400, code, message);
        }

        // A file or folder by id; a trashed one only where asked for; If-Match, when sent, must name its version.
        Node Find(string id, bool folder, Request writer = null, bool trashed = false)
        {
            var node = Tree.Get(id);
            if (node == null || node.IsFolder != folder)
                throw NotFound();
            if (trashed != node.Trashed || !trashed && Ancestors(node).Any(n => n.Trashed))
                throw trashed ? new BoxError(405, "method_not_allowed", "Item is not trashed") : new BoxError(404, "trashed", "Item is trashed");
            if (writer != null)
            {
                if (node == Tree.Root)
                    throw new BoxError(403, "access_denied_insufficient_permissions", "Access denied - insufficient permission");
                string ifMatch = writer.Header("If-Match");
                if (ifMatch != null && ifMatch != node.ETag)
                    throw new BoxError(412, "precondition_failed", "The resource has been modified. Please retrieve the resource again and retry");
            }
            return node;
        }

        static IEnumerable<Node> Ancestors(Node node)
        {
            for (var n = node.Parent; n != null; n = n.Parent)
                yield return n;
        }

        static string Date(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        static Dictionary<string, object> Mini(Node node)
        {
            return new Dictionary<string, object> { { "type", node.IsFolder ? "folder" : "file" }, { "id", node.Id }, { "etag", node.ETag }, { "name", node.Name } };
        }

        static readonly Dictionary<string, object> Owner = new Dictionary<string, object> { { "type", "user" }, { "id", "1" }, { "name", "Box Tester" }, { "login", "tester@box.example" } };

        Dictionary<string, object> Item(Node node)
        {
            var item = Mini(node);
            item["size"] = node.IsFolder ? Tree.Descendants(node).Sum(n => n.Size) : node.Size;
            item["created_at"] = Date(node.Created);
            item["modified_at"] = Date(node.Modified);
            item["content_modified_at"] = node.Extra.ContainsKey("content_modified_at") ? node.Extra["content_modified_at"] : Date(node.Created);
            item["description"] = "";
            item["parent"] = node.Parent == null ? null : Mini(node.Parent);
            item["created_by"] = item["modified_by"] = item["owned_by"] = Owner;
            // The access is always reported as open in this stub, unlike Box, which honors the
            // access level sent in the shared_link body.
            item["shared_link"] = node.SharedLink == null ? null : new Dictionary<string, object>
            {
                { "url", node.SharedLink }, { "download_url", node.IsFolder ? null : node.SharedLink.Replace("/s/", "/shared/static/") },
                { "access", "open" },
            };
            return item;
        }

        Dictionary<string, object> Entries(Node file)
        {
            return new Dictionary<string, object> { { "total_count", 1 }, { "entries", new[] { Item(file) } } };
        }

        Dictionary<string, object> User()
        {
            var now = Date(Tree.Root.Created);
            return new Dictionary<string, object>
            {
                { "type", "user" }, { "id", Owner["id"] }, { "name", Owner["name"] }, { "login", Owner["login"] },
                { "created_at", now }, { "modified_at", now }, { "language", "en" }, { "timezone", "America/Los_Angeles" },
                { "space_amount", SpaceAmount }, { "space_used", Tree.Descendants(Tree.Root).Sum(n => n.Size) },
                { "max_upload_size", MaxUploadSize }, { "status", "active" },
            };
        }

        static int Number(Request request, string name, int fallback, int max)
        {
            int value;
            if (request.Query[name] == null)
                return fallback;
            if (!int.TryParse(request.Query[name], out value) || value < 0)
                throw BadRequest("bad_request", "Invalid value for " + name);
            return Math.Min(value, max);
        }

        // One page of entries: limit (up to max) from offset, each with only the fields asked for.
        Dictionary<string, object> Page(Request request, List<Node> nodes, int defaultLimit, int maxLimit)
        {
            int limit = Number(request, "limit", defaultLimit, maxLimit), offset = Number(request, "offset", 0, int.MaxValue);
            string[] fields = request.Query["fields"] == null ? null : request.Query["fields"].Split(',').Concat(new[] { "type", "id", "etag" }).ToArray();
            var entries = nodes.Skip(offset).Take(limit).Select(n =>
            {
                var item = Item(n);
                return fields == null ? item : item.Where(p => fields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            }).ToArray();
            return new Dictionary<string, object> { { "total_count", nodes.Count }, { "entries", entries }, { "offset", offset }, { "limit", limit } };
        }

        Dictionary<string, object> Items(Request request, Node folder)
        {
            return Page(request, Tree.ChildrenOf(folder).ToList(), 100, 1000);
        }

        // Names (and with file_content, texts) holding the query, under the ancestor folders.
        Dictionary<string, object> Search(Request request)
        {
            string query = request.Query["query"];
            if (string.IsNullOrEmpty(query))
                throw BadRequest("bad_request", "query is required");
            // Search with no content_types looks only at names in this stub, unlike Box, which
            // then searches names, descriptions, file content, comments and tags.
            var folders = (request.Query["ancestor_folder_ids"] ?? Tree.Root.Id).Split(',').Select(id => Find(id, true));
            var types = (request.Query["content_types"] ?? "name").Split(',');
            Func<Node, bool> match = n => types.Contains("name") && n.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                || types.Contains("file_content") && !n.IsFolder && Encoding.UTF8.GetString(n.Content).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            // Matches are plain substrings ordered by name, unlike Box, which searches an index
            // and sorts by relevance by default.
            var found = folders.SelectMany(f => Tree.Descendants(f)).Distinct().Where(match).OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return Page(request, found, 30, 200);
        }

        static void CheckName(string name)
        {
            // This stub also rejects leading spaces but lets non-printable characters through,
            // unlike Box, which refuses non-printable ASCII and only trailing spaces.
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name.Trim() != name)
                throw BadRequest("item_name_invalid", "Item name invalid");
            if (name.Length > 255)
                throw BadRequest("item_name_too_long", "Item name too long");
        }

        void CheckFree(Node folder, string name, Node except = null)
        {
            var other = Tree.Child(folder, name);
            if (other != null && other != except)
                throw new BoxError(409, "item_name_in_use", "Item with the same name already exists");
        }

        static string ParentId(Dictionary<string, object> json)
        {
            object parent;
            return json.TryGetValue("parent", out parent) && parent is Dictionary<string, object> ? Convert.ToString(((Dictionary<string, object>)parent)["id"], CultureInfo.InvariantCulture) : null;
        }

        Node CreateFolder(Dictionary<string, object> json)
        {
            var parent = Find(ParentId(json), true);
            string name = json.ContainsKey("name") ? (string)json["name"] : null;
            CheckName(name);
            CheckFree(parent, name);
            return Tree.Add(parent, name, true);
        }

        Node Target(Node node, string parentId)
        {
            var parent = Find(parentId, true);
            if (node.IsFolder && (parent == node || Ancestors(parent).Contains(node)))
                throw BadRequest("cyclical_folder_structure", "Folder cannot be moved or copied into itself");
            return parent;
        }

        // PUT: a new name, a new parent, a shared link (null removes it).
        Node Update(Node node, Dictionary<string, object> json)
        {
            string parentId = ParentId(json);
            string name = json.ContainsKey("name") ? (string)json["name"] : null;
            if (parentId != null || name != null)
            {
                var parent = parentId != null ? Target(node, parentId) : node.Parent;
                if (name != null)
                    CheckName(name);
                CheckFree(parent, name ?? node.Name, node);
                Tree.Move(node, parent, name);
            }
            if (json.ContainsKey("shared_link"))
                node.SharedLink = json["shared_link"] == null ? null : node.SharedLink ?? "https://app.box.com/s/" + Guid.NewGuid().ToString("N");
            return node;
        }

        Node Copy(Node node, Dictionary<string, object> json)
        {
            var parent = Target(node, ParentId(json));
            string name = json.ContainsKey("name") ? (string)json["name"] : node.Name;
            CheckName(name);
            CheckFree(parent, name);
            return Tree.Copy(node, parent, name);
        }

        void Trash(Node node, bool recursive)
        {
            if (node.IsFolder && !recursive && Tree.ChildrenOf(node).Any())
                throw BadRequest("folder_not_empty", "Cannot delete - folder not empty");
            Tree.MoveToTrash(node);
        }

        Node Restore(Node node)
        {
            // The name and parent a Box restore request may carry are ignored here; a restored
            // item goes back to its old parent, or to the root when an ancestor is in the trash.
            var parent = Ancestors(node).Any(n => n.Trashed) ? Tree.Root : node.Parent;
            CheckFree(parent, node.Name);
            Tree.Restore(node);
            if (node.Parent != parent)
                Tree.Move(node, parent);
            return node;
        }


        // At first the thumbnail is being made (202, Retry-After); then a PNG within max_width x max_height.
        void Thumbnail(Request request, Response response, Node file)
        {
            Image image;
            try { image = Image.FromStream(new MemoryStream(file.Content)); }
            catch (ArgumentException) { throw new BoxError(404, "preview_cannot_be_generated", "Preview cannot be generated"); }
            using (image)
            {
                // This stub answers 202 to the first request for each file version and then serves
                // the image. Box answers 202 only while a thumbnail is still being made, and adds
                // a Location header for a placeholder image, which this stub never sends.
                if (_thumbnails.Add(file.ETag))
                {
                    response.Status = 202;
                    response.Headers["Retry-After"] = "1";
                    return;
                }
                double scale = Math.Min(1, Math.Min(Number(request, "max_width", 320, 320) / (double)image.Width, Number(request, "max_height", 320, 320) / (double)image.Height));
                using (var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                using (var png = new MemoryStream())
                {
                    thumbnail.Save(png, ImageFormat.Png);
                    response.Bytes(png.ToArray(), "image/png");
                }
            }
        }

        void Written(Node file)
        {
            file.Extra["content_modified_at"] = Date(file.Modified);
        }

        // multipart/form-data: the form fields, and the file part as (file name, bytes)
        static Dictionary<string, Tuple<string, byte[]>> Multipart(Request request)
        {
            var parts = new Dictionary<string, Tuple<string, byte[]>>();
            string contentType = request.Header("Content-Type") ?? "";
            int at = contentType.IndexOf("boundary=", StringComparison.Ordinal);
            if (at < 0)
                throw BadRequest("bad_request", "multipart/form-data expected");
            string boundary = "--" + contentType.Substring(at + 9).Trim('"');
            var latin1 = Encoding.GetEncoding(28591);
            string body = latin1.GetString(request.Body);
            for (int start = body.IndexOf(boundary, StringComparison.Ordinal); start >= 0;)
            {
                int next = body.IndexOf("\r\n" + boundary, start + boundary.Length, StringComparison.Ordinal);
                int headEnd = body.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                if (next < 0 || headEnd < 0 || headEnd > next)
                    break;
                string head = Encoding.UTF8.GetString(request.Body, start, headEnd - start);
                var name = Regex.Match(head, "; name=\"([^\"]*)\"").Groups[1].Value;
                var fileName = Regex.Match(head, "filename=\"((?:[^\"\\\\]|\\\\.)*)\"");
                var bytes = new byte[next - headEnd - 4];
                Buffer.BlockCopy(request.Body, headEnd + 4, bytes, 0, bytes.Length);
                parts[name] = Tuple.Create(fileName.Success ? fileName.Groups[1].Value.Replace("\\\"", "\"") : null, bytes);
                start = next + 2;
            }
            return parts;
        }

        Node Upload(Request request)
        {
            var parts = Multipart(request);
            if (!parts.ContainsKey("folder_id") || !parts.ContainsKey("file"))
                throw BadRequest("bad_request", "folder_id and file are required");
            var folder = Find(Encoding.UTF8.GetString(parts["folder_id"].Item2), true);
            string name = parts["file"].Item1;
            CheckName(name);
            CheckFree(folder, name);
            var file = Tree.Add(folder, name, false, parts["file"].Item2);
            Written(file);
            return file;
        }

        Node NewVersion(Request request, Node file)
        {
            var parts = Multipart(request);
            if (!parts.ContainsKey("file"))
                throw BadRequest("bad_request", "file is required");
            Tree.Write(file, parts["file"].Item2);
            Written(file);
            return file;
        }

        // The SHA-1 of the bytes, which the Digest header ("sha=" base64) must name.
        static byte[] CheckDigest(Request request, byte[] bytes)
        {
            byte[] hash;
            using (var sha1 = SHA1.Create())
                hash = sha1.ComputeHash(bytes);
            if (request.Header("Digest") != "sha=" + Convert.ToBase64String(hash))
                throw BadRequest("bad_digest", "The digest does not match the content");
            return hash;
        }

        Session FindSession(string id)
        {
            Session session;
            if (!_sessions.TryGetValue(id, out session))
                throw NotFound();
            return session;
        }

        Session StartSession(Dictionary<string, object> json)
        {
            var folder = Find(Convert.ToString(json["folder_id"], CultureInfo.InvariantCulture), true);
            string name = (string)json["file_name"];
            // Any size is accepted here, unlike Box, which refuses upload sessions for files under
            // 20 MB.
            long size = Convert.ToInt64(json["file_size"]);
            CheckName(name);
            CheckFree(folder, name);
            var session = new Session { Id = Guid.NewGuid().ToString("N").ToUpperInvariant(), FolderId = folder.Id, Name = name, Size = size };
            _sessions[session.Id] = session;
            return session;
        }

        static Dictionary<string, object> SessionInfo(Session session)
        {
            string url = UploadSessionsURL + session.Id;
            return new Dictionary<string, object>
            {
                { "type", "upload_session" }, { "id", session.Id }, { "total_parts", session.TotalParts }, { "part_size", PartSize },
                { "num_parts_processed", session.Parts.Count }, { "session_expires_at", Date(DateTime.UtcNow.AddDays(7)) },
                { "session_endpoints", new Dictionary<string, object> { { "upload_part", url }, { "list_parts", url + "/parts" }, { "commit", url + "/commit" } } },
            };
        }

        static Dictionary<string, object> PartInfo(Part part)
        {
            return new Dictionary<string, object> { { "part_id", part.Id }, { "offset", part.Offset }, { "size", part.Bytes.LongLength }, { "sha1", part.Sha1 } };
        }

        // PUT with Content-Range "bytes a-b/size" and Digest: a part of PartSize bytes (the last may be shorter).
        Part UploadPart(Request request, Session session)
        {
            var range = Regex.Match(request.Header("Content-Range") ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
            long from = range.Success ? long.Parse(range.Groups[1].Value) : -1, to = range.Success ? long.Parse(range.Groups[2].Value) : -1;
            if (!range.Success || long.Parse(range.Groups[3].Value) != session.Size || from % PartSize != 0 || to - from + 1 != request.Body.Length
                || request.Body.Length != Math.Min(PartSize, session.Size - from))
                throw new BoxError(416, "range_not_satisfiable", "The part's range does not fit the session");
            string sha1 = BitConverter.ToString(CheckDigest(request, request.Body)).Replace("-", "").ToLowerInvariant();
            var part = new Part { Id = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(), Offset = from, Bytes = request.Body, Sha1 = sha1 };
            session.Parts[from] = part;
            return part;
        }

        static Dictionary<string, object> ListParts(Request request, Session session)
        {
            int limit = Number(request, "limit", 100, 1000), offset = Number(request, "offset", 0, int.MaxValue);
            return new Dictionary<string, object>
            {
                { "entries", session.Parts.Values.Skip(offset).Take(limit).Select(PartInfo).ToArray() },
                { "offset", offset }, { "limit", limit }, { "total_count", session.Parts.Count },
            };
        }

        // The parts named, in order and covering the file, become the file, whose Digest must match.
        Node Commit(Request request, Session session)
        {
            var named = ((object[])request.Json["parts"]).Cast<Dictionary<string, object>>().ToList();
            var content = new MemoryStream();
            foreach (var p in named)
            {
                Part part;
                if (!session.Parts.TryGetValue(Convert.ToInt64(p["offset"]), out part) || part.Id != (string)p["part_id"]
                    || part.Offset != content.Length || Convert.ToInt64(p["size"]) != part.Bytes.LongLength)
                    throw BadRequest("bad_request", "The parts do not match the parts uploaded");
                content.Write(part.Bytes, 0, part.Bytes.Length);
            }
            if (content.Length != session.Size)
                throw BadRequest("bad_request", "The parts do not cover the file");
            CheckDigest(request, content.ToArray());
            var folder = Find(session.FolderId, true);
            CheckFree(folder, session.Name);
            _sessions.Remove(session.Id);
            var file = Tree.Add(folder, session.Name, false, content.ToArray());
            Written(file);
            return file;
        }
    }
}

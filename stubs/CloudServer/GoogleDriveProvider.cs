// Stand-in for Google Drive: the Drive API v3 routes that GoogleDriveAPI calls and the OAuth 2 userinfo
// (www.googleapis.com), Google's OAuth 2 endpoints (accounts.google.com) and the thumbnail links
// (lh3.googleusercontent.com), working on a FileTree with Google's error bodies.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CloudServer
{
    public class GoogleDriveProvider : Provider
    {
        public const string FolderType = "application/vnd.google-apps.folder";
        public const string DocumentType = "application/vnd.google-apps.document";
        const string DocxType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

        public readonly OAuth2StandIn OAuth = new OAuth2StandIn();
        public readonly FileTree Tree = new FileTree("0AGoogleDriveRootUk9PVA", "My Drive", () => "1" + Guid.NewGuid().ToString("N").Substring(0, 27));
        public readonly Node OthersDrive;   // other users' files: the user sees only those shared with him
        public string UserId = "104857600000000000001", Email = "drive.user@gmail.example", UserName = "Drive User", Locale = "en";
        public long StorageLimit = 15L << 30;
        public long MaxUploadSize = 5120L << 30;
        public int MaxPageSize = 1000;
        /// <summary>
        /// With the default of int.MaxValue no request is ever limited, unlike Drive, which
        /// enforces per-user request quotas.
        /// </summary>
        public int RequestsPerSecond = int.MaxValue;

        readonly Queue<DateTime> _accepted = new Queue<DateTime>();
        readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

        class Session
        {
            public Node File, Parent;
            public string Name, MimeType;
            public long Length;
        }

        class ApiError : Exception
        {
            public readonly int Code;
            public readonly string Reason;
            public ApiError(int code, string reason, string message) : base(message) { Code = code; Reason = reason; }
        }

        public GoogleDriveProvider()
        {
            OthersDrive = Add(Tree.Root, "Other users", FolderType, owner: "owner@gmail.example");
        }

        public override string[] Hosts { get { return new[] { "accounts.google.com", "www.googleapis.com", "lh3.googleusercontent.com" }; } }

        public Node Add(Node parent, string name, string mimeType, byte[] content = null, string owner = null)
        {
            var node = Tree.Add(parent, name, mimeType == FolderType, content);
            node.Extra["mimeType"] = mimeType;
            if (owner != null)
                node.Extra["owner"] = owner;
            return node;
        }

        // A file another user shares with the user.
        public Node AddShared(string name, string mimeType, byte[] content)
        {
            var node = Add(OthersDrive, name, mimeType, content, OthersDrive.Extra["owner"]);
            node.Extra["sharedWithMe"] = "true";
            return node;
        }

        public override void Handle(Request request, Response response)
        {
            try
            {
                if (request.Host == "accounts.google.com")
                    Accounts(request, response);
                else if (request.Host == "lh3.googleusercontent.com")
                    Thumbnail(request, response);
                else if (!OAuth.Authorized(request))
                    throw new ApiError(401, "authError", "Invalid Credentials");
                else if (RateLimited())
                    throw new ApiError(403, "userRateLimitExceeded", "User Rate Limit Exceeded");
                else
                    Api(request, response);
            }
            catch (ApiError e)
            {
                response.Json(new Dictionary<string, object> { { "error", new Dictionary<string, object> {
                    { "code", e.Code }, { "message", e.Message },
                    { "errors", new[] { new Dictionary<string, object> { { "domain", "global" }, { "reason", e.Reason }, { "message", e.Message } } } } } } }, e.Code);
            }
        }

        void Accounts(Request request, Response response)
        {
            if (request.Path == "/o/oauth2/auth")
                OAuth.Authorize(request, response);
            else if (request.Path == "/o/oauth2/token")
                OAuth.Token(request, response);
            else if (request.Path == "/o/oauth2/revoke")
                OAuth.Revoke(request, response);
            else
                throw NotFound(request.Path);
        }

        bool RateLimited()
        {
            var now = DateTime.UtcNow;
            while (_accepted.Count > 0 && now - _accepted.Peek() >= TimeSpan.FromSeconds(1))
                _accepted.Dequeue();
            if (_accepted.Count >= RequestsPerSecond)
                return true;
            _accepted.Enqueue(now);
            return false;
        }

        void Api(Request request, Response response)
        {
            if (request.Path == "/oauth2/v3/userinfo")
            {
                response.Json(new Dictionary<string, object> { { "sub", UserId }, { "name", UserName }, { "email", Email }, { "locale", Locale } });
                return;
            }
            if (request.Path == "/drive/v3/about")
            {
                About(response);
                return;
            }
            var m = Regex.Match(request.Path, @"^/(upload/)?drive/v3/files/?([^/]*)(?:/(\w+))?$");
            if (!m.Success)
                throw NotFound(request.Path);
            string id = m.Groups[2].Value;
            string route = request.Method + (m.Groups[1].Success ? " upload " : " ") + (id == "" ? "files" : m.Groups[3].Success ? m.Groups[3].Value : "file");
            bool full = request.Query["fields"] != null;
            switch (route)
            {
                case "GET files":
                    List(request, response);
                    break;
                case "POST files":
                    var metadata = Json(request);
                    response.Json(FileJson(Add(ParentOf(metadata), Value(metadata, "name") ?? "Untitled", Value(metadata, "mimeType") ?? "application/octet-stream"), full));
                    break;
                case "GET file":
                    Node node = FindNode(id);
                    if (request.Query["alt"] != "media")
                        response.Json(FileJson(node, full));
                    else if (node.IsFolder || MimeOf(node).StartsWith("application/vnd.google-apps."))
                        throw new ApiError(403, "fileNotDownloadable", "Only files with binary content can be downloaded. Use Export with Docs Editors files.");
                    else
                        response.Content(request, node.Content, MimeOf(node));
                    break;
                case "PATCH file":
                    response.Json(FileJson(Update(Editable(id), request), full));
                    break;
                case "DELETE file":
                    Tree.Delete(Editable(id));
                    response.Status = 204;
                    break;
                case "POST copy":
                    response.Json(FileJson(Copy(FindNode(id), Json(request)), full));
                    break;
                case "GET export":
                    Export(request, response, FindNode(id));
                    break;
                case "POST permissions":
                    Share(Editable(id), Json(request), response);
                    break;
                case "PATCH upload file" when request.Query["uploadType"] == "media":
                    // a simple upload: the body is the file's new content
                    Node uploaded = Editable(id);
                    Tree.Write(uploaded, request.Body);
                    response.Json(FileJson(uploaded, full));
                    break;
                case "POST upload files":
                case "PATCH upload file":
                    StartUpload(request, response, id == "" ? null : Editable(id));
                    break;
                case "PUT upload files":
                    Upload(request, response);
                    break;
                default:
                    throw NotFound(request.Path);
            }
        }

        static ApiError NotFound(string what)
        {
            return new ApiError(404, "notFound", "File not found: " + what + ".");
        }

        // Google's parser takes the single-quoted strings and \' escapes that the client sends.
        static Dictionary<string, object> Json(Request request)
        {
            string text = Regex.Replace(request.Text, @"\\(.)", e => e.Groups[1].Value == "'" ? "'" : e.Value);
            try
            {
                return text.Trim().Length == 0 ? new Dictionary<string, object>() : (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
            }
            catch (Exception)
            {
                throw new ApiError(400, "parseError", "Parse Error");
            }
        }

        static string Value(Dictionary<string, object> json, string key)
        {
            object value;
            return json.TryGetValue(key, out value) && value != null ? value.ToString() : null;
        }

        string MimeOf(Node node)
        {
            string mimeType;
            return node == Tree.Root ? FolderType : node.Extra.TryGetValue("mimeType", out mimeType) ? mimeType : "application/octet-stream";
        }

        static bool Owned(Node node)
        {
            return !node.Extra.ContainsKey("owner");
        }

        bool Visible(Node node)
        {
            return node == Tree.Root || Owned(node) || node.Extra.ContainsKey("sharedWithMe") || (node.Parent != Tree.Root && Visible(node.Parent));
        }

        static bool Trashed(Node node)
        {
            return node != null && (node.Trashed || Trashed(node.Parent));
        }

        static IEnumerable<Node> All(Node folder)
        {
            foreach (var child in folder.Children.ToList())
            {
                yield return child;
                foreach (var descendant in All(child))
                    yield return descendant;
            }
        }

        Node FindNode(string id)
        {
            var node = id == "root" ? Tree.Root : Tree.Get(id);
            if (node == null || !Visible(node))
                throw NotFound(id);
            return node;
        }

        Node Editable(string id)
        {
            var node = FindNode(id);
            // Shared files are read-only here whatever role they were shared with, unlike Drive,
            // where a user given the writer role may edit them.
            if (!Owned(node) || node == Tree.Root)
                throw new ApiError(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
            return node;
        }

        Node Folder(string id)
        {
            var folder = FindNode(id);
            if (!folder.IsFolder)
                throw new ApiError(400, "invalidParent", "The parent is not a folder: " + id + ".");
            return folder;
        }

        Node ParentOf(Dictionary<string, object> metadata)
        {
            object parents;
            return metadata.TryGetValue("parents", out parents) ? Folder(((object[])parents)[0].ToString()) : Tree.Root;
        }

        static string Time(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        }

        Dictionary<string, object> FileJson(Node node, bool full)
        {
            var json = new Dictionary<string, object> { { "kind", "drive#file" }, { "id", node.Id }, { "name", node.Name }, { "mimeType", MimeOf(node) } };
            if (!full)
                return json;
            bool owned = Owned(node);
            json["trashed"] = Trashed(node);
            if (node.Parent != null && Visible(node.Parent))
                json["parents"] = new[] { node.Parent.Id };
            json["createdTime"] = Time(node.Created);
            json["modifiedTime"] = Time(node.Modified);
            json["ownedByMe"] = owned;
            json["shared"] = !owned || node.SharedLink != null;
            json["viewersCanCopyContent"] = true;
            json["capabilities"] = new Dictionary<string, object> { { "canEdit", owned }, { "canComment", true }, { "canShare", owned }, { "canCopy", !node.IsFolder }, { "canReadRevisions", owned } };
            if (!node.IsFolder && !MimeOf(node).StartsWith("application/vnd.google-apps."))
                json["size"] = node.Size.ToString();
            var image = ImageMetadata(node);
            if (image != null)
            {
                json["thumbnailLink"] = "https://lh3.googleusercontent.com/d/" + node.Id + "=s220";
                json["imageMediaMetadata"] = image;
            }
            return json;
        }

        /// <summary>
        /// Every field is returned and the fields parameter is not read, unlike Drive, whose
        /// about.get rejects a request that names no fields.
        /// </summary>
        void About(Response response)
        {
            var owned = All(Tree.Root).Where(Owned).ToList();
            long usage = owned.Sum(n => n.Size);
            var quota = new Dictionary<string, object> { { "usage", usage.ToString() }, { "usageInDrive", usage.ToString() }, { "usageInDriveTrash", owned.Where(Trashed).Sum(n => n.Size).ToString() } };
            if (StorageLimit > 0)
                quota["limit"] = StorageLimit.ToString();
            response.Json(new Dictionary<string, object>
            {
                { "kind", "drive#about" },
                { "storageQuota", quota },
                { "maxUploadSize", MaxUploadSize.ToString() },
                { "maxImportSizes", new Dictionary<string, object> { { "text/plain", "10485760" } } },
            });
        }

        void List(Request request, Response response)
        {
            int pageSize, offset = 0;
            if (!int.TryParse(request.Query["pageSize"] ?? "100", out pageSize) || pageSize < 1 || pageSize > 1000)
                throw new ApiError(400, "invalid", "Invalid value for pageSize: " + request.Query["pageSize"]);
            if (request.Query["pageToken"] != null && !int.TryParse(request.Query["pageToken"], out offset))
                throw new ApiError(400, "invalid", "Invalid Value: pageToken");
            var matches = Query(request.Query["q"]).OrderBy(n => !n.IsFolder).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ThenBy(n => n.Id).ToList();
            var page = matches.Skip(offset).Take(Math.Min(pageSize, MaxPageSize)).ToList();
            var result = new Dictionary<string, object> { { "kind", "drive#fileList" }, { "files", page.Select(n => FileJson(n, true)).ToArray() } };
            if (offset + page.Count < matches.Count)
                result["nextPageToken"] = (offset + page.Count).ToString();
            response.Json(result);
        }

        // The query forms: trashed[=true|false], sharedWithMe, '<id>' in parents, name='<s>',
        // name contains '<s>' and fullText contains '<s>', joined by "and".
        IEnumerable<Node> Query(string q)
        {
            // Only the clause forms below are understood. Other terms that Drive accepts, such as
            // mimeType, modifiedTime, not, or and parentheses, get 400 here.
            var tests = new List<Func<Node, bool>>();
            Node parent = null;
            foreach (string clause in Clauses(q ?? ""))
            {
                Match m;
                if ((m = Regex.Match(clause, @"^'((?:[^'\\]|\\.)*)'\s+in\s+parents$")).Success)
                    parent = FindNode(Unescape(m.Groups[1].Value));
                else if ((m = Regex.Match(clause, @"^(name|fullText)\s*(=|contains)\s*'((?:[^'\\]|\\.)*)'$")).Success)
                {
                    string text = Unescape(m.Groups[3].Value);
                    bool content = m.Groups[1].Value == "fullText", exact = m.Groups[2].Value == "=";
                    // "name contains" matches any substring here, while Drive matches name terms
                    // only by prefix.
                    tests.Add(n => exact ? string.Equals(n.Name, text, StringComparison.OrdinalIgnoreCase)
                        : n.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                          || content && !n.IsFolder && Encoding.UTF8.GetString(n.Content).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else if ((m = Regex.Match(clause, @"^(trashed|sharedWithMe)(?:\s*(=|!=)\s*(true|false))?$")).Success)
                {
                    bool wanted = (m.Groups[3].Value != "false") == (m.Groups[2].Value != "!=");
                    if (m.Groups[1].Value == "trashed")
                        tests.Add(n => Trashed(n) == wanted);
                    else
                        tests.Add(n => n.Extra.ContainsKey("sharedWithMe") == wanted);
                }
                else
                    throw new ApiError(400, "invalid", "Invalid Value: q");
            }
            return (parent != null ? parent.Children.ToList() : All(Tree.Root)).Where(n => Visible(n) && tests.All(test => test(n)));
        }

        static IEnumerable<string> Clauses(string q)
        {
            int start = 0;
            bool quoted = false;
            for (int i = 0; i < q.Length; i++)
            {
                if (q[i] == '\\')
                    i++;
                else if (q[i] == '\'')
                    quoted = !quoted;
                else if (!quoted && string.Compare(q, i, " and ", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    yield return q.Substring(start, i - start).Trim();
                    start = i + 5;
                }
            }
            if (q.Trim().Length > 0)
                yield return q.Substring(start).Trim();
        }

        static string Unescape(string text)
        {
            return Regex.Replace(text, @"\\(.)", "$1");
        }

        Node Update(Node node, Request request)
        {
            var metadata = Json(request);
            string name = Value(metadata, "name");
            if (name != null)
                Tree.Move(node, node.Parent, name);
            // removeParents is not read, and addParents alone moves the item, whereas Drive
            // refuses to add a parent to a file without removing its old one.
            string addParents = request.Query["addParents"];
            if (addParents != null)
            {
                var folder = Folder(addParents);
                for (var ancestor = folder; ancestor != null; ancestor = ancestor.Parent)
                    if (ancestor == node)
                        throw new ApiError(400, "invalidParent", "A folder cannot be moved into itself.");
                Tree.Move(node, folder);
            }
            string trashed = Value(metadata, "trashed");
            if (trashed != null && bool.Parse(trashed))
                Tree.MoveToTrash(node);
            else if (trashed != null && node.Trashed)
                Tree.Restore(node);
            return node;
        }

        Node Copy(Node node, Dictionary<string, object> metadata)
        {
            if (node.IsFolder)
                throw new ApiError(403, "cannotCopyFile", "Folders cannot be copied.");
            var parent = metadata.ContainsKey("parents") ? ParentOf(metadata) : Visible(node.Parent) ? node.Parent : Tree.Root;
            return Add(parent, Value(metadata, "name") ?? node.Name, MimeOf(node), (byte[])node.Content.Clone());
        }

        void Share(Node node, Dictionary<string, object> permission, Response response)
        {
            // Type and role are not checked, and only an "anyone" permission records anything.
            // Drive requires both and also grants access for user, group and domain permissions,
            // which here are only echoed back.
            string type = Value(permission, "type"), role = Value(permission, "role");
            if (type == "anyone")
                node.SharedLink = "https://drive.google.com/open?id=" + node.Id;
            response.Json(new Dictionary<string, object> { { "kind", "drive#permission" }, { "id", type == "anyone" ? "anyoneWithLink" : Guid.NewGuid().ToString("N") }, { "type", type }, { "role", role } });
        }

        // A Google document holds its text; it exports as plain text or as a Word document.
        void Export(Request request, Response response, Node node)
        {
            // Drive exports Docs files to many more formats, such as PDF, HTML and ODT. Here only
            // plain text and a minimal docx with one unformatted paragraph per line are made.
            string to = request.Query["mimeType"];
            if (MimeOf(node) != DocumentType)
                throw new ApiError(403, "fileNotExportable", "Export only supports Docs Editors files.");
            string text = Encoding.UTF8.GetString(node.Content);
            if (to == "text/plain")
                response.Content(request, node.Content, to);
            else if (to == DocxType)
                response.Content(request, Docx(text), to);
            else
                throw new ApiError(400, "badRequest", "The requested conversion is not supported.");
        }

        static byte[] Docx(string text)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                Action<string, string> part = (name, xml) =>
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
                };
                part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                part("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + string.Concat(text.Split('\n').Select(line => "<w:p><w:r><w:t xml:space=\"preserve\">" + SecurityElement.Escape(line.TrimEnd('\r')) + "</w:t></w:r></w:p>"))
                    + "</w:body></w:document>");
            }
            return zip.ToArray();
        }

        long Usage()
        {
            return All(Tree.Root).Where(Owned).Sum(n => n.Size);
        }

        // uploadType=resumable: a session for a new file (POST, metadata in the body) or for new content (PATCH).
        void StartUpload(Request request, Response response, Node file)
        {
            // Only resumable starts are accepted; Drive also takes uploadType=multipart, which
            // this stub answers with 400.
            if (request.Query["uploadType"] != "resumable")
                throw new ApiError(400, "badRequest", "Unsupported upload type: " + request.Query["uploadType"]);
            long length;
            if (!long.TryParse(request.Header("X-Upload-Content-Length"), out length))
                length = -1;
            if (file != null && file.IsFolder)
                throw new ApiError(400, "badRequest", "A folder has no content.");
            if (length > MaxUploadSize)
                throw new ApiError(413, "uploadTooLarge", "The file is larger than the maximum upload size.");
            if (length > 0 && Usage() - (file != null ? file.Size : 0) + length > StorageLimit)
                throw new ApiError(403, "storageQuotaExceeded", "The user's Drive storage quota has been exceeded.");
            var metadata = Json(request);
            string id = Guid.NewGuid().ToString("N");
            _sessions[id] = new Session
            {
                File = file,
                Parent = file == null ? ParentOf(metadata) : null,
                Name = Value(metadata, "name") ?? "Untitled",
                MimeType = Value(metadata, "mimeType") ?? request.Header("X-Upload-Content-Type"),
                Length = length,
            };
            response.Headers["Location"] = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&upload_id=" + id;
        }

        /// <summary>
        /// The whole content must arrive in a single PUT. Drive's chunked resumable upload, with
        /// Content-Range headers and 308 replies for partial content, is not imitated.
        /// </summary>
        void Upload(Request request, Response response)
        {
            Session session;
            string id = request.Query["upload_id"] ?? "";
            if (!_sessions.TryGetValue(id, out session))
                throw new ApiError(404, "notFound", "Upload session not found: " + id + ".");
            if (session.Length >= 0 && request.Body.Length != session.Length)
                throw new ApiError(400, "badContent", "The content has " + request.Body.Length + " bytes, not the " + session.Length + " announced.");
            _sessions.Remove(id);
            var node = session.File ?? Add(session.Parent, session.Name, session.MimeType ?? "application/octet-stream");
            Tree.Write(node, request.Body);
            response.Json(FileJson(node, false));
        }

        // width, height and the Exif time of an image file
        Dictionary<string, object> ImageMetadata(Node node)
        {
            if (!MimeOf(node).StartsWith("image/") || node.Content.Length == 0)
                return null;
            try
            {
                using (var image = Image.FromStream(new MemoryStream(node.Content)))
                {
                    var metadata = new Dictionary<string, object> { { "width", image.Width }, { "height", image.Height } };
                    string time = ExifTime(node.Content);
                    if (time != null)
                        metadata["time"] = time;
                    return metadata;
                }
            }
            catch (Exception)
            {
                return null;   // not an image that can be read
            }
        }

        // DateTimeOriginal, else DateTime, from the Exif segment of a JPEG: "yyyy:MM:dd HH:mm:ss".
        static string ExifTime(byte[] b)
        {
            for (int i = 2; i + 10 < b.Length && b[i] == 0xFF && b[i + 1] != 0xDA; i += 2 + (b[i + 2] << 8 | b[i + 3]))
            {
                if (b[i + 1] != 0xE1 || Encoding.ASCII.GetString(b, i + 4, 6) != "Exif\0\0")
                    continue;
                int tiff = i + 10;
                bool little = b[tiff] == 'I';
                Func<int, int, int> read = (at, size) =>
                {
                    int value = 0;
                    for (int k = 0; k < size; k++)
                        value |= b[tiff + at + k] << 8 * (little ? k : size - 1 - k);
                    return value;
                };
                string time = null;
                for (int ifd = read(4, 4), next = 0; ifd != 0; ifd = next, next = 0)
                    for (int e = 0, count = read(ifd, 2); e < count; e++)
                    {
                        int entry = ifd + 2 + 12 * e, tag = read(entry, 2);
                        if (tag == 0x8769)
                            next = read(entry + 8, 4);
                        else if (tag == 0x9003 || tag == 0x0132 && time == null)
                            time = Encoding.ASCII.GetString(b, tiff + read(entry + 8, 4), 19);
                    }
                return time;
            }
            return null;
        }

        /// <summary>
        /// Only image files get a thumbnail here, and the link never expires. Drive's thumbnail
        /// links are short-lived, and it also makes thumbnails for Docs files and PDFs.
        /// </summary>
        void Thumbnail(Request request, Response response)
        {
            var m = Regex.Match(request.Path, @"^/d/([^=/]+)=s(\d+)$");
            var node = m.Success ? Tree.Get(m.Groups[1].Value) : null;
            if (node == null || !Visible(node) || ImageMetadata(node) == null)
                throw NotFound(request.Path);
            using (var image = Image.FromStream(new MemoryStream(node.Content)))
            {
                double scale = Math.Min(1, double.Parse(m.Groups[2].Value) / Math.Max(image.Width, image.Height));
                using (var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                {
                    var png = new MemoryStream();
                    thumbnail.Save(png, ImageFormat.Png);
                    response.Bytes(png.ToArray(), "image/png");
                }
            }
        }
    }
}

// Stand-in for SugarSync: its public XML API on api.sugarsync.com (app-authorization gives a refresh token for the user's
// name and password, authorization an access token; both expire), the user with its quota and collections, the sync
// folders beside the special folders Magic Briefcase, Web Archive, Mobile Photos and Deleted Items, folder contents in
// pages, files, file versions, copies, public links and JPEG thumbnails, on an in-memory file tree with ids ":sc:<user>:<n>".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CloudServer
{
    public class SugarSyncServer : Provider
    {
        public const string Api = "https://api.sugarsync.com";
        public const int PageSize = 10;   // entries a contents page holds at most, whatever max asks for

        public readonly FileTree Tree;
        public readonly Node MagicBriefcase, WebArchive, MobilePhotos, DeletedItems;
        public string Username = "user@sugarsync.example", Password = "sugar-secret", Nickname = "sugar";
        public const string UserId = "566494";
        public long Limit = 5L << 30;
        public TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1), RefreshTokenLifetime = TimeSpan.FromDays(30);
        public int AccessTokensIssued;

        readonly Dictionary<string, Tuple<string, DateTime>> _refreshTokens = new Dictionary<string, Tuple<string, DateTime>>();  // with the access key id
        readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
        readonly HashSet<string> _versions = new HashSet<string>();
        int _ids;

        public SugarSyncServer()
        {
            Tree = new FileTree(":sc:" + UserId + ":0", "", () => ":sc:" + UserId + ":" + ++_ids);
            MagicBriefcase = Tree.Add(Tree.Root, "Magic Briefcase", true);
            WebArchive = Tree.Add(Tree.Root, "Web Archive", true);
            MobilePhotos = Tree.Add(Tree.Root, "Mobile Photos", true);
            DeletedItems = Tree.Add(Tree.Root, "Deleted Items", true);
        }

        public override string[] Hosts => new[] { "api.sugarsync.com" };

        public void ExpireAccessTokens()
        {
            foreach (var token in _accessTokens.Keys.ToList())
                _accessTokens[token] = DateTime.MinValue;
        }

        public void ExpireRefreshTokens()
        {
            foreach (var token in _refreshTokens.Keys.ToList())
                _refreshTokens[token] = Tuple.Create(_refreshTokens[token].Item1, DateTime.MinValue);
        }

        public static string Url(Node node) => Api + (node.IsFolder ? "/folder/" : "/file/") + node.Id;

        class SugarSyncError : Exception
        {
            public readonly int Status;
            public SugarSyncError(int status, string message) : base(message) { Status = status; }
        }

        public override void Handle(Request request, Response response)
        {
            try
            {
                DateTime expires;
                if (request.Method == "POST" && request.Path == "/app-authorization")
                    AppAuthorization(XElement.Parse(request.Text), response);
                else if (request.Method == "POST" && request.Path == "/authorization")
                    Authorization(XElement.Parse(request.Text), response);
                else if (!_accessTokens.TryGetValue(request.Header("Authorization") ?? "", out expires) || expires < DateTime.UtcNow)
                    throw new SugarSyncError(401, "Authorization required");
                else
                    Route(request, response);
            }
            catch (SugarSyncError e)
            {
                response.Text(e.Message, status: e.Status);
            }
        }

        static string Value(XElement body, string name) => (string)body.Element(name);

        static string Time(DateTime utc) => new DateTimeOffset(utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz");

        static void Created(Response response, string location)
        {
            response.Status = 201;
            response.Headers["Location"] = location;
        }

        void AppAuthorization(XElement body, Response response)
        {
            // Any non-empty application, accessKeyId and privateAccessKey are accepted here, and
            // the refresh token is bound only to the accessKeyId sent, whereas SugarSync checks
            // the access key id and private access key against a registered developer application.
            if (Value(body, "username") != Username || Value(body, "password") != Password
                || new[] { "application", "accessKeyId", "privateAccessKey" }.Any(name => string.IsNullOrEmpty(Value(body, name))))
                throw new SugarSyncError(401, "Authentication failed");
            string token = Api + "/app-authorization/" + Guid.NewGuid().ToString("N");
            _refreshTokens[token] = Tuple.Create(Value(body, "accessKeyId"), DateTime.UtcNow + RefreshTokenLifetime);
            Created(response, token);
        }

        void Authorization(XElement body, Response response)
        {
            Tuple<string, DateTime> refresh;
            // As at app-authorization, any non-empty privateAccessKey passes here; only the
            // accessKeyId must match the one stored with the refresh token, while SugarSync
            // rejects a private key that does not belong to that access key id.
            if (!_refreshTokens.TryGetValue(Value(body, "refreshToken") ?? "", out refresh) || refresh.Item2 < DateTime.UtcNow
                || refresh.Item1 != Value(body, "accessKeyId") || string.IsNullOrEmpty(Value(body, "privateAccessKey")))
                throw new SugarSyncError(401, "Authentication failed");
            string token = Api + "/authorization/" + Guid.NewGuid().ToString("N");
            _accessTokens[token] = DateTime.UtcNow + AccessTokenLifetime;
            AccessTokensIssued++;
            response.Xml(new XElement("authorization", new XElement("expiration", Time(_accessTokens[token])),
                new XElement("user", Api + "/user/" + UserId)).ToString(), 201);
            response.Headers["Location"] = token;
        }

        void Route(Request request, Response response)
        {
            var path = request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string sub = string.Join("/", path.Skip(2));
            // The user's workspaces URL that User hands out has no route here, so a GET of it
            // falls through to a 404, while SugarSync lists the user's workspaces (the computers
            // that sync to the account) at that address.
            if (request.Method == "GET" && request.Path == "/user")
                response.Xml(User().ToString());
            else if (request.Method == "GET" && request.Path == "/user/" + UserId + "/folders/contents")
                response.Xml(Contents(Tree.ChildrenOf(Tree.Root).Where(n => n != DeletedItems), request, "syncFolder").ToString());
            else if (path.Length < 2 || path[0] != "folder" && path[0] != "file")
                throw new SugarSyncError(404, "Not found");
            else
            {
                var node = Tree.Get(path[1]);
                if (node == null || node == Tree.Root || node.IsFolder != (path[0] == "folder"))
                    throw new SugarSyncError(404, "Not found");
                Entry(request, response, node, sub);
            }
        }

        void Entry(Request request, Response response, Node node, string sub)
        {
            switch (request.Method + " " + sub)
            {
                case "GET ":
                    response.Xml(Details(node).ToString());
                    break;
                case "GET contents":
                    response.Xml(Contents(Tree.ChildrenOf(node), request, "folder").ToString());
                    break;
                case "POST ":
                    Created(response, Url(Add(node, XElement.Parse(request.Text))));
                    break;
                case "PUT ":
                    Update(node, XElement.Parse(request.Text));
                    break;
                case "DELETE ":
                    Special(node);
                    if (InDeletedItems(node))
                        Tree.Delete(node);
                    else
                        Tree.Move(node, DeletedItems);
                    response.Status = 204;
                    break;
                case "GET data":
                    Data(request, response, node);
                    break;
                case "POST version":
                    string version = Url(node) + "/version/" + Guid.NewGuid().ToString("N");
                    _versions.Add(version);
                    Created(response, version);
                    break;
                default:
                    // PUT <version>/data: the content of a new version made by POST version
                    if (request.Method != "PUT" || !sub.EndsWith("/data") || !_versions.Remove(Url(node) + "/" + sub.Substring(0, sub.Length - 5)))
                        throw new SugarSyncError(404, "Not found");
                    Tree.Write(node, request.Body);
                    response.Status = 204;
                    break;
            }
        }

        bool InDeletedItems(Node node)
        {
            for (var n = node.Parent; n != null; n = n.Parent)
                if (n == DeletedItems)
                    return true;
            return false;
        }

        void Special(Node node)
        {
            if (node == MagicBriefcase || node == WebArchive || node == MobilePhotos || node == DeletedItems)
                throw new SugarSyncError(403, "Forbidden");
        }

        XElement User()
        {
            return new XElement("user",
                new XElement("username", Username), new XElement("nickname", Nickname),
                new XElement("quota", new XElement("limit", Limit), new XElement("usage", Tree.Descendants(Tree.Root).Sum(n => n.Size))),
                new XElement("workspaces", Api + "/user/" + UserId + "/workspaces/contents"),
                new XElement("syncfolders", Api + "/user/" + UserId + "/folders/contents"),
                new XElement("deleted", Url(DeletedItems)), new XElement("magicBriefcase", Url(MagicBriefcase)),
                new XElement("webArchive", Url(WebArchive)), new XElement("mobilePhotos", Url(MobilePhotos)));
        }

        // One page of the entries: from start, as many as max asks for and the page holds.
        static XElement Contents(IEnumerable<Node> nodes, Request request, string collectionType)
        {
            var items = nodes.ToList();
            int start = int.Parse(request.Query["start"] ?? "0");
            var page = items.Skip(start).Take(Math.Min(int.Parse(request.Query["max"] ?? "500"), PageSize)).ToList();
            return new XElement("collectionContents", new XAttribute("start", start), new XAttribute("hasMore", start + page.Count < items.Count),
                new XAttribute("end", start + page.Count - 1),
                page.Select(n => n.IsFolder
                    ? new XElement("collection", new XAttribute("type", collectionType), new XElement("displayName", n.Name),
                        new XElement("ref", Url(n)), new XElement("contents", Url(n) + "/contents"))
                    : new XElement("file", new XElement("displayName", n.Name), new XElement("ref", Url(n)), new XElement("size", n.Size),
                        new XElement("lastModified", Time(n.Modified)), new XElement("mediaType", MediaType(n)),
                        new XElement("presentOnServer", true), new XElement("fileData", Url(n) + "/data"))));
        }

        static string MediaType(Node file)
        {
            string mediaType;
            return file.Extra.TryGetValue("mediaType", out mediaType) ? mediaType : "application/octet-stream";
        }

        XElement Details(Node node)
        {
            var details = new XElement(node.IsFolder ? "folder" : "file", new XElement("displayName", node.Name),
                new XElement("dsid", node.Id.Replace(':', '/')), new XElement("timeCreated", Time(node.Created)));
            if (node.Parent != Tree.Root)
                details.Add(new XElement("parent", Url(node.Parent)));
            if (node.IsFolder)
                details.Add(new XElement("collections", Url(node) + "/contents?type=folder"), new XElement("files", Url(node) + "/contents?type=file"),
                    new XElement("contents", Url(node) + "/contents"));
            else
                details.Add(new XElement("size", node.Size), new XElement("lastModified", Time(node.Modified)), new XElement("mediaType", MediaType(node)),
                    new XElement("presentOnServer", true), new XElement("fileData", Url(node) + "/data"), new XElement("versions", Url(node) + "/version"),
                    new XElement("publicLink", new XAttribute("enabled", node.SharedLink != null), node.SharedLink));
            return details;
        }

        Node FolderAt(string url)
        {
            var folder = url != null && url.StartsWith(Api + "/folder/") ? Tree.Get(url.Substring(Api.Length + 8)) : null;
            if (folder == null || !folder.IsFolder || folder == Tree.Root)
                throw new SugarSyncError(400, "Bad parent");
            return folder;
        }

        // A new folder, an empty file, or a copy of a file in the folder.
        Node Add(Node folder, XElement body)
        {
            string name = Value(body, "displayName");
            if (string.IsNullOrEmpty(name) || !folder.IsFolder)
                throw new SugarSyncError(400, "Bad request");
            switch (body.Name.LocalName)
            {
                case "folder":
                    return Tree.Add(folder, name, true);
                case "file":
                    var file = Tree.Add(folder, name, false);
                    file.Extra["mediaType"] = Value(body, "mediaType") ?? MediaType(file);
                    return file;
                case "fileCopy":
                    string source = (string)body.Attribute("source");
                    var original = source != null && source.StartsWith(Api + "/file/") ? Tree.Get(source.Substring(Api.Length + 6)) : null;
                    if (original == null || original.IsFolder)
                        throw new SugarSyncError(404, "Not found");
                    var copy = Tree.Copy(original, folder, name);
                    copy.Extra["mediaType"] = MediaType(original);
                    return copy;
                default:
                    throw new SugarSyncError(400, "Bad request");
            }
        }

        void Update(Node node, XElement body)
        {
            if (body.Element("displayName") != null || body.Element("parent") != null)
            {
                Special(node);
                Tree.Move(node, body.Element("parent") != null ? FolderAt(Value(body, "parent")) : node.Parent, Value(body, "displayName"));
            }
            if (body.Element("mediaType") != null)
                node.Extra["mediaType"] = Value(body, "mediaType");
            var link = body.Element("publicLink");
            if (link != null && !node.IsFolder)
                node.SharedLink = (bool)link.Attribute("enabled") ? node.SharedLink ?? "https://www.sugarsync.com/pf/D" + Guid.NewGuid().ToString("N").Substring(0, 12) : null;
        }

        // The file's data (a range of it), or with an Accept of image/jpeg and pxmax/pymax the image scaled to fit.
        static void Data(Request request, Response response, Node file)
        {
            var accept = (request.Header("Accept") ?? "").Split(';').Skip(1).Select(p => p.Split('=')).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            if (accept.ContainsKey("pxmax"))
            {
                response.Bytes(Thumbnail(file, int.Parse(accept["pxmax"]), int.Parse(accept["pymax"])), "image/jpeg");
                return;
            }
            response.Content(request, file.Content);
        }

        static byte[] Thumbnail(Node file, int width, int height)
        {
            Image image;
            try { image = Image.FromStream(new MemoryStream(file.Content)); }
            catch (Exception) { throw new SugarSyncError(404, "No thumbnail"); }
            double scale = Math.Min(1.0, Math.Min((double)width / image.Width, (double)height / image.Height));
            using (image)
            using (var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
            {
                var output = new MemoryStream();
                thumbnail.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }
    }
}

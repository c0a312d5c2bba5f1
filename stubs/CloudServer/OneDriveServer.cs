// Stand-in for OneDrive: the Microsoft identity sign-in (login.microsoftonline.com) and the Microsoft Graph v1.0 drive
// API (graph.microsoft.com) on an in-memory file tree, with upload sessions and copy monitors (api.onedrive.com),
// pre-authenticated downloads (public.dm.files.1drv.com) and a second user's drive whose top items are shared with me.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CloudServer
{
    public class OneDriveServer : Provider
    {
        public const string DriveId = "8f1c2b3a4d5e6f70", OtherDriveId = "c0ffee1234567890";
        public const int PageSize = 200;      // entries a children, search or sharedWithMe page holds
        public long Total = 5L << 30;

        public readonly OAuth2StandIn OAuth = new OAuth2StandIn();
        public readonly FileTree Drive = new FileTree("root0", "root");
        public readonly FileTree Shared;     // the other user's drive: the children of its root are shared with me
        readonly object _user = new { displayName = "OneDrive User", id = DriveId };
        public bool OwnedByGroup;            // the drive's owner is a group, as a SharePoint library's is: no user

        class Session { public FileTree Tree; public Node Parent, Target; public string Name; public MemoryStream Data = new MemoryStream(); }
        readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, Node> _downloads = new Dictionary<string, Node>();
        readonly Dictionary<string, string> _monitors = new Dictionary<string, string>();
        int _shared;

        static readonly Dictionary<string, string> SpecialPaths = new Dictionary<string, string>
        {
            { "documents", "Documents" }, { "photos", "Pictures" }, { "cameraroll", "Pictures/Camera Roll" }, { "music", "Music" },
        };
        static readonly Regex ItemRoute = new Regex(@"^/v1\.0/me/(?:drive|drives/([^/]+))/items/([^/:]+)(?::/([^/]+):)?(/.*)?$");

        public OneDriveServer()
        {
            Shared = new FileTree(OtherDriveId + "!0", "", () => OtherDriveId + "!" + ++_shared);
        }

        public override string[] Hosts => new[] { "login.microsoftonline.com", "graph.microsoft.com", "api.onedrive.com", "public.dm.files.1drv.com" };

        class GraphError : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public GraphError(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        public override void Handle(Request request, Response response)
        {
            try
            {
                if (request.Host == "login.microsoftonline.com" && request.Path == "/common/oauth2/v2.0/authorize")
                    OAuth.Authorize(request, response);
                else if (request.Host == "login.microsoftonline.com" && request.Path == "/common/oauth2/v2.0/token")
                    OAuth.Token(request, response);
                else if (request.Host == "public.dm.files.1drv.com")
                    Download(request, response);
                else if (request.Host == "api.onedrive.com" && request.Path.StartsWith("/rup/"))
                    Upload(request, response, Get(_sessions, request.Path.Substring(5)));
                else if (request.Host == "api.onedrive.com" && request.Path.StartsWith("/monitor/"))
                    response.Redirect(Get(_monitors, request.Path.Substring(9)), 303);
                else if (request.Host == "graph.microsoft.com" && !OAuth.Authorized(request))
                    throw new GraphError(401, "InvalidAuthenticationToken", "Access token has expired or is not yet valid.");
                else if (request.Host == "graph.microsoft.com")
                    Graph(request, response);
                else
                    throw new GraphError(400, "invalidRequest", "Invalid request");
            }
            catch (GraphError e)
            {
                response.Json(new { error = new { code = e.Code, message = e.Message } }, e.Status);
            }
        }

        static T Get<T>(Dictionary<string, T> map, string key)
        {
            T value;
            if (!map.TryGetValue(key, out value))
                throw new GraphError(404, "itemNotFound", "The resource could not be found.");
            return value;
        }

        void Graph(Request request, Response response)
        {
            string path = request.RawPath, method = request.Method.ToUpperInvariant();
            if (path == "/v1.0/me/drive")
                response.Json(new { id = DriveId, driveType = "personal", owner = OwnedByGroup ? (object)new { group = new { displayName = "Team", id = "team0" } } : new { user = _user }, quota = Quota() });
            else if (path.StartsWith("/v1.0/me/drive/special/"))
                response.Json(Item(Drive, Special(path.Substring(23))));
            else if (path == "/v1.0/me/drive/sharedWithMe")
                Page(request, response, Shared.ChildrenOf(Shared.Root).Select(n => Remote(n)));
            else if (path.StartsWith("/v1.0/me/drive/search("))
                Page(request, response, Search(Drive, Drive.Root, request.Path.Substring(14)).Select(n => Item(Drive, n))
                    .Concat(Search(Shared, Shared.Root, request.Path.Substring(14)).Select(n => Remote(n))));
            else
            {
                var match = ItemRoute.Match(path);
                if (!match.Success)
                    throw new GraphError(400, "invalidRequest", "Invalid request");
                string drive = match.Groups[1].Success ? match.Groups[1].Value : DriveId;
                FileTree tree = drive == DriveId ? Drive : drive == OtherDriveId ? Shared : null;
                Node node = Find(tree, Uri.UnescapeDataString(match.Groups[2].Value));
                string name = match.Groups[3].Success ? Uri.UnescapeDataString(match.Groups[3].Value) : null;
                ItemAction(request, response, method, tree, node, name, Uri.UnescapeDataString(match.Groups[4].Value));
            }
        }

        void ItemAction(Request request, Response response, string method, FileTree tree, Node node, string name, string action)
        {
            if (name != null && (method != "POST" || action != "/createUploadSession") && (method != "PUT" || action != "/content"))
                throw new GraphError(400, "invalidRequest", "Invalid request");
            if (method == "GET" && action == "")
                response.Json(Item(tree, node));
            else if (method == "PATCH" && action == "")
                response.Json(Item(tree, Update(tree, node, request.Json)));
            else if (method == "DELETE" && action == "")
            {
                tree.MoveToTrash(node);
                response.Status = 204;
            }
            else if (method == "GET" && action == "/children")
                Page(request, response, tree.ChildrenOf(Folder(node)).Select(n => Item(tree, n)));
            else if (method == "POST" && action == "/children")
            {
                string folderName = (string)request.Json["name"];
                // The @microsoft.graph.conflictBehavior annotation is ignored in this stub, so a
                // taken name always gives 409; Graph can rename or replace on request instead.
                CheckName(tree, Folder(node), folderName, null);
                response.Json(Item(tree, tree.Add(node, folderName, true)), 201);
            }
            else if (method == "GET" && action.StartsWith("/search("))
                Page(request, response, Search(tree, Folder(node), action.Substring(1)).Select(n => Item(tree, n)));
            else if (method == "POST" && action == "/action.copy")
                Copy(request, response, tree, node);
            else if (method == "POST" && action == "/createLink")
            {
                // The link type and scope in the request body are ignored, so every link here is a
                // view link; Graph makes an edit or embed link when one is asked for.
                node.SharedLink = node.SharedLink ?? "https://1drv.ms/" + (node.IsFolder ? "f" : "u") + "/s!" + Guid.NewGuid().ToString("N");
                response.Json(new { id = "link" + node.Id, roles = new[] { "read" }, link = new { type = "view", webUrl = node.SharedLink } }, 201);
            }
            else if (method == "GET" && action == "/content" && !node.IsFolder)
            {
                string key = Guid.NewGuid().ToString("N");
                // Keys here never expire; Graph's pre-authenticated download URLs last only a
                // short time.
                _downloads[key] = node;
                response.Redirect("https://public.dm.files.1drv.com/y4m" + key + "/" + Uri.EscapeDataString(node.Name));
            }
            else if (method == "PUT" && action == "/content")
            {
                // a simple upload: the whole content of an item, or of a folder's child by its name
                Node file = name == null ? node : tree.Child(Folder(node), name);
                if (name != null)
                    CheckName(tree, node, name, file);
                else if (node.IsFolder)
                    throw new GraphError(400, "invalidRequest", "A folder has no content.");
                if (file != null)
                    tree.Write(file, request.Body);
                else
                    file = tree.Add(node, name, false, request.Body);
                response.Json(Item(tree, file), file.Version == 1 ? 201 : 200);
            }
            else if (method == "GET" && action == "/thumbnails/0/medium/content")
                response.Bytes(Thumbnail(node), "image/png");
            else if (method == "POST" && action == "/createUploadSession")
            {
                var session = name == null ? new Session { Tree = tree, Target = node } : new Session { Tree = tree, Parent = Folder(node), Name = name };
                if (name != null)
                    CheckName(tree, node, name, tree.Child(node, name));
                else if (node.IsFolder)
                    throw new GraphError(400, "invalidRequest", "A folder has no content.");
                string id = Guid.NewGuid().ToString("N");
                _sessions[id] = session;
                response.Json(new { uploadUrl = "https://api.onedrive.com/rup/" + id, expirationDateTime = Iso(DateTime.UtcNow.AddDays(1)), nextExpectedRanges = new[] { "0-" } });
            }
            else
                throw new GraphError(400, "invalidRequest", "Invalid request");
        }

        object Quota()
        {
            long used = Drive.Descendants(Drive.Root).Concat(Drive.Trash).Sum(n => n.Size), deleted = Drive.Trash.Sum(n => n.Size);
            return new { deleted, remaining = Total - used, state = "normal", total = Total, used };
        }

        Node Special(string name)
        {
            string path;
            // approot, which Graph also resolves, is unknown to this stub and gives 400.
            if (!SpecialPaths.TryGetValue(name.ToLowerInvariant(), out path))
                throw new GraphError(400, "invalidRequest", "Unknown special folder");
            Node node = Drive.Root;
            foreach (var part in path.Split('/'))
                node = Drive.Child(node, part) ?? Drive.Add(node, part, true);
            return node;
        }

        // An item that exists and is not in the recycle bin, nor under a folder that is; the root of the other drive is not mine to see.
        Node Find(FileTree tree, string id)
        {
            Node node = tree == null ? null : id == "root" ? tree.Root : tree.Get(id);
            for (var n = node; n != null; n = n.Parent)
                if (n.Trashed)
                    node = null;
            if (node == null || node == Shared.Root)
                throw new GraphError(404, "itemNotFound", "The resource could not be found.");
            return node;
        }

        static Node Folder(Node node)
        {
            if (!node.IsFolder)
                throw new GraphError(400, "invalidRequest", "The item is not a folder.");
            return node;
        }

        static void CheckName(FileTree tree, Node parent, string name, Node self)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny("\"*:<>?/\\|".ToCharArray()) >= 0)
                throw new GraphError(400, "pathContainsInvalidCharacters", "The name contains invalid characters.");
            Node other = tree.Child(parent, name);
            if (other != null && other != self)
                throw new GraphError(409, "nameAlreadyExists", "The specified item name already exists.");
        }

        Node Update(FileTree tree, Node node, Dictionary<string, object> body)
        {
            object reference;
            Node parent = body.TryGetValue("parentReference", out reference) ? Folder(Find(tree, (string)((Dictionary<string, object>)reference)["id"])) : node.Parent;
            string name = body.ContainsKey("name") ? (string)body["name"] : node.Name;
            for (var p = parent; p != null; p = p.Parent)
                if (p == node)
                    throw new GraphError(400, "invalidRequest", "An item cannot be moved into itself.");
            CheckName(tree, parent, name, node);
            tree.Move(node, parent, name);
            return node;
        }

        // Copies at once; the monitor then sends the client to the copy.
        void Copy(Request request, Response response, FileTree tree, Node node)
        {
            var target = Folder(Find(tree, (string)((Dictionary<string, object>)request.Json["parentReference"])["id"]));
            // A name in the request body is ignored, so the copy keeps the source's name; Graph
            // gives the copy that name when one is sent.
            CheckName(tree, target, node.Name, null);
            Node copy = tree.Copy(node, target);
            string monitor = Guid.NewGuid().ToString("N");
            _monitors[monitor] = "https://graph.microsoft.com/v1.0/me" + (tree == Drive ? "/drive" : "/drives/" + OtherDriveId) + "/items/" + copy.Id;
            response.Status = 202;
            response.Headers["Location"] = "https://api.onedrive.com/monitor/" + monitor;
        }

        // search(q='…'): the items under the folder whose name holds the text.
        static IEnumerable<Node> Search(FileTree tree, Node folder, string call)
        {
            var match = Regex.Match(call, @"^search\(q='(.*)'\)$");
            if (!match.Success)
                throw new GraphError(400, "invalidRequest", "Invalid search");
            // Only names are matched in this stub; Graph also matches other fields, such as file
            // content.
            return tree.Descendants(folder).Where(n => n.Name.IndexOf(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        void Page(Request request, Response response, IEnumerable<object> items)
        {
            int skip = int.Parse(request.Query["$skiptoken"] ?? "0");
            var all = items.ToList();
            var page = new Dictionary<string, object> { { "value", all.Skip(skip).Take(PageSize).ToList() } };
            if (skip + PageSize < all.Count)
                page["@odata.nextLink"] = "https://graph.microsoft.com" + request.RawPath + "?$skiptoken=" + (skip + PageSize);
            response.Json(page);
        }

        static string Iso(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        Dictionary<string, object> Facets(FileTree tree, Node node)
        {
            var item = new Dictionary<string, object>
            {
                { "id", node.Id }, { "name", node.Name }, { "size", node.Size },
                { "fileSystemInfo", new { createdDateTime = Iso(node.Created), lastModifiedDateTime = Iso(node.Modified) } },
            };
            if (node.IsFolder)
                item["folder"] = new { childCount = tree.ChildrenOf(node).Count() };
            else
                item["file"] = new { hashes = new { sha1Hash = node.Sha1.ToUpperInvariant() } };
            return item;
        }

        // An item of a drive: the root, or an item with its parent (none for the items the other user shares with me).
        Dictionary<string, object> Item(FileTree tree, Node node)
        {
            var item = Facets(tree, node);
            string driveId = tree == Drive ? DriveId : OtherDriveId;
            if (node == tree.Root)
                item["root"] = new { };
            else if (node.Parent == tree.Root && tree == Shared)
                item["parentReference"] = new { driveId };
            else
                item["parentReference"] = new { driveId, id = node.Parent.Id };
            return item;
        }

        // An item of the other drive as it shows in my drive: a remote item.
        object Remote(Node node)
        {
            var remote = Facets(Shared, node);
            remote["parentReference"] = new { driveId = OtherDriveId };
            return new { id = node.Id, name = node.Name, size = node.Size, remoteItem = remote };
        }

        // PUT a range of the content (Content-Range: bytes s-e/total), or GET the ranges still expected.
        void Upload(Request request, Response response, Session session)
        {
            var expected = new { expirationDateTime = Iso(DateTime.UtcNow.AddDays(1)), nextExpectedRanges = new[] { session.Data.Length + "-" } };
            if (request.Method.ToUpperInvariant() == "GET")
            {
                response.Json(expected);
                return;
            }
            var range = Regex.Match(request.Header("Content-Range") ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
            // DELETE, which cancels a session in Graph, gets 400 here, and a session never expires
            // despite the expirationDateTime it reports.
            if (request.Method != "PUT" || !range.Success)
                throw new GraphError(400, "invalidRequest", "Content-Range is missing.");
            long start = long.Parse(range.Groups[1].Value), end = long.Parse(range.Groups[2].Value), total = long.Parse(range.Groups[3].Value);
            if (start != session.Data.Length || end - start + 1 != request.Body.Length || end >= total)
                throw new GraphError(416, "invalidRange", "The uploaded fragment does not start at the expected range.");
            session.Data.Write(request.Body, 0, request.Body.Length);
            if (session.Data.Length < total)
            {
                response.Json(new { expected.expirationDateTime, nextExpectedRanges = new[] { session.Data.Length + "-" } }, 202);
                return;
            }
            _sessions.Remove(request.Path.Substring(5));
            Node file = session.Target ?? session.Tree.Child(session.Parent, session.Name);
            if (file != null)
                session.Tree.Write(file, session.Data.ToArray());
            else
                file = session.Tree.Add(session.Parent, session.Name, false, session.Data.ToArray());
            response.Json(Item(session.Tree, file), file.Version == 1 ? 201 : 200);
        }

        // The pre-authenticated download URL, with Range.
        void Download(Request request, Response response)
        {
            var node = Get(_downloads, request.Path.Substring(4, 32));
            response.Content(request, node.Content);
        }

        // The medium thumbnail (within 176 x 176) of an image.
        static byte[] Thumbnail(Node node)
        {
            try
            {
                using (var image = Image.FromStream(new MemoryStream(node.Content)))
                {
                    double scale = Math.Min(1, 176.0 / Math.Max(image.Width, image.Height));
                    using (var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                    {
                        var png = new MemoryStream();
                        thumbnail.Save(png, ImageFormat.Png);
                        return png.ToArray();
                    }
                }
            }
            catch (ArgumentException)
            {
                throw new GraphError(404, "itemNotFound", "The item has no thumbnail.");
            }
        }
    }
}

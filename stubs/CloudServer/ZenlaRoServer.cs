// Stand-in for the ZenlaRo service (api.zenlaro.com/v1), on the REST contract of its client ZenlaRoAPI: sign-in with email
// and password to an expiring bearer token; the account's shared files on a FileTree, each with its share link (/s/<key>);
// tracked links (/t/<id>) to those files, listed, reshared and stopped. Answers are {"status":"OK","data":...}, failures
// an Error body {"status":"ERROR","code","message","type"}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CloudServer
{
    public class ZenlaRoServer : Provider
    {
        const string Url = "https://api.zenlaro.com";

        public class Account
        {
            public string Id, Email, Password, SubscriptionType = "Free", Cloud = "dropbox";   // Cloud: where uploads go by default
            public long MaxUpload = 100L << 20, TotalSpace = 2L << 30;
            public TimeSpan TokenLifetime = TimeSpan.FromHours(1);
            public int SignIns;
            public readonly FileTree Tree = new FileTree("ZenlaRo", "ZenlaRo");
            public readonly List<Link> Links = new List<Link>();
        }

        public class Link
        {
            public string Id, Source;
            public Node File;
            public DateTime Created = DateTime.UtcNow, Expiry = DateTime.UtcNow.AddDays(30);
        }

        class Error : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public Error(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Tuple<Account, DateTime>> _tokens = new Dictionary<string, Tuple<Account, DateTime>>();
        readonly Dictionary<string, Node> _shares = new Dictionary<string, Node>();    // share link key -> file
        int _next;

        public override string[] Hosts { get { return new[] { "api.zenlaro.com" }; } }

        public Account AddAccount(string email, string password)
        {
            return _accounts[email] = new Account { Id = "u" + ++_next, Email = email, Password = password };
        }

        public void ExpireTokens(Account account)
        {
            foreach (var token in _tokens.Keys.Where(t => _tokens[t].Item1 == account).ToList())
                _tokens[token] = Tuple.Create(account, DateTime.MinValue);
        }

        static string Iso(DateTime time) { return time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

        static Error NotFound(string what) { return new Error(404, "NOT_FOUND", what + " not found"); }

        public override void Handle(Request request, Response response)
        {
            try
            {
                var share = Regex.Match(request.Path, "^/([st])/([^/]+)$");
                if (share.Success && request.Method == "GET")
                    Open(share.Groups[1].Value, share.Groups[2].Value, response);
                else if (request.Path == "/v1/auth/login" && request.Method == "POST")
                    Ok(response, SignIn(request));
                else
                    Route(request, response, Authorized(request));
            }
            catch (Error e)
            {
                response.Json(new { status = "ERROR", code = e.Code, message = e.Message, type = e.Status < 500 ? "RequestError" : "ServerError" }, e.Status);
            }
        }

        static void Ok(Response response, object data)
        {
            response.Json(new { status = "OK", data });
        }

        object SignIn(Request request)
        {
            var body = request.Json;
            Account account;
            if (!_accounts.TryGetValue(body.ContainsKey("email") ? (string)body["email"] : "", out account) || !body.ContainsKey("password") || account.Password != (string)body["password"])
                throw new Error(401, "UNAUTHORIZED", "Invalid email or password");
            account.SignIns++;
            string token = Guid.NewGuid().ToString("N");
            var end = DateTime.UtcNow + account.TokenLifetime;
            _tokens[token] = Tuple.Create(account, end);
            return new { accessToken = token, expires = ((long)(end - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture) };
        }

        Account Authorized(Request request)
        {
            Tuple<Account, DateTime> session;
            if (request.BearerToken == null || !_tokens.TryGetValue(request.BearerToken, out session) || session.Item2 <= DateTime.UtcNow)
                throw new Error(401, "UNAUTHORIZED", "The access token is missing, invalid or expired");
            return session.Item1;
        }

        void Route(Request request, Response response, Account a)
        {
            string method = request.Method, path = request.Path;
            var file = Regex.Match(path, "^/v1/files/([^/]+)(/content)?$");
            var link = Regex.Match(path, "^/v1/sharelinks/([^/]+)$");
            if (path == "/v1/user" && method == "GET")
            {
                long used = Files(a).Sum(f => f.Size);
                Ok(response, new { email = a.Email, subscriptionType = a.SubscriptionType, maxUpload = a.MaxUpload, totalSpace = a.TotalSpace, usedSpace = used });
            }
            else if (path == "/v1/files" && method == "GET")
                Ok(response, new { items = Files(a).Select(f => Info(a, f)) });
            else if (path == "/v1/files/search" && method == "GET")
            {
                string cloud = request.Query["cloud"], name = request.Query["name"];
                var found = Files(a).Where(f => f.Extra["cloud"] == cloud && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.Modified).FirstOrDefault();
                if (found == null)
                    throw NotFound(name);
                Ok(response, Info(a, found));
            }
            else if (file.Success && file.Groups[2].Success && method == "PUT")
                Ok(response, Info(a, Upload(a, file.Groups[1].Value, request)));
            else if (file.Success && file.Groups[2].Success && method == "GET")
                Content(File(a, file.Groups[1].Value), request, response);
            else if (file.Success && method == "PATCH")
            {
                var node = File(a, file.Groups[1].Value);
                a.Tree.Move(node, node.Parent, ValidName(request.Json.ContainsKey("name") ? request.Json["name"] as string : null));
                Ok(response, Info(a, node));
            }
            else if (file.Success && method == "DELETE")
            {
                var node = File(a, file.Groups[1].Value);
                a.Links.RemoveAll(l => l.File == node);
                _shares.Remove(node.SharedLink);
                a.Tree.Delete(node);
                Ok(response, null);
            }
            else if (path == "/v1/sharelinks" && method == "GET")
                Ok(response, new { count = a.Links.Count, data = a.Links.Select(l => LinkInfo(a, l)) });
            else if (path == "/v1/sharelinks" && method == "POST")
                Ok(response, Reshare(a, request.Json.ContainsKey("url") ? request.Json["url"] as string : null));
            else if (link.Success && method == "DELETE")
            {
                if (a.Links.RemoveAll(l => l.Id == link.Groups[1].Value) == 0)
                    throw NotFound("Share link");
                Ok(response, null);
            }
            else
                throw new Error(404, "NOT_FOUND", "No such API: " + method + " " + path);
        }

        static IEnumerable<Node> Files(Account a)
        {
            return a.Tree.Descendants(a.Tree.Root).Where(n => !n.IsFolder);
        }

        static Node File(Account a, string id)
        {
            var node = a.Tree.Get(id);
            if (node == null || node.IsFolder)
                throw NotFound("File");
            return node;
        }

        static string ValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                throw new Error(400, "INVALID_NAME", "Invalid file name: " + name);
            return name;
        }

        // id "0": a new file in the root, stored in the cloud given ("" the account's own cloud) and shared at once; else new content.
        Node Upload(Account a, string id, Request request)
        {
            var q = request.Query;
            var node = id == "0" ? null : File(a, id);
            string name = node == null ? ValidName(q["name"]) : node.Name;
            if (request.Body.LongLength > a.MaxUpload)
                throw new Error(413, "FILE_TOO_LARGE", "The file is larger than " + a.MaxUpload + " bytes");
            if (Files(a).Sum(f => f.Size) - (node == null ? 0 : node.Size) + request.Body.LongLength > a.TotalSpace)
                throw new Error(507, "QUOTA_EXCEEDED", "Not enough space left");
            if (node == null)
            {
                node = a.Tree.Add(a.Tree.Root, name, false, request.Body);
                node.Extra["cloud"] = string.IsNullOrEmpty(q["cloud"]) ? a.Cloud : q["cloud"];
                node.SharedLink = Guid.NewGuid().ToString("N");
                _shares[node.SharedLink] = node;
            }
            else
                a.Tree.Write(node, request.Body);
            node.Extra["direct"] = q["direct"];
            node.Extra["metadata"] = q["metadata"];
            return node;
        }

        static object Info(Account a, Node f)
        {
            return new
            {
                id = f.Id, parentId = f.Parent.Id, fileSize = f.Size, name = f.Name, createTime = Iso(f.Created), modifiedTime = Iso(f.Modified),
                url = Url + "/s/" + f.SharedLink, cloud = f.Extra["cloud"], cloudUserId = a.Id,
            };
        }

        static object LinkInfo(Account a, Link l)
        {
            var f = l.File;
            return new
            {
                id = l.Id, linkUrl = Url + "/s/" + f.SharedLink, trackingUrl = Url + "/t/" + l.Id, trackingUrlExpiry = Iso(l.Expiry),
                cloudName = f.Extra["cloud"], cloudUserID = a.Id, src = l.Source, name = f.Name, created = Iso(l.Created), modified = Iso(l.Created),
                fileMetadata = new { id = f.Id, name = f.Name, shareUrl = Url + "/s/" + f.SharedLink, size = f.Size, created = Iso(f.Created), modified = Iso(f.Modified) },
            };
        }

        // A new tracked link to the file behind a share link or another tracked link of the account.
        object Reshare(Account a, string url)
        {
            var m = Regex.Match(url ?? "", "^" + Regex.Escape(Url) + "/([st])/([^/?#]+)$");
            Node node = null;
            if (m.Success && m.Groups[1].Value == "s")
                _shares.TryGetValue(m.Groups[2].Value, out node);
            else if (m.Success)
                node = a.Links.Where(l => l.Id == m.Groups[2].Value).Select(l => l.File).FirstOrDefault();
            if (node == null || a.Tree.Get(node.Id) != node)
                throw NotFound("Share link");
            var link = new Link { Id = "t" + ++_next, File = node, Source = url };
            a.Links.Add(link);
            return new
            {
                id = link.Id, name = node.Name, src = url, originalUrl = url, trackedUrl = Url + "/t/" + link.Id, created = Iso(link.Created),
                modefied = Iso(link.Created), viewCount = "0", sharesCount = a.Links.Count(l => l.File == node).ToString(CultureInfo.InvariantCulture),
            };
        }

        // A share link gives the file; a tracked link that is still shared leads to the file's share link.
        void Open(string kind, string key, Response response)
        {
            Node node;
            if (kind == "s")
            {
                if (!_shares.TryGetValue(key, out node))
                    throw NotFound("Share link");
                response.Bytes(node.Content);
                return;
            }
            var link = _accounts.Values.SelectMany(a => a.Links).FirstOrDefault(l => l.Id == key && l.Expiry > DateTime.UtcNow);
            if (link == null)
                throw NotFound("Tracked link");
            response.Redirect("/s/" + link.File.SharedLink);
        }

        static void Content(Node file, Request request, Response response)
        {
            var range = Regex.Match(request.Header("Range") ?? "", @"^bytes=(\d+)-");
            if (range.Success && long.Parse(range.Groups[1].Value) >= file.Size)
                throw new Error(416, "INVALID_RANGE", "The range starts past the end of the file");
            response.Content(request, file.Content);
        }
    }
}

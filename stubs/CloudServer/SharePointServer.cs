// Stand-in for SharePoint: an on-premises site (HTTP Basic authentication) and a SharePoint Online site (the FedAuth
// cookie from its sign-in page, for a token from the stand-in for Microsoft's security token service, extSTS.srf).
// Each site answers Lists.asmx, UserGroup.asmx and file PUT/GET/HEAD on its own file tree, whose top folders are its lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace CloudServer
{
    /// <summary>
    /// Keeps every site, list, file, token and session in memory, with its sites and accounts fixed
    /// by the constructor, so nothing survives a restart, unlike SharePoint, whose content
    /// persists; tokens and sessions never expire here either, because TokenLifetime only fills the
    /// Expires element that IssueToken sends back.
    /// </summary>
    public class SharePointServer : Provider
    {
        public const string OnPremisesHost = "intranet.contoso.com", OnlineHost = "contoso.sharepoint.com";
        const string StsHost = "login.microsoftonline.com", NotFound = "0x81020020", NameTaken = "0x81020073";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Sp = "http://schemas.microsoft.com/sharepoint/soap/",
            Dir = "http://schemas.microsoft.com/sharepoint/soap/directory/", Rs = "urn:schemas-microsoft-com:rowset", Z = "#RowsetSchema",
            Soap12 = "http://www.w3.org/2003/05/soap-envelope", Wst = "http://schemas.xmlsoap.org/ws/2005/02/trust",
            Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",
            Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd",
            Wsp = "http://schemas.xmlsoap.org/ws/2004/09/policy", Wsa = "http://www.w3.org/2005/08/addressing";

        public class User
        {
            public string Name, Password, Email;
            public bool Admin;
            public int Id;
            public string Claims { get { return (Name.Contains("@") ? "i:0#.f|membership|" : "i:0#.w|") + Name; } }
        }

        public class Site
        {
            public string Host, Web;        // the web's server-relative URL: "/sites/team", or "" for the root web
            public bool Online;
            public readonly FileTree Tree = new FileTree();
            public readonly List<User> Users = new List<User>();

            public Node AddList(string title, string url, string template = "101")
            {
                var list = Tree.Add(Tree.Root, url, true);
                list.Extra["ListId"] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                list.Extra["Title"] = title;
                list.Extra["Template"] = template;
                return list;
            }
        }

        readonly List<Site> _sites = new List<Site>();
        readonly Dictionary<string, Tuple<Site, User>> _tokens = new Dictionary<string, Tuple<Site, User>>();
        readonly Dictionary<string, Tuple<Site, User>> _sessions = new Dictionary<string, Tuple<Site, User>>();

        public int SignIns { get; private set; }
        public TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        public SharePointServer()
        {
            var onPremises = NewSite(OnPremisesHost, "/sites/team", false);
            onPremises.Users.Add(new User { Id = 1, Name = @"CONTOSO\alice", Password = "alice-pass", Email = "alice@contoso.com", Admin = true });
            onPremises.Users.Add(new User { Id = 2, Name = @"CONTOSO\bob", Password = "bob-pass", Email = "bob@contoso.com" });
            var online = NewSite(OnlineHost, "", true);
            online.Users.Add(new User { Id = 7, Name = "carol@contoso.onmicrosoft.com", Password = "carol:pass", Email = "carol@contoso.onmicrosoft.com" });
            // a site of the same tenant, which its sign-in reaches too
            var marketing = NewSite(OnlineHost, "/sites/marketing", true);
            marketing.Users.Add(online.Users[0]);
            marketing.AddList("Campaigns", "Campaigns");
        }

        Site NewSite(string host, string web, bool online)
        {
            var site = new Site { Host = host, Web = web, Online = online };
            _sites.Add(site);
            site.AddList("Documents", "Shared Documents");
            site.AddList("Tasks", "Tasks", "107");
            return site;
        }

        public override string[] Hosts { get { return new[] { OnPremisesHost, OnlineHost, StsHost + "/extSTS.srf" }; } }

        // the host's first site (its top one)
        public Site SiteOf(string host) { return _sites.FirstOrDefault(s => string.Equals(s.Host, host, StringComparison.OrdinalIgnoreCase)); }

        public override void Handle(Request request, Response response)
        {
            if (request.Host == StsHost)
            {
                IssueToken(request, response);
                return;
            }
            // the site of the host whose web is the longest start of the path
            var site = _sites.Where(s => string.Equals(s.Host, request.Host, StringComparison.OrdinalIgnoreCase)
                && (request.Path + "/").StartsWith(s.Web + "/", StringComparison.OrdinalIgnoreCase)).OrderByDescending(s => s.Web.Length).FirstOrDefault();
            if (site == null)
            {
                response.Text("Not found", status: 404);
                return;
            }
            string path = request.Path.Substring(site.Web.Length).ToLowerInvariant();
            if (site.Online && path == "/_forms/default.aspx" && request.Query["wa"] == "wsignin1.0")
            {
                SignIn(site, request, response);
                return;
            }
            var user = site.Online ? SessionUser(site, request) : site.Users.FirstOrDefault(u =>
                request.BasicCredentials != null && string.Equals(u.Name, request.BasicCredentials[0], StringComparison.OrdinalIgnoreCase) && u.Password == request.BasicCredentials[1]);
            if (user == null)
            {
                if (!site.Online)
                    response.Headers["WWW-Authenticate"] = "Basic realm=\"" + site.Host + "\"";
                response.Text(site.Online ? "403 FORBIDDEN" : "401 UNAUTHORIZED", status: site.Online ? 403 : 401);
            }
            else if (request.Method == "POST" && (path == "/_vti_bin/lists.asmx" || path == "/_vti_bin/usergroup.asmx"))
            {
                var operation = XDocument.Parse(request.Text).Root.Element(Soap + "Body").Elements().First();
                if (operation.Name == Dir + "GetUserInfo")
                    GetUserInfo(site, operation, response);
                else
                    Lists(site, operation, response);
            }
            else
                File(site, request, response);
        }

        // extSTS.srf: a UsernameToken for a site of ours gives a token for its sign-in page, a fault for anything else.
        void IssueToken(Request request, Response response)
        {
            var rst = XDocument.Parse(request.Text);
            string name = (string)rst.Descendants(Wsse + "Username").FirstOrDefault(), password = (string)rst.Descendants(Wsse + "Password").FirstOrDefault();
            var appliesTo = rst.Descendants(Wsp + "AppliesTo").Descendants(Wsa + "Address").Select(a => new Uri(a.Value)).FirstOrDefault();
            Site site = appliesTo == null ? null : SiteOf(appliesTo.Host);
            var user = site != null && site.Online
                ? site.Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase) && u.Password == password) : null;
            XElement body;
            if (user == null)
                body = new XElement(Soap12 + "Fault",
                    new XElement(Soap12 + "Code", new XElement(Soap12 + "Value", "S:Sender"), new XElement(Soap12 + "Subcode", new XElement(Soap12 + "Value", "wst:FailedAuthentication"))),
                    new XElement(Soap12 + "Reason", new XElement(Soap12 + "Text", "Authentication Failure")));
            else
            {
                string token = "t=" + Guid.NewGuid().ToString("N") + "&p=";
                _tokens[token] = Tuple.Create(site, user);
                body = new XElement(Wst + "RequestSecurityTokenResponse",
                    new XElement(Wst + "Lifetime", new XElement(Wsu + "Created", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                        new XElement(Wsu + "Expires", XmlConvert.ToString(DateTime.UtcNow + TokenLifetime, XmlDateTimeSerializationMode.Utc))),
                    new XElement(Wst + "RequestedSecurityToken", new XElement(Wsse + "BinarySecurityToken", new XAttribute("Id", "Compact0"), token)));
            }
            response.Xml(new XElement(Soap12 + "Envelope", new XAttribute(XNamespace.Xmlns + "S", Soap12), new XAttribute(XNamespace.Xmlns + "wst", Wst),
                new XElement(Soap12 + "Body", body)).ToString());
        }

        // _forms/default.aspx?wa=wsignin1.0: the token (once) for the FedAuth and rtFa cookies of the site.
        void SignIn(Site site, Request request, Response response)
        {
            Tuple<Site, User> owner;
            if (!_tokens.TryGetValue(request.Text, out owner) || owner.Item1 != site)
            {
                response.Text("403 FORBIDDEN", status: 403);
                return;
            }
            _tokens.Remove(request.Text);
            SignIns++;
            string session = Guid.NewGuid().ToString("N");
            _sessions[session] = owner;
            response.Cookies.Add("FedAuth=" + session + "; path=/; secure; HttpOnly");
            response.Cookies.Add("rtFa=" + Guid.NewGuid().ToString("N") + "; path=/; secure; HttpOnly");
            response.Redirect(site.Web + "/");
        }

        User SessionUser(Site site, Request request)
        {
            Tuple<Site, User> owner;
            var fedAuth = (request.Header("Cookie") ?? "").Split(';').Select(c => c.Trim()).FirstOrDefault(c => c.StartsWith("FedAuth="));
            return fedAuth != null && _sessions.TryGetValue(fedAuth.Substring(8), out owner) && owner.Item1.Host == site.Host ? owner.Item2 : null;
        }

        static void Reply(Response response, XNamespace ns, string operation, params object[] result)
        {
            response.Xml(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", new XElement(ns + (operation + "Response"), new XElement(ns + (operation + "Result"), result)))).ToString());
        }

        static void Fault(Response response, string code, string text)
        {
            response.Xml(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", new XElement(Soap + "Fault",
                new XElement("faultcode", "soap:Server"), new XElement("faultstring", "Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown."),
                new XElement("detail", new XElement(Sp + "errorstring", text), new XElement(Sp + "errorcode", code))))).ToString(), 500);
        }

        void GetUserInfo(Site site, XElement operation, Response response)
        {
            var user = site.Users.FirstOrDefault(u => string.Equals(u.Claims, (string)operation.Element(Dir + "userLoginName"), StringComparison.OrdinalIgnoreCase));
            if (user == null)
                Fault(response, "0x80131600", "User cannot be found.");
            else
                Reply(response, Dir, "GetUserInfo", new XElement(Dir + "GetUserInfo", new XElement(Dir + "User", new XAttribute("ID", user.Id),
                    new XAttribute("Name", user.Name), new XAttribute("LoginName", user.Claims), new XAttribute("Email", user.Email), new XAttribute("IsSiteAdmin", user.Admin ? "True" : "False"))));
        }

        static string Time(DateTime time, string format = "yyyy-MM-dd HH:mm:ss")
        {
            return time.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        }

        static XElement ListXml(Site site, Node list)
        {
            string template = list.Extra["Template"];
            // The List element carries only these attributes and no Fields schema, unlike
            // SharePoint's GetList and AddList replies, which describe the list's fields.
            return new XElement(Sp + "List", new XAttribute("ID", list.Extra["ListId"]), new XAttribute("Title", list.Extra["Title"]),
                new XAttribute("DefaultViewUrl", site.Web + (template == "101" ? "/" + list.Name + "/Forms" : "/Lists/" + list.Name) + "/AllItems.aspx"),
                new XAttribute("WebFullUrl", site.Web == "" ? "/" : site.Web), new XAttribute("BaseType", template == "101" ? "1" : "0"),
                new XAttribute("ServerTemplate", template), new XAttribute("Created", Time(list.Created, "yyyyMMdd HH:mm:ss")), new XAttribute("Modified", Time(list.Modified, "yyyyMMdd HH:mm:ss")));
        }

        static XElement Row(Site site, Node node)
        {
            string prefix = node.Id + ";#";
            return new XElement(Z + "row", new XAttribute("ows_ID", node.Id), new XAttribute("ows_FileLeafRef", prefix + node.Name),
                new XAttribute("ows_FileRef", prefix + (site.Web + site.Tree.PathOf(node)).TrimStart('/')),
                new XAttribute("ows_Created_x0020_Date", prefix + Time(node.Created)), new XAttribute("ows_Last_x0020_Modified", prefix + Time(node.Modified)),
                new XAttribute("ows_FSObjType", prefix + (node.IsFolder ? "1" : "0")), node.IsFolder ? null : new XAttribute("ows_FileSizeDisplay", node.Size));
        }

        static Node FindList(Site site, string name)
        {
            return site.Tree.ChildrenOf(site.Tree.Root).FirstOrDefault(l => string.Equals(l.Extra["ListId"], name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(l.Extra["Title"], name, StringComparison.OrdinalIgnoreCase));
        }

        static Node ListOf(Site site, Node node)
        {
            while (node != null && node.Parent != site.Tree.Root)
                node = node.Parent;
            return node;
        }

        // An item by its absolute, server-relative or web-relative URL.
        static Node Resolve(Site site, string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http"))
                url = Uri.UnescapeDataString(uri.AbsolutePath);
            if (url.StartsWith("/"))
            {
                if (!url.StartsWith(site.Web + "/", StringComparison.OrdinalIgnoreCase))
                    return null;
                url = url.Substring(site.Web.Length);
            }
            return site.Tree.ByPath(url);
        }

        void Lists(Site site, XElement operation, Response response)
        {
            string operationName = operation.Name.LocalName, listName = (string)operation.Element(Sp + "listName");
            if (operationName == "GetListCollection")
            {
                Reply(response, Sp, operationName, new XElement(Sp + "Lists", site.Tree.ChildrenOf(site.Tree.Root).Select(l => ListXml(site, l))));
                return;
            }
            if (operationName == "AddList")
            {
                if (FindList(site, listName) != null || site.Tree.Child(site.Tree.Root, listName) != null)
                    Fault(response, "0x81020012", "A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
                else
                    Reply(response, Sp, operationName, ListXml(site, site.AddList(listName, listName, (string)operation.Element(Sp + "templateID"))));
                return;
            }
            var list = FindList(site, listName);
            if (list == null)
                Fault(response, "0x82000006", "List does not exist.");
            else if (operationName == "GetList")
                Reply(response, Sp, operationName, ListXml(site, list));
            else if (operationName == "DeleteList")
            {
                site.Tree.Delete(list);
                Reply(response, Sp, operationName);
            }
            else if (operationName == "GetListItems")
                GetListItems(site, list, operation, response);
            else if (operationName == "UpdateListItems")
                Reply(response, Sp, operationName, new XElement(Sp + "Results", operation.Descendants(Sp + "Method").Select(m => UpdateListItem(site, list, m))));
            else
                Fault(response, "0x80004005", "Unknown operation " + operationName);
        }

        // Direct children of the QueryOptions folder, filtered by a FileLeafRef Eq or Contains, rowLimit at a time, by ID.
        void GetListItems(Site site, Node list, XElement operation, Response response)
        {
            var options = operation.Descendants(Sp + "QueryOptions").FirstOrDefault();
            string folderUrl = options == null ? null : (string)options.Element(Sp + "Folder");
            var folder = string.IsNullOrEmpty(folderUrl) ? list : Resolve(site, folderUrl);
            // Only the first condition under Where is read and its FieldRef is ignored: Eq
            // compares the item's name and every other operator becomes a substring match on the
            // name, unlike SharePoint, which applies the named field and operator.
            var condition = operation.Descendants(Sp + "Where").Elements().FirstOrDefault();
            string value = condition == null ? null : (string)condition.Element(Sp + "Value");
            var paging = options == null ? null : options.Element(Sp + "Paging");
            string position = paging == null ? null : (string)paging.Attribute("ListItemCollectionPositionNext");
            int after = string.IsNullOrEmpty(position) ? 0 : int.Parse(HttpUtility.ParseQueryString(position)["p_ID"]);
            int rowLimit = (int?)operation.Element(Sp + "rowLimit") ?? 100;

            // Only direct children of the folder are returned; a Scope="Recursive" view attribute
            // in QueryOptions is ignored here, whereas SharePoint then returns items from every
            // subfolder too.
            var items = folder == null || !folder.IsFolder || ListOf(site, folder) != list ? new List<Node>() : site.Tree.ChildrenOf(folder)
                .Where(n => value == null || (condition.Name.LocalName == "Eq" ? string.Equals(n.Name, value, StringComparison.OrdinalIgnoreCase)
                    : n.Name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0))
                .Where(n => int.Parse(n.Id) > after).OrderBy(n => int.Parse(n.Id)).ToList();
            var page = items.Take(rowLimit).ToList();
            // Every row carries the same fixed ows_ fields whatever ViewFields asks for, unlike
            // SharePoint, which returns the fields requested.
            var data = new XElement(Rs + "data", new XAttribute("ItemCount", page.Count), page.Select(n => Row(site, n)));
            if (items.Count > rowLimit)
                data.Add(new XAttribute("ListItemCollectionPositionNext", "Paged=TRUE&p_ID=" + page.Last().Id));
            Reply(response, Sp, "GetListItems", new XElement(Sp + "listitems", new XAttribute(XNamespace.Xmlns + "rs", Rs), new XAttribute(XNamespace.Xmlns + "z", Z), data));
        }

        // One Method of a Batch: New (folder), Update (rename), Move or Delete.
        static XElement UpdateListItem(Site site, Node list, XElement method)
        {
            var fields = method.Elements(Sp + "Field").ToDictionary(f => (string)f.Attribute("Name"), f => f.Value);
            string command = (string)method.Attribute("Cmd"), error = null, value;
            var item = site.Tree.Get(fields.TryGetValue("ID", out value) ? value : null);
            if (command != "New" && (item == null || ListOf(site, item) != list || item == list))
                error = NotFound;
            else if (command == "New")
            {
                // New always creates a folder named by BaseName and ignores FSObjType, whereas
                // SharePoint creates an ordinary list item unless the batch asks for a folder.
                string path = fields["BaseName"].Trim('/');
                var parent = site.Tree.ByPath(list.Name + "/" + (path.Contains("/") ? path.Substring(0, path.LastIndexOf('/')) : ""));
                string name = path.Substring(path.LastIndexOf('/') + 1);
                if (parent == null || !parent.IsFolder)
                    error = NotFound;
                else if (site.Tree.Child(parent, name) != null)
                    error = NameTaken;
                else
                    item = site.Tree.Add(parent, name, true);
            }
            else if (command == "Update")
            {
                // Update only renames the item from BaseName, keeping a file's extension, and
                // ignores every other field of the Method, which SharePoint would write to the
                // item.
                string name = fields["BaseName"] + (item.IsFolder || !item.Name.Contains(".") ? "" : item.Name.Substring(item.Name.LastIndexOf('.')));
                var other = site.Tree.Child(item.Parent, name);
                if (other != null && other != item)
                    error = NameTaken;
                else
                    site.Tree.Move(item, item.Parent, name);
            }
            else if (command == "Move")
            {
                string target = fields["MoveNewUrl"].TrimEnd('/');
                var parent = Resolve(site, target.Substring(0, Math.Max(0, target.LastIndexOf('/'))));
                string name = target.Substring(target.LastIndexOf('/') + 1);
                if (parent == null || !parent.IsFolder || parent == site.Tree.Root)
                    error = NotFound;
                else if (site.Tree.Child(parent, name) != null)
                    error = NameTaken;
                else
                    site.Tree.Move(item, parent, name);
            }
            else if (command == "Delete")
                site.Tree.Delete(item);
            return new XElement(Sp + "Result", new XAttribute("ID", method.Attribute("ID").Value + "," + command),
                new XElement(Sp + "ErrorCode", error ?? "0x00000000"),
                error == null ? null : new XElement(Sp + "ErrorText", error == NotFound ? "Item does not exist. It may have been deleted by another user." : "The file or folder name is already in use."),
                error == null && command != "Delete" ? Row(site, item) : null);
        }

        // A document by its URL, each segment escaped: GET and HEAD read it, PUT writes it into an existing folder of a list.
        void File(Site site, Request request, Response response)
        {
            var names = request.RawPath.Substring(site.Web.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
            var parent = site.Tree.Root;
            foreach (var name in names.Take(names.Count - 1))
                parent = parent == null || !parent.IsFolder ? null : site.Tree.Child(parent, name);
            var node = parent == null || names.Count == 0 ? null : site.Tree.Child(parent, names.Last());
            if (request.Method == "PUT")
            {
                if (parent == null || !parent.IsFolder || parent == site.Tree.Root || names.Last().Contains("/") || (node != null && node.IsFolder))
                    response.Text("409 CONFLICT", status: 409);
                else if (node != null)
                {
                    site.Tree.Write(node, request.Body);
                    response.Status = 200;
                }
                else
                {
                    site.Tree.Add(parent, names.Last(), false, request.Body);
                    response.Status = 201;
                }
            }
            else if (node == null || node.IsFolder || (request.Method != "GET" && request.Method != "HEAD"))
                response.Text("404 NOT FOUND", status: 404);
            else
                response.Bytes(node.Content);
        }
    }
}

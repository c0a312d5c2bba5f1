// Stand-in for CloudMe (www.cloudme.com/v1): the SOAP calls (dispatched on the soapaction header) and the REST folder,
// document and webshare calls, behind HTTP Basic authentication, on one file tree per account.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CloudServer
{
    public class CloudMeServer : Provider
    {
        public class Account
        {
            public string Name, Password, UserId, Email, Group = "users";
            public long QuotaLimit = 3L << 30, MaxFileSize = 150L << 20;
            public FileTree Tree;
            public readonly Dictionary<string, Node> Webshares = new Dictionary<string, Node>();
        }

        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Xcr = "http://xcerion.com/xcRepository.xsd",
            Atom = "http://www.w3.org/2005/Atom", Dc = "http://xcerion.com/directory.xsd", Fs = "http://xcerion.com/folders.xsd",
            Os = "http://a9.com/-/spec/opensearch/1.1/";

        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        long _next = 562958543355000;

        public override string[] Hosts { get { return new[] { "www.cloudme.com" }; } }

        string NewId() { return (++_next).ToString(); }

        // An account with its home folder, the Documents system folder and the trash can.
        public Account AddUser(string name, string password)
        {
            var account = new Account { Name = name, Password = password, UserId = NewId(), Email = name + "@example.org", Tree = new FileTree(NewId(), name, NewId) };
            _accounts[name] = account;
            account.Tree.Add(account.Tree.Root, "Documents", true).Extra["system"] = "documents";
            account.Tree.Add(account.Tree.Root, "Trash", true).Extra["system"] = "trashcan";
            return account;
        }

        class Fault : Exception
        {
            public readonly int Status;
            public Fault(string error, int status = 500) : base(error) { Status = status; }
        }

        public override void Handle(Request request, Response response)
        {
            var credentials = request.BasicCredentials;
            Account account = null;
            if (credentials == null || !_accounts.TryGetValue(credentials[0], out account) || account.Password != credentials[1])
            {
                response.Headers["WWW-Authenticate"] = "Basic realm=\"os@xcerion.com\"";
                WriteFault(response, new Fault(credentials == null ? "Authentication required" : account == null ? "User not found" : "Invalid password", 401));
                return;
            }
            try
            {
                Route(account, request, response);
            }
            catch (Fault fault)
            {
                WriteFault(response, fault);
            }
        }

        void Route(Account account, Request request, Response response)
        {
            var s = request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            bool post = request.Method == "POST";
            if (s.Length == 1 && s[0] == "v1" && post)
                Call(account, request.Header("soapaction"), XDocument.Parse(request.Text).Root.Element(Soap + "Body").Elements().First(), response);
            else if (s.Length == 3 && s[1] == "folders" && request.Method == "GET")
                ListFolders(account, s[2], response);
            else if (s.Length == 4 && s[1] == "folders" && post)
                Restore(account, s[2], s[3], true, request, response);
            else if (s.Length == 3 && s[1] == "documents" && post)
                Upload(account, s[2], request, response);
            else if (s.Length == 5 && s[1] == "documents" && s[4] == "restore" && post)
                Restore(account, s[2], s[3], false, request, response);
            else if (s.Length >= 4 && s[1] == "documents" && request.Method == "GET")
                response.Content(request, Document(account, null, s[3]).Content);
            else if (s.Length == 4 && s[1] == "users" && s[3] == "webshares" && post)
                Share(account, s[2], XElement.Parse(request.Text), response);
            else
                throw new Fault("Not found", 404);
        }

        void Call(Account account, string action, XElement op, Response response)
        {
            var tree = account.Tree;
            switch (action)
            {
                case "login":
                    Reply(response, action, new XElement("userid", account.UserId), new XElement("username", account.Name), new XElement("home", tree.Root.Id),
                        new XElement("drives", new XElement("drive", new XElement("folderId", tree.Root.Id),
                            new XElement("currentSize", tree.Descendants(tree.Root).Sum(n => n.Size)),
                            new XElement("quotaLimit", account.QuotaLimit), new XElement("maxFileSize", account.MaxFileSize))));
                    break;
                case "getUserEntry":
                    if (Id(op, "user") != account.UserId)
                        throw new Fault("User not found");
                    Reply(response, action, new XElement(Atom + "entry", new XElement(Dc + "group", account.Group), new XElement(Dc + "user", account.UserId),
                        new XElement(Atom + "author", new XElement(Atom + "name", account.Name)), new XElement(Dc + "email", account.Email)));
                    break;
                case "queryFolder":
                    string query = Name(op, "query");
                    var found = tree.ChildrenOf(Folder(account, Id(op, "folder"))).Where(n => !n.IsFolder && n.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    Reply(response, action, new XElement(Atom + "feed", new XElement(Os + "totalResults", found.Count),
                        found.Skip(int.Parse(op.Element("offset").Value)).Take(int.Parse(op.Element("count").Value)).Select(Entry)));
                    break;
                case "loadMetadata":
                    var folder = Folder(account, Id(op, "folder"));
                    string byId = Id(op, "document");
                    var document = byId != null ? Document(account, folder.Id, byId) : tree.Child(folder, Name(op, "document"));
                    if (document == null || document.IsFolder)
                        throw new Fault("Document not found.");
                    Reply(response, action, Entry(document));
                    break;
                case "newFolder":
                    var parent = Folder(account, Id(op, "folder"));
                    if (tree.Child(parent, Name(op, "childFolder")) != null)
                        throw new Fault("Folder already exists.");
                    Reply(response, action, new XElement("newFolderId", tree.Add(parent, Name(op, "childFolder"), true).Id));
                    break;
                case "modifyFolder":
                    tree.Move(Folder(account, Id(op, "childFolder"), Id(op, "folder")), Folder(account, Id(op, "folder")), Name(op, "name"));
                    Reply(response, action);
                    break;
                case "renameDocument":
                    document = Document(account, Id(op, "folder"), Id(op, "document"));
                    tree.Move(document, document.Parent, Free(tree, document, document.Parent, Name(op, "newName")));
                    Reply(response, action, Entry(document));
                    break;
                case "deleteFolder":
                    tree.MoveToTrash(Folder(account, Id(op, "childFolder"), Id(op, "folder")));
                    Reply(response, action);
                    break;
                case "deleteDocument":
                    tree.MoveToTrash(Document(account, Id(op, "folder"), Id(op, "document")));
                    Reply(response, action);
                    break;
                case "moveFolder":
                    tree.Move(Folder(account, Id(op, "srcChildFolder"), Id(op, "srcFolder")), Folder(account, Id(op, "dstFolder")), Name(op, "name"));
                    Reply(response, action);
                    break;
                case "moveDocument":
                case "copyDocument":
                    document = Document(account, Id(op, "srcFolder"), Id(op, "srcDocument"));
                    var target = Folder(account, Id(op, "dstFolder"));
                    string name = Free(tree, action == "moveDocument" ? document : null, target, Name(op, "dstDocument"));
                    if (action == "copyDocument")
                        document = tree.Copy(document, target, name);
                    else
                        tree.Move(document, target, name);
                    Reply(response, action, Entry(document));
                    break;
                default:
                    throw new Fault("Unknown soapaction " + action);
            }
        }

        // The name for the document in the folder, unless another entry there has it.
        static string Free(FileTree tree, Node document, Node folder, string name)
        {
            var other = tree.Child(folder, name);
            if (other != null && other != document)
                throw new Fault("Document already exists.");
            return name;
        }

        void ListFolders(Account account, string id, Response response)
        {
            var folder = Folder(account, id);
            response.Xml(new XElement(Fs + "folder", new XAttribute("id", folder.Id), new XAttribute("name", folder.Name),
                account.Tree.ChildrenOf(folder).Where(n => n.IsFolder).Select(n => new XElement(Fs + "folder", new XAttribute("id", n.Id), new XAttribute("name", n.Name),
                    n.Extra.ContainsKey("system") ? new XAttribute("system", n.Extra["system"]) : null))).ToString());
        }

        // multipart/form-data with the fields folder_id and file; a document of the same name is overwritten
        void Upload(Account account, string folderId, Request request, Response response)
        {
            var folder = Folder(account, folderId);
            var latin1 = Encoding.GetEncoding(28591);
            string boundary = "--" + Regex.Match(request.Header("Content-Type"), "boundary=\"?([^\";]+)").Groups[1].Value;
            foreach (var part in latin1.GetString(request.Body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n");
                var fileName = Regex.Match(Encoding.UTF8.GetString(latin1.GetBytes(part.Substring(0, Math.Max(headEnd, 0)))), "name=\"file\"; filename=\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (headEnd < 0 || !fileName.Success)
                    continue;
                string name = fileName.Groups[1].Value.Replace("\\\"", "\"");
                var content = latin1.GetBytes(part.Substring(headEnd + 4, part.Length - headEnd - 6));
                var document = account.Tree.Child(folder, name);
                if (document != null && document.IsFolder)
                    throw new Fault("Document already exists.");
                if (document == null)
                    document = account.Tree.Add(folder, name, false, content);
                else
                    account.Tree.Write(document, content);
                response.Text(Entry(document).ToString(), "application/atom+xml; charset=utf-8");
                return;
            }
            throw new Fault("No file", 400);
        }

        void Restore(Account account, string parentId, string id, bool isFolder, Request request, Response response)
        {
            var node = account.Tree.Get(id);
            if (node == null || !node.Trashed || node.IsFolder != isFolder || node.Parent.Id != parentId)
                throw new Fault(isFolder ? "Folder not found." : "Document not found.");
            account.Tree.Restore(node);
            node.Name = Unescape(XElement.Parse(request.Text).Attribute("newName").Value);
            if (isFolder)
                response.Text("");
            else
                response.Text(Entry(node).ToString(), "application/atom+xml; charset=utf-8");
        }

        void Share(Account account, string userId, XElement webshare, Response response)
        {
            if (userId != account.UserId)
                throw new Fault("User not found", 404);
            var folder = webshare.Element("folder");
            var document = webshare.Element("document");
            var node = folder != null ? Folder(account, folder.Attribute("id").Value) : Document(account, document.Attribute("folder").Value, document.Attribute("id").Value);
            string name = Unescape(webshare.Attribute("name").Value);
            account.Webshares[name] = node;
            node.SharedLink = "http://my.cloudme.com/" + Uri.EscapeDataString(account.Name) + "/" + Uri.EscapeDataString(name);
            response.Xml(new XElement("webshare", new XAttribute("id", NewId()), new XAttribute("name", name)).ToString());
        }

        static string Id(XElement op, string name)
        {
            var element = op.Element(name);
            return element == null || element.Attribute("id") == null ? null : element.Attribute("id").Value;
        }

        // the client doubles backslashes in names
        static string Name(XElement op, string name)
        {
            return Unescape(op.Element(name).Value);
        }

        static string Unescape(string name)
        {
            return name.Replace(@"\\", @"\");
        }

        // A folder or document that is neither in the trash nor under a folder there, in the given parent folder if one is named.
        static Node Live(Account account, string id, string parentId, bool isFolder)
        {
            var node = account.Tree.Get(id);
            if (node == null || node.IsFolder != isFolder || (parentId != null && (node.Parent == null || node.Parent.Id != parentId)))
                return null;
            for (var n = node; n != null; n = n.Parent)
                if (n.Trashed)
                    return null;
            return node;
        }

        static Node Folder(Account account, string id, string parentId = null)
        {
            return Live(account, id, parentId, true) ?? throw new Fault("Folder not found.");
        }

        static Node Document(Account account, string parentId, string id)
        {
            return Live(account, id, parentId, false) ?? throw new Fault("Document not found.");
        }

        static XElement Entry(Node document)
        {
            return new XElement(Atom + "entry",
                new XElement(Atom + "title", document.Name),
                new XElement(Atom + "published", XmlConvert.ToString(document.Created, XmlDateTimeSerializationMode.Utc)),
                new XElement(Atom + "updated", XmlConvert.ToString(document.Modified, XmlDateTimeSerializationMode.Utc)),
                new XElement(Atom + "link", new XAttribute("rel", "alternate"), new XAttribute("length", document.Size),
                    new XAttribute("href", "http://www.cloudme.com/v1/documents/" + document.Parent.Id + "/" + document.Id + "/1/" + Uri.EscapeDataString(document.Name))),
                new XElement(Dc + "folder", document.Parent.Id),
                new XElement(Dc + "document", document.Id));
        }

        static void Reply(Response response, string action, params object[] content)
        {
            response.Xml(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP-ENV", Soap),
                new XElement(Soap + "Body", new XElement(Xcr + (action + "Response"), content))).ToString(SaveOptions.DisableFormatting));
        }

        static void WriteFault(Response response, Fault fault)
        {
            response.Xml(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP-ENV", Soap),
                new XElement(Soap + "Body", new XElement(Soap + "Fault", new XElement("faultcode", "SOAP-ENV:Client"),
                    new XElement("faultstring", fault.Message), new XElement("detail", new XElement("error", fault.Message))))).ToString(), fault.Status);
        }
    }
}

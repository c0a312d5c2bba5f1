// Stand-in for the cloud services: the file tree behind a provider's API, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudServer
{
    /// <summary>
    /// Keeps a provider's files and folders in memory as Node objects, indexed by id in a
    /// dictionary and linked through Parent and Children lists. Ids come from the optional factory,
    /// or else count up from 1. Trashing only sets a flag and remembers the old parent. Restore
    /// moves a node to the root when that parent is gone or trashed. Delete removes the whole
    /// subtree from both the dictionary and the links.
    /// </summary>
    public class Node
    {
        public string Id;
        public string Name;
        public Node Parent;
        public bool IsFolder;
        public byte[] Content = new byte[0];
        public DateTime Created = DateTime.UtcNow;
        public DateTime Modified = DateTime.UtcNow;
        public int Version = 1;              // grows with every change of content or name
        public bool Trashed;
        public Node TrashedFrom;             // the parent it had before it went to the trash
        public string SharedLink;
        public readonly Dictionary<string, string> Extra = new Dictionary<string, string>();
        internal readonly List<Node> Children = new List<Node>();

        public long Size { get { return IsFolder ? 0 : Content.LongLength; } }
        public string ETag { get { return Id + "-" + Version; } }
        public string Sha1 { get { using (var sha = System.Security.Cryptography.SHA1.Create()) return BitConverter.ToString(sha.ComputeHash(Content)).Replace("-", "").ToLowerInvariant(); } }
    }

    public class FileTree
    {
        readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
        readonly Func<string> _newId;
        int _next;

        // Ids come from newId, or count up from 1 after the root's id.
        public FileTree(string rootId = "0", string rootName = "", Func<string> newId = null)
        {
            _newId = newId ?? (() => (++_next).ToString());
            Root = new Node { Id = rootId, Name = rootName, IsFolder = true };
            _nodes[rootId] = Root;
        }

        public Node Root { get; private set; }

        public Node Get(string id)
        {
            Node node;
            return id != null && _nodes.TryGetValue(id, out node) ? node : null;
        }

        public IEnumerable<Node> ChildrenOf(Node folder, bool trashed = false)
        {
            return folder.Children.Where(c => c.Trashed == trashed).OrderBy(c => !c.IsFolder).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public Node Child(Node folder, string name)
        {
            return folder.Children.FirstOrDefault(c => !c.Trashed && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<Node> Descendants(Node folder)
        {
            foreach (var child in ChildrenOf(folder))
            {
                yield return child;
                if (child.IsFolder)
                    foreach (var grandChild in Descendants(child))
                        yield return grandChild;
            }
        }

        public IEnumerable<Node> Trash { get { return _nodes.Values.Where(n => n.Trashed).ToList(); } }

        public Node Add(Node parent, string name, bool folder, byte[] content = null, string id = null)
        {
            var node = new Node { Id = id ?? _newId(), Name = name, IsFolder = folder, Parent = parent, Content = content ?? new byte[0] };
            _nodes[node.Id] = node;
            parent.Children.Add(node);
            return node;
        }

        public void Write(Node file, byte[] content)
        {
            file.Content = content;
            file.Modified = DateTime.UtcNow;
            file.Version++;
        }

        public void Move(Node node, Node parent, string name = null)
        {
            node.Parent.Children.Remove(node);
            node.Parent = parent;
            parent.Children.Add(node);
            if (name != null)
                node.Name = name;
            node.Modified = DateTime.UtcNow;
            node.Version++;
        }

        public Node Copy(Node node, Node parent, string name = null)
        {
            var copy = Add(parent, name ?? node.Name, node.IsFolder, (byte[])node.Content.Clone());
            foreach (var child in ChildrenOf(node))
                Copy(child, copy);
            return copy;
        }

        public void Delete(Node node)
        {
            foreach (var child in node.Children.ToList())
                Delete(child);
            node.Parent.Children.Remove(node);
            _nodes.Remove(node.Id);
        }

        public void MoveToTrash(Node node)
        {
            node.Trashed = true;
            node.TrashedFrom = node.Parent;
        }

        public void Restore(Node node)
        {
            node.Trashed = false;
            if (!_nodes.ContainsKey(node.Parent.Id) || node.Parent.Trashed)
                Move(node, Root);
        }

        // "/a/b" from the root; the root is "/"
        public string PathOf(Node node)
        {
            var names = new List<string>();
            for (var n = node; n != Root; n = n.Parent)
                names.Insert(0, n.Name);
            return "/" + string.Join("/", names);
        }

        public Node ByPath(string path)
        {
            var node = Root;
            foreach (var name in (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node = node.IsFolder ? Child(node, name) : null;
                if (node == null)
                    return null;
            }
            return node;
        }
    }
}

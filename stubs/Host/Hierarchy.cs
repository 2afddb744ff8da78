// Stand-in for the host application's framework: hierarchy paths, the hierarchy tree and resources.
namespace Keysight.CommandExpert.InstrumentAbstraction
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class HierarchyPath
    {
        private readonly List<string> _segments;

        public HierarchyPath() : this(new string[0], '/')
        {
        }

        public HierarchyPath(string text)
            : this((text ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), '/')
        {
        }

        public HierarchyPath(HierarchyPath parent, string name)
            : this(parent._segments.Concat(new[] { name }), parent.Delimiter)
        {
        }

        public HierarchyPath(HierarchyPath path, int start, int count, char delimiter)
            : this(path._segments.Skip(start).Take(count), delimiter)
        {
        }

        private HierarchyPath(IEnumerable<string> segments, char delimiter)
        {
            _segments = segments.ToList();
            Delimiter = delimiter;
        }

        public char Delimiter { get; private set; }

        public int Count
        {
            get { return _segments.Count; }
        }

        public string this[int index]
        {
            get { return _segments[index]; }
            set { _segments[index] = value; }
        }

        public string Name
        {
            get { return _segments.Count == 0 ? "" : _segments[_segments.Count - 1]; }
            set { _segments[_segments.Count - 1] = value; }
        }

        public string Text
        {
            get { return string.Join(Delimiter.ToString(), _segments); }
        }

        public override bool Equals(object obj)
        {
            var other = obj as HierarchyPath;
            return other != null && _segments.SequenceEqual(other._segments);
        }

        public override int GetHashCode()
        {
            return string.Join("\n", _segments).GetHashCode();
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public interface IHierarchyNode
    {
        HierarchyPath Path { get; }

        IResource Resource { get; }

        IEnumerable<IHierarchyNode> Children { get; }
    }

    public class HierarchyTree
    {
        private readonly Dictionary<HierarchyPath, Node> _nodes = new Dictionary<HierarchyPath, Node>();

        public HierarchyTree(string name)
        {
            Name = name;
        }

        /// <summary>The name of the hierarchy.</summary>
        public string Name { get; private set; }

        public void Add(HierarchyPath path, IResource resource)
        {
            GetOrCreate(path).Resource = resource;
        }

        public bool TryGetValue(HierarchyPath path, out IHierarchyNode node)
        {
            Node found;
            bool ok = _nodes.TryGetValue(path, out found);
            node = found;
            return ok;
        }

        private Node GetOrCreate(HierarchyPath path)
        {
            Node node;
            if (!_nodes.TryGetValue(path, out node))
            {
                node = new Node(new HierarchyPath(path, 0, path.Count, path.Delimiter));
                _nodes[node.Path] = node;
                if (path.Count > 0)
                    GetOrCreate(new HierarchyPath(path, 0, path.Count - 1, path.Delimiter)).ChildList.Add(node);
            }
            return node;
        }

        private class Node : IHierarchyNode
        {
            public Node(HierarchyPath path)
            {
                Path = path;
            }

            public HierarchyPath Path { get; private set; }

            public IResource Resource { get; set; }

            public List<IHierarchyNode> ChildList = new List<IHierarchyNode>();

            public IEnumerable<IHierarchyNode> Children
            {
                get { return ChildList; }
            }
        }
    }

    public interface IResource
    {
        string Id { get; }

        string Synopsis { get; }

        ICollection<HelpLink> HelpLinkValues { get; }
    }

    public class HelpLink
    {
        public HelpLink(string name, string uri, string text)
        {
            Name = name;
            Uri = uri;
            Text = text;
        }

        public string Name { get; private set; }

        public string Uri { get; private set; }

        public string Text { get; private set; }
    }

    public class Resource : IResource
    {
        private readonly List<HelpLink> _helpLinks = new List<HelpLink>();

        public Resource(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public string Synopsis { get; set; }

        public ICollection<HelpLink> HelpLinkValues
        {
            get { return _helpLinks; }
        }

        public void AddHelpLink(HelpLink link)
        {
            _helpLinks.Add(link);
        }
    }
}

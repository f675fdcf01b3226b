namespace BrileRel.Client.Ui;

/// <summary>
/// The tree branches built from real filesystem folders but with the original's display: every top
/// level volume is shown with its full 'root path' text, every working directory underneath with
/// only its last component. Nothing about a folder is known until the player asks.
/// </summary>
internal sealed class DirectoryTree
{
    private readonly Func<string, IEnumerable<string>> _subfolders;

    public DirectoryTree(IEnumerable<string> roots, Func<string, IEnumerable<string>> subfolders)
    {
        _subfolders = subfolders;
        var nodes = new List<Node>();
        // A volume is labelled with its full path and has no parent, so its Level is 0.
        nodes.AddRange(roots.Select(root => new Node(this, root, root, null)));
        Roots = nodes.AsReadOnly();
    }

    /// <summary>The volumes the operating system really has.</summary>
    public static DirectoryTree ForVolumes()
    {
        // Only drives that report ready are listed on Windows. Other systems get the single root
        // "/".
        var roots = OperatingSystem.IsWindows()
            ? System.IO.DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.RootDirectory.FullName).ToList()
            : ["/"];

        // A player with no readable volume — possible in a sandboxed container — is still given the
        // root of the current directory, so there is always at least one volume to show.
        if (roots.Count == 0) roots = [Path.GetPathRoot(Environment.CurrentDirectory) ?? "/"];
        return new DirectoryTree(roots, ReadableSubfolders);
    }

    /// <summary>The top level volumes, in the order they are found.</summary>
    public IReadOnlyList<Node> Roots { get; }

    /// <summary>Every node that is shown, in the order the list prints them: each expanded node followed
    /// by its whole open subtree.</summary>
    public List<Node> Visible()
    {
        var visible = new List<Node>();
        // The list is rebuilt on every call, so it always reflects the current expanded state.
        foreach (var root in Roots) Walk(root, visible);
        return visible;
    }

    private static void Walk(Node node, List<Node> visible)
    {
        visible.Add(node);
        if (!node.IsExpanded) return;
        foreach (var child in node.Children) Walk(child, visible);
    }

    /// <summary>
    /// Which folders can really be read.
    /// </summary>
    /// <remarks>
    /// A folder that cannot be listed, or a path whose folders cannot be read, gives nothing rather than an error.
    /// </remarks>
    public static IEnumerable<string> ReadableSubfolders(string path)
    {
        string[] folders;
        try { folders = Directory.GetDirectories(path); }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }

        // The filter is lazy. CanList runs as the caller enumerates, and Children's ToList makes
        // that happen once per node.
        return folders.Where(CanList);

        static bool CanList(string folder)
        {
            // Reading a single entry proves the folder can be listed. An empty folder still
            // counts, because MoveNext just returns false.
            try { using var entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator(); entries.MoveNext(); return true; }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
        }
    }

    /// <summary>A folder in the tree.</summary>
    /// <remarks>
    /// A volume whose folders have not been looked at yet counts as having children; any other folder
    /// is looked into when asked.
    /// </remarks>
    internal sealed class Node
    {
        private readonly DirectoryTree _tree;
        private List<Node>? _children;

        internal Node(DirectoryTree tree, string path, string label, Node? parent)
        {
            _tree = tree;
            Path = path;
            Label = label;
            Parent = parent;
            Level = parent is null ? 0 : parent.Level + 1;
        }

        /// <summary>What to open, handed to <see cref="GameSelection.Game"/>.</summary>
        public string Path { get; }

        /// <summary>What the original prints: the full 'root path' text of a volume, the last component
        /// of any other folder.</summary>
        public string Label { get; }

        public Node? Parent { get; }
        public int Level { get; }
        public bool IsExpanded { get; private set; }
        public bool HasLookedForChildren => _children is not null;
        /// <summary>
        /// A volume not yet read shows as expandable without touching the disk. Any other node
        /// reads its folders here the first time it is asked.
        /// </summary>
        public bool HasChildren => (_children is null && Level == 0) || Children.Count > 0;

        public IReadOnlyList<Node> Children =>
            _children ??= _tree._subfolders(Path)
                .OrderBy(path => System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(path)).ToLowerInvariant(), StringComparer.Ordinal)
                .Select(child => new Node(_tree, child, System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(child))!, this))
                .ToList();

        public void Toggle()
        {
            if (!HasChildren) return;
            // Expanding a volume that turns out to be empty leaves it collapsed. From then on
            // HasChildren is false and Toggle does nothing.
            IsExpanded = !IsExpanded && Children.Count > 0;
        }
    }
}

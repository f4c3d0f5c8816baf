using System.Collections.Generic;
using System.Linq;

namespace TheEditorWasReplaced.Sidebar
{
    /// <summary>
    /// Builds and flattens the sidebar's dotted-key tree and walks it into
    /// row records for the row pool.
    /// </summary>
    internal static class SidebarTree
    {
        /// <summary>
        /// Builds the tree by inserting each dotted key in ordinal order: directory
        /// levels, then the leaf. When a later key continues an existing leaf's name
        /// ("a.b" after "a"), that leaf becomes a directory and keeps its file as a
        /// leaf of the same name at the head of its children.
        /// </summary>
        internal static TreeNode BuildTree(IEnumerable<string> keys)
        {
            var root = new TreeNode { IsDir = true };
            // Ordinal order fixes sibling order, since children are kept in insertion order. '.'
            // sorts before letters and digits, so "a" precedes "a.b" and "a.b" precedes "ab".
            var sorted = keys.OrderBy(k => k, System.StringComparer.Ordinal);
            foreach (var key in sorted)
            {
                // Empty segments, as in "a..b" or a leading dot, become children named "".
                var parts = key.Split('.');
                var node = root;
                for (var i = 0; i < parts.Length; i++)
                {
                    var isLeaf = i == parts.Length - 1;
                    var name = parts[i];
                    // The prefix up to this segment; for "a.b.c" at i = 1 this is "a.b".
                    var fullPath = string.Join(".", parts.Take(i + 1));
                    // Matches by path regardless of kind, so a directory and a leaf of the same
                    // name at one level resolve to the same node, while a directory's own file
                    // (its FullPath is the directory's) is not taken for a child of that name.
                    var child = node.Children.FirstOrDefault(c => c.FullPath == fullPath);
                    if (child == null)
                    {
                        child = new TreeNode { Name = name, FullPath = fullPath, IsDir = !isLeaf };
                        node.Children.Add(child);
                    }
                    else if (isLeaf && child.IsDir)
                    {
                        // A duplicate key whose leaf already exists adds nothing.
                        if (child.Children.Any(c => c.Name == name && !c.IsDir))
                        {
                            break;
                        }
                        // Case of "a" arriving after "a.b". The file goes first under directory
                        // "a", and both share FullPath "a".
                        child.Children.Insert(0, new TreeNode { Name = name, FullPath = fullPath, IsDir = false });
                        break;
                    }
                    else if (!isLeaf && !child.IsDir)
                    {
                        // Case of "a.b" arriving after "a". Node "a" becomes a directory and keeps
                        // its FullPath. Its own file is re-added as leaf "a" at index 0, before
                        // "b".
                        child.IsDir = true;
                        if (!child.Children.Any(c => c.Name == name && !c.IsDir))
                        {
                            child.Children.Insert(0, new TreeNode { Name = name, FullPath = fullPath, IsDir = false });
                        }
                    }
                    node = child;
                }
            }
            return root;
        }

        /// <summary>
        /// Walks the tree into the flattened row list, starting under `node` (the root on the first call, recursing deeper). A folder's subtree is listed only while the folder is expanded, so a row's depth is exactly the number of folders above it.
        /// </summary>
        internal static void FlattenVisible(TreeNode node, int depth, List<RowInfo> rows)
        {
            foreach (var child in node.Children)
            {
                if (child.IsDir)
                {
                    // Expansion is keyed by FullPath, which a directory shares with its same-named
                    // leaf.
                    var expanded = SidebarPanel.IsExpanded(child.FullPath);
                    rows.Add(new RowInfo
                    {
                        IsDir = true,
                        IsExpanded = expanded,
                        Depth = depth,
                        Key = child.FullPath,
                        Name = child.Name,
                    });
                    if (expanded)
                    {
                        FlattenVisible(child, depth + 1, rows);
                    }
                }
                else
                {
                    // IsDir and IsExpanded stay false for file rows.
                    rows.Add(new RowInfo
                    {
                        Key = child.FullPath,
                        Depth = depth,
                        Name = child.Name,
                    });
                }
            }
        }

        /// <summary>
        /// Gathers the full path of every directory beneath `node`, recursing into each.
        /// </summary>
        internal static void CollectDirectories(TreeNode node, List<string> dirs)
        {
            foreach (var child in node.Children)
            {
                if (child.IsDir)
                {
                    // Pre-order: a directory is listed before any of its descendants.
                    dirs.Add(child.FullPath);
                    CollectDirectories(child, dirs);
                }
            }
        }

        /// <summary>
        /// A flattened visible-row record: the tree nodes the expansion walk keeps,
        /// with their keys and depths, then handed to the row pool.
        /// </summary>
        internal sealed class RowInfo
        {
            public bool IsDir;
            public bool IsExpanded;
            public int Depth;
            public string Key;
            public string Name;
        }

        /// <summary>
        /// A node in the tree: a directory with children, or a file leaf.
        /// </summary>
        internal sealed class TreeNode
        {
            public bool IsDir;
            public string Name;
            public string FullPath;
            public List<TreeNode> Children = new List<TreeNode>();
        }
    }
}

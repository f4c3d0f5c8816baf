using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Shared;

namespace TheEditorWasReplaced.Docs
{
    internal static class ModDocs
    {
        public const string Page = "docs/tewr.md";

        // Plus a home page link, because its hard to find.
        public const string HomePage = "docs/home.md";
        /// <summary>
        /// The target must equal Page so that the link resolves to the page LoadDocPostfix serves.
        /// </summary>
        const string _linkLabel = "[The Editor Was Replaced](docs/tewr.md)";

        // The link goes after the first of these the home page contains,
        // located by substring.
        static readonly string[] _homeAnchors =
        {
            "[Loading Backups](docs/backup.md)",
            "[External Editor](docs/external_editor.md)",
            "[Getting Started](docs/getting_started.md)",
        };

        /// <summary>
        /// Limits the warning to once per session, although the home page may load many times.
        /// </summary>
        static bool _anchorWarned;

        const string _resourceName = "TheEditorWasReplaced.assets.tewr.md";

        static string _markdown;
        public static string Markdown
        {
            get
            {
                // The markdown names the atlas sprites by name; the asset has
                // to be in place before the page can render them.
                DocsIcons.EnsureSpriteAsset();
                // The text is read from the assembly once and cached. EnsureSpriteAsset still runs
                // on every fetch but returns at once after the first.
                return _markdown ?? (_markdown = EmbeddedResources.ReadText(_resourceName));
            }
        }

        // Idempotent: a page that already has the link is returned unchanged.
        public static string InjectHomeLink(string home)
        {
            if (home.Contains(_linkLabel))
            {
                return home;
            }

            foreach (string anchor in _homeAnchors)
            {
                if (home.Contains(anchor))
                {
                    // The link goes after the anchor's first occurrence only.
                    return home.Insert(home.IndexOf(anchor) + anchor.Length, "\n" + _linkLabel);
                }
            }

            if (!_anchorWarned)
            {
                _anchorWarned = true;
                Plugin.Logger.LogWarning("Docs home page has no known link to anchor the mod's page behind; the mod's docs link is missing this session.");
            }

            return home;
        }
    }
}

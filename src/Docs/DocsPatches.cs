using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Core;

namespace TheEditorWasReplaced.Docs
{
    internal static class DocsPatches
    {
        // Serves the mod's page from the embedded markdown and adds a link to
        // it on the docs home page.
        public static void LoadDocPostfix(string doc, ref string __result)
        {
            if (doc == ModDocs.Page)
            {
                __result = ModDocs.Markdown;
                return;
            }

            // The game's own home page is kept, with the link added once. InjectHomeLink leaves a
            // page that already has the link unchanged.
            if (doc == ModDocs.HomePage)
                __result = ModDocs.InjectHomeLink(__result);
        }
    }
}

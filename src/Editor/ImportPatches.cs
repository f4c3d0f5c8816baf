/*
 * Teaches the game's code editor and interpreter about dotted module names. A tokenizer postfix
 * folds a.b.c after import or from into one identifier token. An ImportVar postfix then binds such
 * a name as a chain of module bags, so attribute access through a.b.c reaches the module. For text
 * ending in a from-import, two prefixes work together: IsImportStatement reports false there, and
 * GetWordList answers with the variables of that module's compiled program. Each falls back to the
 * game's own code when the pattern does not match or the module is unknown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Core;
using UnityEngine;

namespace TheEditorWasReplaced.Editor
{
    internal static class ImportPatches
    {
        /// <summary>
        /// Matches only when the text up to the caret ends in a from-import with at most one
        /// partial name after import: for "from a.b import fo", group 1 is a.b and group 2 is fo; a
        /// comma or a second name does not match.
        /// </summary>
        private static readonly Regex _fromImportPattern = new Regex(
            @"\bfrom\s+([A-Za-z_][\w.]*)\s+import\s+(?:([A-Za-z_][\w.]*)\s*)?$",
            RegexOptions.Compiled);

        public static bool IsImportStatementPrefix(string text, int stringIndex, ref bool __result)
        {
            // Null text or an out-of-range index leaves the decision to the game; the regex runs
            // on the text before stringIndex only, so its $ anchors at the caret.
            if (stringIndex < 0 || text == null || stringIndex > text.Length ||
                !_fromImportPattern.Match(text, 0, stringIndex).Success)
            {
                return true;
            }

            // Skips the game's check, and the caller receives false.
            __result = false;
            return false;
        }

        public static bool GetWordListPrefix(CodeWindow __instance, ref List<string> __result)
        {
            // null means no usable from-import context, so the game builds its usual word list.
            List<string> members = fromImportMembers(__instance);
            if (members == null)
            {
                return true;
            }

            __result = members;
            return false;
        }

        // Completion for `from <module> import X`.
        private static List<string> fromImportMembers(CodeWindow window)
        {
            string code = window.CodeInput.text;
            // The caret is clamped so that Match is never given a length past the end of the text.
            int caret = Mathf.Clamp(window.CodeInput.stringPosition, 0, code.Length);

            Match statement = _fromImportPattern.Match(code, 0, caret);
            if (!statement.Success)
            {
                return null;
            }

            // Group 1 is used as the window key as it stands, so "from a.b import" looks up a
            // window named a.b; an absent or null window ends the lookup.
            if (!window.workspace.codeWindows.TryGetValue(statement.Groups[1].Value, out CodeWindow target) ||
                target == null)
            {
                return null;
            }

            // The module's cached compiled program is read by reflection; until that window has
            // one, the game's own list is used.
            var compiled = GameApi.CachedProgram?.GetValue(target) as Program;
            if (compiled == null)
            {
                return null;
            }

            // The set drops duplicate names and __name__; the returned list follows the set's
            // order and is not sorted.
            var names = new HashSet<string>(compiled.allVars);
            names.Remove("__name__");
            return new List<string>(names);
        }

        // Merges a dotted module name after `import` or `from` into a single name token.
        public static void TokenizePostfix(ref TokenStream stream)
        {
            // Tokens are copied into a new stream; runs of names and dots in an import position
            // collect in pending until another token ends them.
            var merged = new TokenStream();
            var pending = new List<Token>();

            void flush()
            {
                if (pending.Count == 0)
                {
                    return;
                }

                if (isModuleName(pending))
                {
                    var name = new StringBuilder();
                    foreach (Token part in pending)
                    {
                        if (part.type == TokenType.Identifier)
                        {
                            if (name.Length > 0)
                            {
                                name.Append('.');
                            }
                            name.Append(part.value);
                        }
                    }
                    // The merged token keeps the first part's start index: a . b . c becomes the
                    // single identifier a.b.c, starting where a did.
                    merged.Add(new Token(TokenType.Identifier, name.ToString(), pending[0].startIndex));
                }
                else
                {
                    foreach (Token part in pending)
                    {
                        merged.Add(part);
                    }
                }

                pending.Clear();
            }

            bool afterImport = false;
            bool afterFrom = false;
            foreach (Token token in stream.ToList())
            {
                if (token.type == TokenType.Import)
                {
                    // In "from a.b import c", this Import token flushes a.b and switches to import
                    // mode, so c is flushed on its own at the newline.
                    flush();
                    afterImport = true;
                    afterFrom = false;
                    merged.Add(token);
                }
                else if (token.type == TokenType.From)
                {
                    flush();
                    afterFrom = true;
                    afterImport = false;
                    merged.Add(token);
                }
                else if (token.type == TokenType.NewLine)
                {
                    // A newline ends any import position, so a name on the next line is never
                    // merged.
                    flush();
                    afterImport = false;
                    afterFrom = false;
                    merged.Add(token);
                }
                else if (afterImport || afterFrom)
                {
                    // Any other token, such as the comma in "import a, b", ends the current run,
                    // and the names after it start a new one.
                    if (token.type == TokenType.Identifier || token.type == TokenType.Operator && token.value == ".")
                    {
                        pending.Add(token);
                    }
                    else
                    {
                        flush();
                        merged.Add(token);
                    }
                }
                else
                {
                    merged.Add(token);
                }
            }

            // Flushes a run still open when the stream ends without a newline.
            flush();
            stream = merged;
        }

        // Names and dots alternating, starting with a name.
        private static bool isModuleName(List<Token> pending)
        {
            for (int i = 0; i < pending.Count; i++)
            {
                // Even positions must be identifiers and odd positions must not be: a . b passes,
                // . a fails at position 0, and a b fails at position 1.
                if (i % 2 == 0 != (pending[i].type == TokenType.Identifier))
                {
                    return false;
                }
            }

            return true;
        }

        // Binds `import a.b.c` as nested module bags: `a` holds `b`, which holds the module as `c`.
        public static void ImportVarPostfix(Scope __instance, string varName, IPyObject value, bool isStatic)
        {
            PyModule module;
            // Only a dotted name bound to a PyModule is handled; the game has already bound the
            // full dotted name itself.
            if (!varName.Contains(".") ||
                (module = value as PyModule) == null)
            {
                return;
            }

            string[] parts = varName.Split('.');
            IDictionary vars = varsOf(__instance);
            // The first part is reused if it already holds a PyModule, whether that is an earlier
            // bag or a real module.
            PyModule bag = existingBag(vars, parts[0]);
            if (bag == null)
            {
                // Never rebind an existing name.
                if (vars.Contains(parts[0]))
                {
                    // A first part bound to something other than a module stops the work here, so
                    // no bag chain is built and the existing binding is kept.
                    return;
                }

                bag = newBag(module, parts[0]);
                // Binding through ImportVar calls this postfix again, which returns at once
                // because the name has no dot.
                __instance.ImportVar(parts[0], bag, isStatic);
            }

            // Middle parts only: for a.b.c this visits just b, creating it inside a when absent; a
            // two-part name skips the loop.
            for (int i = 1; i < parts.Length - 1; i++)
            {
                PyModule nested = existingBag(elementsOf(bag), parts[i]);
                if (nested == null)
                {
                    nested = newBag(module, parts[i]);
                    bag.SetAttribute(parts[i], nested);
                }

                bag = nested;
            }

            // The last part binds the real module, replacing any earlier value of that name on the
            // bag.
            bag.SetAttribute(parts[parts.Length - 1], module);
        }

        private static IDictionary varsOf(Scope scope)
        {
            // The scope's private vars field is read by reflection; its entries are tuples whose
            // Item1 holds the value, as tupleValue reads it.
            FieldInfo field = typeof(Scope).GetField("vars", BindingFlags.NonPublic | BindingFlags.Instance);
            return (IDictionary)field.GetValue(scope);
        }

        private static IDictionary elementsOf(PyModule module)
        {
            FieldInfo field = typeof(PyModule).GetField("elements", BindingFlags.Public | BindingFlags.Instance);
            return (IDictionary)field.GetValue(module);
        }

        private static PyModule existingBag(IDictionary vars, string name)
        {
            if (!vars.Contains(name))
            {
                return null;
            }

            return tupleValue(vars[name]) as PyModule;
        }

        // The bag gets an element store of the same type as the prototype module's.
        private static PyModule newBag(PyModule prototype, string name)
        {
            // A fresh, empty instance of the prototype's element-store type, passed with the name
            // to PyModule's (store, string) constructor.
            Type scopeType = elementsOf(prototype).GetType();
            object scope = Activator.CreateInstance(scopeType);
            ConstructorInfo constructor = typeof(PyModule).GetConstructor(new[] { scopeType, typeof(string) });

            return (PyModule)constructor.Invoke(new object[] { scope, name });
        }

        private static object tupleValue(object tuple) => tuple.GetType().GetField("Item1").GetValue(tuple);
    }
}

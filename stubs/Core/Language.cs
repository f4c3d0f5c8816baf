// Stand-in for the game's own code: the script language's lexer, compiler and a small interpreter.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public enum TokenType { Identifier, Operator, Number, String, Import, From, NewLine, Keyword }

public class Token
{
    public TokenType type;
    public string value;
    public int startIndex;

    public Token(TokenType type, string value, int startIndex)
    {
        this.type = type;
        this.value = value;
        this.startIndex = startIndex;
    }
}

public class TokenStream
{
    readonly List<Token> tokens = new();
    public void Add(Token t) => tokens.Add(t);
    public List<Token> ToList() => new(tokens);
    public int Count => tokens.Count;
}

public static class Lexer
{
    static readonly HashSet<string> keywords = new()
    {
        "def", "return", "if", "elif", "else", "for", "while", "in", "and", "or", "not", "pass",
        "break", "continue", "class", "as", "is", "True", "False", "None", "global", "lambda",
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Tokenize(string code, out TokenStream stream)
    {
        stream = new TokenStream();
        int i = 0;
        while (i < code.Length)
        {
            char c = code[i];
            int start = i;
            TokenType type;
            if (c == '\n')
            {
                i++;
                type = TokenType.NewLine;
            }
            else if (c == ' ' || c == '\t' || c == '\r')
            {
                i++;
                continue;
            }
            else if (c == '#')
            {
                while (i < code.Length && code[i] != '\n')
                    i++;
                continue;
            }
            else if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_')
            {
                while (i < code.Length && (char.IsLetterOrDigit(code[i]) || code[i] == '_'))
                    i++;
                string word = code.Substring(start, i - start);
                type = word == "import" ? TokenType.Import
                    : word == "from" ? TokenType.From
                    : keywords.Contains(word) ? TokenType.Keyword
                    : TokenType.Identifier;
            }
            else if (char.IsDigit(c))
            {
                while (i < code.Length && (char.IsDigit(code[i]) || code[i] == '.'))
                    i++;
                type = TokenType.Number;
            }
            else if (c == '"' || c == '\'')
            {
                i++;
                while (i < code.Length && code[i] != c && code[i] != '\n')
                    i++;
                if (i < code.Length && code[i] == c)
                    i++;
                type = TokenType.String;
            }
            else
            {
                i++;
                type = TokenType.Operator;
            }
            stream.Add(new Token(type, code.Substring(start, i - start), start));
        }
    }
}

public class Program
{
    public List<string> allVars = new();
}

public static class Compiler
{
    // Collects the names a program binds: assignments, functions, and __name__.
    public static Program Compile(TokenStream tokens)
    {
        var program = new Program();
        List<Token> list = tokens.ToList();
        for (int i = 0; i + 1 < list.Count; i++)
        {
            bool assigned = list[i].type == TokenType.Identifier && IsAssign(list, i + 1);
            bool defined = list[i].type == TokenType.Keyword && list[i].value == "def" && list[i + 1].type == TokenType.Identifier;
            string name = assigned ? list[i].value : defined ? list[i + 1].value : null;
            if (name != null && !program.allVars.Contains(name))
                program.allVars.Add(name);
        }
        program.allVars.Add("__name__");
        return program;
    }

    // A single "=" (not "==").
    internal static bool IsAssign(List<Token> list, int i)
    {
        return i < list.Count && IsOperator(list[i], "=") && !(i + 1 < list.Count && IsOperator(list[i + 1], "="));
    }

    internal static bool IsOperator(Token token, string value) => token.type == TokenType.Operator && token.value == value;
}

public interface IPyObject
{
}

public class PyValue : IPyObject
{
    public string text;
}

public class PyModule : IPyObject
{
    public Dictionary<string, (IPyObject, bool)> elements;
    public string name;

    public PyModule(Dictionary<string, (IPyObject, bool)> elements, string name)
    {
        this.elements = elements;
        this.name = name;
    }

    public void SetAttribute(string name, IPyObject value) => elements[name] = (value, false);

    public IPyObject GetAttribute(string name) => elements.TryGetValue(name, out var element) ? element.Item1 : null;
}

public class Scope
{
    private Dictionary<string, (IPyObject, bool)> vars = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImportVar(string varName, IPyObject value, bool isStatic) => vars[varName] = (value, isStatic);

    public IPyObject Get(string name) => vars.TryGetValue(name, out var entry) ? entry.Item1 : null;

    internal void Set(string name, IPyObject value) => vars[name] = (value, false);

    internal Dictionary<string, (IPyObject, bool)> Copy() => new(vars);
}

// Runs a window's statements line by line: imports of other windows, assignments and print.
public static class Interpreter
{
    public static Scope LastScope;

    public static Scope Run(CodeWindow window) => LastScope = Run(window, new HashSet<string> { window.FileName });

    static Scope Run(CodeWindow window, HashSet<string> running)
    {
        var scope = new Scope();
        var statement = new List<Token>();
        foreach (Token token in window.tokens.ToList().Append(new Token(TokenType.NewLine, "\n", -1)))
        {
            if (token.type != TokenType.NewLine)
            {
                statement.Add(token);
                continue;
            }
            Execute(window, statement, scope, running);
            statement.Clear();
        }
        return scope;
    }

    static void Execute(CodeWindow window, List<Token> s, Scope scope, HashSet<string> running)
    {
        if (s.Count == 0)
            return;
        if (s[0].type == TokenType.Import)
        {
            foreach (Token name in s.Skip(1).Where(t => t.type == TokenType.Identifier))
            {
                if (!window.workspace.codeWindows.TryGetValue(name.value, out CodeWindow module) || module == null || !running.Add(name.value))
                    continue;
                module.UpdateTokens();
                Scope vars = Run(module, running);
                running.Remove(name.value);
                scope.ImportVar(name.value, new PyModule(vars.Copy(), name.value), false);
            }
        }
        else if (s.Count >= 3 && s[0].type == TokenType.Identifier && Compiler.IsAssign(s, 1))
        {
            scope.Set(s[0].value, new PyValue { text = s[2].value });
        }
        else if (s.Count >= 4 && s[0].value == "print" && Compiler.IsOperator(s[1], "(") && s[2].type == TokenType.String)
        {
            string text = s[2].value;
            MainSim.Inst.Logger.WriteLog(text.Length >= 2 && text[text.Length - 1] == text[0] ? text.Substring(1, text.Length - 2) : text.Substring(1));
        }
    }
}

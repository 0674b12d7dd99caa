// Stand-in for the Objo runtime: runs a script, one statement a line, through what the plug-in registered.
namespace ObjoHost;

using System.Collections;
using System.Text;
using Objo.Runtime.Abstractions;

/// <summary>
/// Statements: <c>name = Type.New(args)</c>, <c>[name =] target.Member(args)</c>, <c>[name =] Type.Member(args)</c>,
/// <c>target.Property</c>, <c>target.Property = value</c>, <c>on target.Event</c>, <c>wait ms</c>; blank lines and
/// lines starting with # are skipped. A statement that fails prints <c>error: …</c> and the script goes on.
/// </summary>
public sealed class ScriptRunner
{
    readonly Registrar registrar;
    readonly TextWriter output;
    readonly Dictionary<string, object?> variables = new();
    readonly object gate = new();

    public ScriptRunner(Registrar registrar, TextWriter output)
    {
        this.registrar = registrar;
        this.output = output;
    }

    /// <summary>A script variable, or an event value stored under its parameter name.</summary>
    public object? this[string name]
    {
        get { lock (gate) return variables[name]; }
    }

    public void RunFile(string path)
    {
        foreach (var line in File.ReadLines(path))
            Execute(line);
    }

    public void Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#'))
            return;
        try
        {
            Run(line);
        }
        catch (Exception ex)
        {
            Print("error: " + ex.Message);
        }
    }

    void Run(string line)
    {
        if (line.StartsWith("wait "))
        {
            Thread.Sleep(int.Parse(line[5..].Trim()));
            return;
        }
        if (line.StartsWith("on "))
        {
            Attach(line[3..].Trim());
            return;
        }
        int assign = IndexOutsideQuotes(line, '=');
        if (assign < 0)
        {
            Show(Evaluate(line));
            return;
        }
        string left = line[..assign].Trim();
        object? value = Evaluate(line[(assign + 1)..].Trim());
        int dot = left.LastIndexOf('.');
        if (dot < 0)
        {
            lock (gate) variables[left] = value;
            Show(value);
            return;
        }
        var (target, typeName) = Target(left[..dot]);
        Find(typeName, MemberKind.Setter, left[(dot + 1)..], target is null).Handler(new Invocation(Arguments(target, new[] { value })));
    }

    void Show(object? value)
    {
        if (value != Invocation.Nothing)
            Print("=> " + Format(value));
    }

    object? Evaluate(string expr)
    {
        if (expr.StartsWith('"'))
            return expr[1..^1].Replace("\\\"", "\"");
        if (expr.StartsWith("hex:"))
            return Convert.FromHexString(expr[4..]);
        if (expr is "True" or "False")
            return expr == "True";
        if (long.TryParse(expr, out var number))
            return number;
        int dot = expr.IndexOf('.');
        if (dot < 0)
        {
            lock (gate) return variables.TryGetValue(expr, out var v) ? v : throw new KeyNotFoundException($"unknown variable {expr}");
        }
        string head = expr[..dot], rest = expr[(dot + 1)..];
        bool isVariable;
        lock (gate) isVariable = variables.ContainsKey(head);
        if (!isVariable && registrar.Enums.TryGetValue(head, out var members))
            return members.TryGetValue(rest, out var n) ? n : throw new KeyNotFoundException($"unknown member {expr}");
        var (target, typeName) = Target(head);
        int open = rest.IndexOf('(');
        if (open < 0)
        {
            var getter = Find(typeName, MemberKind.Getter, rest, target is null);
            return Call(getter, Arguments(target, Array.Empty<object?>()));
        }
        string name = rest[..open].Trim();
        var args = SplitArguments(rest[(open + 1)..rest.LastIndexOf(')')]).Select(Evaluate).ToArray();
        var member = registrar.Members.FirstOrDefault(m => m.TypeName == typeName && m.Name == name
                && m.Kind is not (MemberKind.Getter or MemberKind.Setter) && m.Shared == (target is null) && Fits(m, args))
            ?? throw new MissingMemberException($"no {typeName}.{name} takes ({string.Join(", ", args.Select(Format))})");
        return Call(member, Arguments(target, args));
    }

    static object? Call(Member member, object?[] arguments)
    {
        var invocation = new Invocation(arguments);
        member.Handler(invocation);
        return invocation.Result;
    }

    /// <summary>A variable holding an instance, or an exported type's name for its shared members.</summary>
    (object? Target, string TypeName) Target(string name)
    {
        lock (gate)
        {
            if (variables.TryGetValue(name, out var value))
                return (value ?? throw new NullReferenceException($"{name} is Nothing"), TypeOf(value));
        }
        return registrar.Types.ContainsValue(name) ? (null, name) : throw new KeyNotFoundException($"unknown name {name}");
    }

    Member Find(string typeName, MemberKind kind, string name, bool shared) =>
        registrar.Members.FirstOrDefault(m => m.TypeName == typeName && m.Kind == kind && m.Name == name && m.Shared == shared)
        ?? throw new MissingMemberException($"{typeName} has no {(kind == MemberKind.Setter ? "settable" : "readable")} {name}");

    static object?[] Arguments(object? target, object?[] args) => target is null ? args : args.Prepend(target).ToArray();

    bool Fits(Member member, object?[] args) =>
        member.Parameters.Length == args.Length && member.Parameters.Zip(args).All(p => p.First.Type switch
        {
            "String" => p.Second is null or string,
            "Integer" => p.Second is long,
            "Boolean" => p.Second is bool,
            "Buffer" => p.Second is byte[],
            var type when registrar.Enums.ContainsKey(type) => p.Second is long,
            var type => p.Second is not null && registrar.Types.TryGetValue(p.Second.GetType().FullName!, out var t) && t == type,
        });

    void Attach(string expr)
    {
        int dot = expr.LastIndexOf('.');
        var (target, typeName) = Target(expr[..dot]);
        string name = expr[(dot + 1)..];
        if (!registrar.Events.TryGetValue((typeName, name), out var export))
            throw new MissingMemberException($"{typeName} has no event {name}");
        export.Attach(target!, values =>
        {
            values = values.Select(v => v is Enum e ? Convert.ToInt64(e) : v).ToArray();
            lock (gate)
            {
                for (int i = 0; i < values.Length && i < export.ParameterNames.Length; i++)
                    variables[export.ParameterNames[i]] = values[i];
                Print($"{name}({string.Join(", ", values.Select(Format))})");
            }
        });
    }

    string TypeOf(object value) => registrar.Types.TryGetValue(value.GetType().FullName!, out var name) ? name : value.GetType().Name;

    string Format(object? value) => value switch
    {
        null => "Nothing",
        string s => "\"" + s + "\"",
        bool b => b ? "True" : "False",
        byte[] bytes => "hex:" + Convert.ToHexString(bytes),
        Enum e => Convert.ToInt64(e).ToString(),
        long or int => value.ToString()!,
        IEnumerable items => "[" + string.Join(", ", items.Cast<object?>().Select(Format)) + "]",
        _ => "<" + TypeOf(value) + ">",
    };

    void Print(string text)
    {
        lock (gate)
        {
            output.WriteLine(text);
            output.Flush();
        }
    }

    /// <summary>The first <paramref name="c"/> outside quotes and parentheses, or -1.</summary>
    static int IndexOutsideQuotes(string text, char c)
    {
        bool quoted = false;
        int depth = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '"' && (i == 0 || text[i - 1] != '\\'))
                quoted = !quoted;
            else if (!quoted && text[i] == '(')
                depth++;
            else if (!quoted && text[i] == ')')
                depth--;
            else if (!quoted && depth == 0 && text[i] == c)
                return i;
        }
        return -1;
    }

    static List<string> SplitArguments(string text)
    {
        var parts = new List<string>();
        while (text.Trim().Length > 0)
        {
            int comma = IndexOutsideQuotes(text, ',');
            parts.Add((comma < 0 ? text : text[..comma]).Trim());
            text = comma < 0 ? "" : text[(comma + 1)..];
        }
        return parts;
    }
}

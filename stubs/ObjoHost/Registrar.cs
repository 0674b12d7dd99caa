// Stand-in for the Objo runtime: records every export that a plug-in's Register makes.
namespace ObjoHost;

using Objo.Runtime.Abstractions;

public enum MemberKind { Constructor, Method, SharedMethod, AsyncMethod, Getter, Setter }

/// <summary>One registered member. Its script name comes from the signature, not the registration name.</summary>
public sealed record Member(string TypeName, MemberKind Kind, string Name, (string Name, string Type)[] Parameters, bool Shared, Action<IObjoInvocation> Handler);

public sealed record EventExport(string[] ParameterNames, Func<object, ObjoEventRaise, ObjoEventUnsubscribe> Attach);

public sealed class Registrar : IPackageRegistrar
{
    /// <summary>Script enum name, then member name, then number.</summary>
    public Dictionary<string, Dictionary<string, long>> Enums { get; } = new();
    /// <summary>Script type names by the full name of the .NET type.</summary>
    public Dictionary<string, string> Types { get; } = new();
    public List<Member> Members { get; } = new();
    public Dictionary<(string Type, string Name), EventExport> Events { get; } = new();

    public void ExportEnum(string name, string clrTypeName, ObjoEnumValue[] values) =>
        Enums[name] = values.ToDictionary(v => v.Name, v => v.Value);

    public void ExportType(string name, string clrTypeName, string? baseTypeName) => Types[clrTypeName] = name;

    public void RegisterConstructor(string typeName, string signature, Action<IObjoInvocation> handler) =>
        Add(typeName, MemberKind.Constructor, signature, true, handler);

    public void RegisterMethod(string typeName, string name, string signature, Action<IObjoInvocation> handler) =>
        Add(typeName, MemberKind.Method, signature, false, handler);

    public void RegisterSharedMethod(string typeName, string name, string signature, Action<IObjoInvocation> handler) =>
        Add(typeName, MemberKind.SharedMethod, signature, true, handler);

    public void RegisterAsyncMethod(string typeName, string name, string signature, ObjoAsyncConcurrency concurrency, Action<IObjoInvocation> handler) =>
        Add(typeName, MemberKind.AsyncMethod, signature, false, handler);

    public void RegisterPropertyGetter(string typeName, string name, string signature, bool shared, Action<IObjoInvocation> handler) =>
        Add(typeName, MemberKind.Getter, signature, shared, handler);

    public void RegisterPropertySetter(string typeName, string name, string signature, bool shared, Action<IObjoInvocation> handler) =>
        Add(typeName, MemberKind.Setter, signature, shared, handler);

    public void RegisterEvent(string typeName, string name, string signature, ObjoEventCoalescing coalescing, Func<object, ObjoEventRaise, ObjoEventUnsubscribe> attach) =>
        Events[(typeName, NameOf(signature))] = new EventExport(ParametersOf(signature).Select(p => p.Name).ToArray(), attach);

    void Add(string typeName, MemberKind kind, string signature, bool shared, Action<IObjoInvocation> handler) =>
        Members.Add(new Member(typeName, kind, NameOf(signature), ParametersOf(signature), shared, handler));

    /// <summary>"Publish(message As Message) As Integer" gives "Publish"; a signature with no "(" is the name.</summary>
    static string NameOf(string signature)
    {
        int open = signature.IndexOf('(');
        return (open < 0 ? signature : signature[..open]).Trim();
    }

    /// <summary>"(topic As String, qos As QoS)" gives (topic, String) and (qos, QoS).</summary>
    static (string Name, string Type)[] ParametersOf(string signature)
    {
        int open = signature.IndexOf('('), close = signature.IndexOf(')');
        if (open < 0 || close <= open + 1)
            return Array.Empty<(string, string)>();
        return signature[(open + 1)..close].Split(',').Select(p =>
        {
            var parts = p.Split(" As ", StringSplitOptions.TrimEntries);
            return (parts[0], parts.Length > 1 ? parts[1] : "");
        }).ToArray();
    }
}

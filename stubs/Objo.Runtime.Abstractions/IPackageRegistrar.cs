// Stand-in for the Objo runtime's SDK (it can't be had here): the registrar the runtime hands to a plug-in.
namespace Objo.Runtime.Abstractions;

/// <summary>
/// Records a plug-in's exports. Type names are script names; signatures are script signature strings such as
/// "Publish(message As Message) As Integer".
/// </summary>
public interface IPackageRegistrar
{
    void ExportEnum(string name, string clrTypeName, ObjoEnumValue[] values);
    void ExportType(string name, string clrTypeName, string? baseTypeName);
    void RegisterConstructor(string typeName, string signature, Action<IObjoInvocation> handler);
    void RegisterMethod(string typeName, string name, string signature, Action<IObjoInvocation> handler);
    void RegisterSharedMethod(string typeName, string name, string signature, Action<IObjoInvocation> handler);
    void RegisterAsyncMethod(string typeName, string name, string signature, ObjoAsyncConcurrency concurrency, Action<IObjoInvocation> handler);
    void RegisterPropertyGetter(string typeName, string name, string signature, bool shared, Action<IObjoInvocation> handler);
    void RegisterPropertySetter(string typeName, string name, string signature, bool shared, Action<IObjoInvocation> handler);
    void RegisterEvent(string typeName, string name, string signature, ObjoEventCoalescing coalescing, Func<object, ObjoEventRaise, ObjoEventUnsubscribe> attach);
}

// Stand-in for the Objo runtime's SDK (it can't be had here): the attributes and enums the plug-in uses.
namespace Objo.Runtime.Abstractions;

/// <summary>Marks a type as exported to scripts.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
public sealed class ObjoExportAttribute : Attribute
{
}

/// <summary>Describes an exported event: its parameter names and whether raises may be coalesced.</summary>
[AttributeUsage(AttributeTargets.Event)]
public sealed class ObjoEventAttribute : Attribute
{
    public string[] ParameterNames { get; set; } = Array.Empty<string>();
    public ObjoEventCoalescing Coalescing { get; set; }
}

/// <summary>Describes an exported async method and how it may overlap other calls on the same instance.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ObjoAsyncAttribute : Attribute
{
    public ObjoAsyncConcurrency Concurrency { get; set; }
}

public enum ObjoEventCoalescing { None, Coalesce }

public enum ObjoAsyncConcurrency { Exclusive, Write }

/// <summary>One member of an exported enum: its script name, number and display name.</summary>
public sealed record ObjoEnumValue(string Name, long Value, string DisplayName);

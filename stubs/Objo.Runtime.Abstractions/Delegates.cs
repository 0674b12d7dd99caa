// Stand-in for the Objo runtime's SDK (it can't be had here): the delegates the plug-in uses.
namespace Objo.Runtime.Abstractions;

/// <summary>An event a script can attach to, with 0 to 3 values.</summary>
public delegate void ObjoNotification();
public delegate void ObjoNotification<T1>(T1 arg1);
public delegate void ObjoNotification<T1, T2>(T1 arg1, T2 arg2);
public delegate void ObjoNotification<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);

/// <summary>Handed to an event registration: raises the event in the script with its values.</summary>
public delegate void ObjoEventRaise(params object?[] values);

/// <summary>Returned by an event registration: detaches the handler it attached.</summary>
public delegate void ObjoEventUnsubscribe();

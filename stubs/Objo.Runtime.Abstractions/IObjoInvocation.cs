// Stand-in for the Objo runtime's SDK (it can't be had here): the call that every registered delegate receives.
namespace Objo.Runtime.Abstractions;

/// <summary>
/// One call from a script: arguments by index (an instance member's target is argument 0) and one result.
/// </summary>
public interface IObjoInvocation
{
    string GetString(int index);
    long GetInteger(int index);
    bool GetBoolean(int index);
    byte[] GetBuffer(int index);
    object GetInstance(int index);

    void SetBooleanResult(bool value);
    void SetIntegerResult(long value);
    void SetStringResult(string? value);
    void SetBufferResult(byte[] value);
    void SetInstanceResult(object value);
    void SetInstanceArrayResult(object[] value);
    void SetIntegerArrayResult(long[] value);
    void SetStringArrayResult(string[] value);
    void SetNothingResult();

    /// <summary>Disposes the instance the call was made on.</summary>
    void DisposeInstance();

    /// <summary>Runs asynchronous work; the completion sets the result once it has finished.</summary>
    void BeginAsync(Func<IObjoAsyncRunner, Task<long>> work, Action<long> completion);
    void BeginAsync(Func<IObjoAsyncRunner, Task> work, Action completion);
}

/// <summary>The runtime's side of an asynchronous call, handed to its work.</summary>
public interface IObjoAsyncRunner
{
}

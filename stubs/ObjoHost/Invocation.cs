// Stand-in for the Objo runtime: one call from a script into a registered delegate.
namespace ObjoHost;

using Objo.Runtime.Abstractions;

public sealed class Invocation : IObjoInvocation, IObjoAsyncRunner
{
    /// <summary>The result of a call that sets Nothing, or sets no result at all.</summary>
    public static readonly object Nothing = new();

    readonly object?[] arguments;

    public Invocation(object?[] arguments) => this.arguments = arguments;

    public object? Result { get; private set; } = Nothing;

    public string GetString(int index) => (string)arguments[index]!;
    public long GetInteger(int index) => Convert.ToInt64(arguments[index]);
    public bool GetBoolean(int index) => (bool)arguments[index]!;
    public byte[] GetBuffer(int index) => (byte[])arguments[index]!;
    public object GetInstance(int index) => arguments[index] ?? throw new NullReferenceException($"argument {index} is Nothing");

    public void SetBooleanResult(bool value) => Result = value;
    public void SetIntegerResult(long value) => Result = value;
    public void SetStringResult(string? value) => Result = value;
    public void SetBufferResult(byte[] value) => Result = value;
    public void SetInstanceResult(object value) => Result = value;
    public void SetInstanceArrayResult(object[] value) => Result = value;
    public void SetIntegerArrayResult(long[] value) => Result = value;
    public void SetStringArrayResult(string[] value) => Result = value;
    public void SetNothingResult() => Result = Nothing;

    public void DisposeInstance()
    {
        ((IDisposable)GetInstance(0)).Dispose();
        Result = Nothing;
    }

    // The host waits for the work and its completion before the script goes on.
    public void BeginAsync(Func<IObjoAsyncRunner, Task<long>> work, Action<long> completion) =>
        completion(work(this).GetAwaiter().GetResult());

    public void BeginAsync(Func<IObjoAsyncRunner, Task> work, Action completion)
    {
        work(this).GetAwaiter().GetResult();
        completion();
    }
}

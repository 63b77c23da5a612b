// Stand-in for Cysharp's UniTask (not served here): task-like types whose builders hand on to .NET's.
using System.Runtime.CompilerServices;

namespace Cysharp.Threading.Tasks;

[AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
public readonly struct UniTask(Task task)
{
    public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();

    public void Forget() => LogFault(task);

    // one frame of the stand-in player loop
    public static UniTask Yield() => new(Task.Delay(16));

    // the stand-in host has no other main thread to switch to
    public static UniTask SwitchToMainThread(CancellationToken cancellationToken) =>
        new(cancellationToken.IsCancellationRequested ? Task.FromCanceled(cancellationToken) : Task.CompletedTask);

    public static UniTask<T> FromResult<T>(T value) => new(Task.FromResult(value));

    internal static void LogFault(Task task)
    {
        task?.ContinueWith(t => UnityEngine.Debug.LogError(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
    }
}

[AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
public readonly struct UniTask<T>(Task<T> task)
{
    /// <summary>
    /// A default UniTask&lt;T&gt; has no task and throws NullReferenceException here; in UniTask a
    /// default UniTask&lt;T&gt; completes with default(T).
    /// </summary>
    public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
}

[AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
public readonly struct UniTaskVoid(Task task)
{
    /// <summary>
    /// Here an exception in an async UniTaskVoid method is logged only when Forget is called;
    /// UniTask's builder reports it as soon as it is thrown, and its Forget does nothing.
    /// </summary>
    public void Forget() => UniTask.LogFault(task);
}

public sealed class AsyncUniTaskMethodBuilder
{
    private AsyncTaskMethodBuilder _builder = AsyncTaskMethodBuilder.Create();

    public static AsyncUniTaskMethodBuilder Create() => new();
    public UniTask Task => new(_builder.Task);
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
    public void SetResult() => _builder.SetResult();
    public void SetException(Exception exception) => _builder.SetException(exception);

    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}

public sealed class AsyncUniTaskVoidMethodBuilder
{
    private AsyncTaskMethodBuilder _builder = AsyncTaskMethodBuilder.Create();

    public static AsyncUniTaskVoidMethodBuilder Create() => new();
    public UniTaskVoid Task => new(_builder.Task);
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
    public void SetResult() => _builder.SetResult();
    public void SetException(Exception exception) => _builder.SetException(exception);

    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}

public sealed class AsyncUniTaskMethodBuilder<T>
{
    private AsyncTaskMethodBuilder<T> _builder = AsyncTaskMethodBuilder<T>.Create();

    public static AsyncUniTaskMethodBuilder<T> Create() => new();
    public UniTask<T> Task => new(_builder.Task);
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
    public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
    public void SetResult(T result) => _builder.SetResult(result);
    public void SetException(Exception exception) => _builder.SetException(exception);

    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);

    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
}

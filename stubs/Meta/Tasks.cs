// Stand-in for the headset SDK's asynchronous results (OVRTask, OVRResult): an OVRTask is awaitable and
// can be an async method's return type. The device side completes its tasks on the main thread, in a
// later frame, as the SDK does from its event loop; an await resumes right where the task completes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

[AsyncMethodBuilder(typeof(OVRTaskBuilder<>))]
public readonly struct OVRTask<TResult>
{
    sealed class Source
    {
        public bool done;
        public TResult result;
        public Exception error;
        public readonly List<Action> continuations = new List<Action>();
    }

    readonly Source source;
    OVRTask(Source source) { this.source = source; }

    internal static OVRTask<TResult> Pending() => new OVRTask<TResult>(new Source());

    /// <summary>Completes in a later frame: posted to the main thread (at once where there is none).</summary>
    internal static OVRTask<TResult> Later(TResult result)
    {
        OVRTask<TResult> task = Pending();
        task.CompleteLater(result);
        return task;
    }

    internal void CompleteLater(TResult result)
    {
        OVRTask<TResult> task = this;
        if (SynchronizationContext.Current is SynchronizationContext main) main.Post(_ => task.SetResult(result), null);
        else SetResult(result);
    }

    internal void SetResult(TResult result)
    {
        if (source.done) return;
        source.result = result;
        Finish();
    }

    internal void SetException(Exception error)
    {
        if (source.done) return;
        source.error = error;
        Finish();
    }

    void Finish()
    {
        source.done = true;
        Action[] waiting = source.continuations.ToArray();
        source.continuations.Clear();
        foreach (Action next in waiting) next();
    }

    public Awaiter GetAwaiter() => new Awaiter(this);

    public readonly struct Awaiter : INotifyCompletion
    {
        readonly OVRTask<TResult> task;
        internal Awaiter(OVRTask<TResult> task) { this.task = task; }
        public bool IsCompleted => task.source.done;
        public void OnCompleted(Action continuation)
        {
            if (task.source.done) continuation();
            else task.source.continuations.Add(continuation);
        }
        public TResult GetResult()
        {
            if (!task.source.done) throw new InvalidOperationException("The task has not completed yet.");
            if (task.source.error != null) ExceptionDispatchInfo.Throw(task.source.error);
            return task.source.result;
        }
    }
}

/// <summary>Makes OVRTask an async method's return type: the method's result or exception completes it.</summary>
public struct OVRTaskBuilder<TResult>
{
    OVRTask<TResult> task;
    IAsyncStateMachine machine;

    public static OVRTaskBuilder<TResult> Create() => new OVRTaskBuilder<TResult> { task = OVRTask<TResult>.Pending() };
    public OVRTask<TResult> Task => task;
    public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
    public void SetStateMachine(IAsyncStateMachine stateMachine) => machine = stateMachine;
    public void SetResult(TResult result) => task.SetResult(result);
    public void SetException(Exception exception) => task.SetException(exception);

    public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine =>
        awaiter.OnCompleted(Box(ref stateMachine).MoveNext);

    public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
        where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine =>
        awaiter.UnsafeOnCompleted(Box(ref stateMachine).MoveNext);

    /// <summary>The state machine moves to the heap at its first pending await; its copy of this builder
    /// learns the box through SetStateMachine, so later awaits reuse it.</summary>
    IAsyncStateMachine Box<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
    {
        if (machine == null)
        {
            IAsyncStateMachine boxed = stateMachine;
            boxed.SetStateMachine(boxed);
            machine = boxed;
        }
        return machine;
    }
}

/// <summary>An operation's status; it succeeded when the status is not negative.</summary>
public readonly struct OVRResult<TStatus> where TStatus : struct, Enum
{
    public TStatus Status { get; }
    public bool Success => Convert.ToInt64(Status) >= 0;
    internal OVRResult(TStatus status) { Status = status; }
}

/// <summary>An operation's status and, when it succeeded, its value.</summary>
public readonly struct OVRResult<TValue, TStatus> where TStatus : struct, Enum
{
    readonly TValue value;
    public TStatus Status { get; }
    public bool Success => Convert.ToInt64(Status) >= 0;
    public TValue Value => Success ? value : throw new InvalidOperationException($"The operation failed ({Status}) and has no value.");
    internal OVRResult(TValue value, TStatus status) { this.value = value; Status = status; }
}

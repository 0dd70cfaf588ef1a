/*
 * Declares task tracking: TaskProgressState lists task states, ITask wraps a Task with optional
 * start and completion times and a blocking wait, and ITaskManager starts tasks, chains them after
 * others, lists those running and reports TaskReport values to observers, with an event for all
 * tasks completing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Core.Tasks
{
    public enum TaskProgressState
    {
        Unknown = 0,
        Running,
        Cancelled,
        Paused,
        Failed,
        CompletedSuccessfully,
    }

    public interface ITask
    {
        Task ManagedTask { get; }
        DateTimeOffset? Started { get; }
        DateTimeOffset? Completed { get; }
        void Wait();
    }

    public interface ITaskManager : IObservable<TaskReport>
    {
        event EventHandler AllTasksComplete;

        IReadOnlyCollection<ITask> RunningTasks { get; }

        bool IsAnyTaskRunning { get; }

        ITask AddRunningTask(Task task, CancellationToken? token = null);

        ITask Run(Action action, CancellationToken? token = null);

        /// <summary>
        /// The action receives a callback through which it can report TaskProgressDetails while it
        /// runs.
        /// </summary>
        ITask Run(Action<Action<TaskProgressDetails>> actionWithCallback, CancellationToken? token = null);

        ITask RunAfter(ITask task, Action action, CancellationToken? token = null,
            TaskContinuationOptions continuationOptions = TaskContinuationOptions.None);

        ITask RunAfter(ITask task, Action<Action<TaskProgressDetails>> actionWithCallback,
            CancellationToken? token = null,
            TaskContinuationOptions continuationOptions = TaskContinuationOptions.None);

        TaskProgressDetails DetailsFor(ITask task);
    }
}

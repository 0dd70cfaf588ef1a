/*
 * Stands in for a task manager that does nothing. Every run method returns a fresh NullTask
 * without invoking the given action or starting the given task. DetailsFor always returns null, no
 * task is ever reported as running, and Subscribe returns one shared do-nothing disposable.
 * Nothing here raises AllTasksComplete, so handlers of that event are never called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvaza.Core.Tasks
{
    public class NullTaskManager : ITaskManager
    {
        public IDisposable Subscribe(IObserver<TaskReport> observer)
        {
            return _idempotentNullDisposable;
        }

        public event EventHandler AllTasksComplete = (s, e) => { };

        public IReadOnlyCollection<ITask> RunningTasks
        {
            // A new empty array on each read, so callers cannot share or change one list.
            get { return new ITask[0]; }
        }

        public bool IsAnyTaskRunning
        {
            get { return false; }
        }

        public ITask AddRunningTask(Task task, CancellationToken? token = null)
        {
            // The new NullTask has null ManagedTask, Started and Completed, since nothing ever
            // sets them.
            return new NullTask();
        }

        public ITask Run(Action action, CancellationToken? token = null)
        {
            return new NullTask();
        }

        public ITask Run(Action<Action<TaskProgressDetails>> actionWithCallback, CancellationToken? token = null)
        {
            return new NullTask();
        }

        public ITask RunAfter(ITask task, Action action, CancellationToken? token = null, TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            return new NullTask();
        }

        public ITask RunAfter(ITask task, Action<Action<TaskProgressDetails>> actionWithCallback, CancellationToken? token = null, TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            return new NullTask();
        }

        public TaskProgressDetails DetailsFor(ITask task)
        {
            return null;
        }

        private readonly IDisposable _idempotentNullDisposable = new NullDisposable();

        public class NullTask : ITask
        {
            public Task ManagedTask { get; private set; }
            public DateTimeOffset? Started { get; private set; }
            public DateTimeOffset? Completed { get; private set; }

            /// <summary>
            /// Returns immediately, as there is nothing to wait on.
            /// </summary>
            public void Wait()
            {
            }
        }

        internal class NullDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

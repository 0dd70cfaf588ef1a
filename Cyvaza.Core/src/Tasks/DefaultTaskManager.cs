/*
 * Tracks tasks handed to it or started by it, keeping per-task progress and publishing each status
 * or progress change as a TaskReport to observers. Every entry point goes through addTaskInternal.
 * That method wraps the task in a weak ManagedTaskReference, appends it to the shared _tasks list,
 * reports it, prunes the list and attaches one continuation each for fault, success and
 * cancellation. Progress callbacks and those continuations both go through updateProgress, which
 * stores the latest details on the reference and republishes. cleanupTasks removes a reference
 * only once its task is finished and a final state is stored, then raises AllTasksComplete when
 * nothing tracked is still incomplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvaza.Core.Extensions;

namespace Cyvaza.Core.Tasks
{
    public class DefaultTaskManager : Observable<TaskReport>, ITaskManager
    {
        public event EventHandler AllTasksComplete = (s, e) => { };

        public IReadOnlyCollection<ITask> RunningTasks
        {
            // IsAlive comes from the weak reference, so this lists every task not yet collected,
            // including finished ones that cleanup has not yet removed.
            get { lock (_tasks) return _tasks.Where(t => t.IsAlive).ToList().AsReadOnly(); }
        }

        public bool IsAnyTaskRunning
        {
            get
            {
                // Pruning first drops finished references and may raise AllTasksComplete before
                // the check below runs.
                cleanupTasks();
                return IsAnyTaskRunningInternal;
            }
        }

        private bool IsAnyTaskRunningInternal
        {
            // Collected or disposed references count as completed here, since
            // ManagedTaskReference.IsCompleted is true for them.
            get { lock (_tasks) return _tasks.Count(t => !t.IsCompleted) > 0; }
        }

        public TaskProgressDetails DetailsFor(ITask task)
        {
            if (task == null) throw new ArgumentNullException("task");

            // Null comes back when the task was never registered here or cleanup has already
            // removed its reference.
            var taskRef = findTaskRef(task.ManagedTask);
            return taskRef == null ? null : taskRef.LastDetails;
        }

        public ITask AddRunningTask(Task task, CancellationToken? token = null)
        {
            if (task == null) throw new ArgumentNullException("task");

            var start = DateTimeOffset.Now;
            // The task is tracked as given and is not started here; its start time is the moment
            // of registration.
            var taskRef = addTaskInternal(task, token ?? default(CancellationToken), start);
            return taskRef;
        }

        public ITask Run(Action action, CancellationToken? token = null)
        {
            DateTimeOffset start;
            // This overload starts the action at once through the factory, so it may already be
            // running or finished by the time it is registered.
            var managedTask = createTask(action, ref token, out start);
            var taskRef = addTaskInternal(managedTask, token ?? default(CancellationToken), start);
            return taskRef;
        }

        public ITask Run(Action<Action<TaskProgressDetails>> actionWithCallback, CancellationToken? token = null)
        {
            DateTimeOffset start;
            var managedTask = createTask(actionWithCallback, ref token, out start);
            var taskRef = addTaskInternal(managedTask, token ?? default(CancellationToken), start);
            // The callback task is created unstarted and is started only after it is registered
            // and its status continuations are attached; the Created check keeps a task from being
            // started twice.
            if (managedTask.Status == TaskStatus.Created) managedTask.Start();
            return taskRef;
        }

        public ITask RunAfter(
            ITask task,
            Action<Action<TaskProgressDetails>> actionWithCallback,
            CancellationToken? token = null,
            TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            if (task == null) throw new ArgumentNullException("task");
            if (actionWithCallback == null) throw new ArgumentNullException("actionWithCallback");

            var taskRef = task as ManagedTaskReference;
            if (taskRef == null) throw new ArgumentException("Task not created by " + GetType(), "task");

            var managedTask = taskRef.ManagedTask;
            // A reference whose task has been collected has nothing to continue from, so the work
            // simply runs now as a fresh task.
            if (managedTask == null) return Run(actionWithCallback, token);

            // The callback closes over this variable. The continuation body first takes the lock
            // that is held until the continuation is assigned and registered, so even a first
            // progress report finds it.
            Task continuation = null;
            var registering = new object();
            ITask continuationRef;

            var callback = new Action<TaskProgressDetails>(
                d => updateProgress(continuation, d));

            lock (registering)
            {
                continuation = managedTask.ContinueWith(t => { lock (registering) { } actionWithCallback(callback); }, continuationOptions);

                var start = DateTimeOffset.Now;
                // The token is kept on the reference for its Wait; ContinueWith itself receives
                // only continuationOptions.
                continuationRef = addTaskInternal(continuation, token ?? default(CancellationToken), start);
            }

            return continuationRef;
        }

        public ITask RunAfter(
            ITask task,
            Action action,
            CancellationToken? token = null,
            TaskContinuationOptions continuationOptions = TaskContinuationOptions.None)
        {
            if (task == null) throw new ArgumentNullException("task");
            if (action == null) throw new ArgumentNullException("action");

            var taskRef = task as ManagedTaskReference;
            if (taskRef == null) throw new ArgumentException("Task not created by " + GetType(), "task");

            var managedTask = taskRef.ManagedTask;
            if (managedTask == null) return Run(action, token);

            // No progress callback exists here, so no lock is needed; addTaskInternal attaches the
            // status handlers only after the reference is in the list.
            var continuation = managedTask.ContinueWith(t => action(), continuationOptions);

            var start = DateTimeOffset.Now;
            var continuationRef = addTaskInternal(continuation, token ?? default(CancellationToken), start);

            return continuationRef;
        }

        internal void Cleanup()
        {
            // Lets code in the same assembly prune the list on demand.
            cleanupTasks();
        }

        protected override void OnDispose(bool isDisposing)
        {
            // Each reference is marked disposed, which makes its IsCompleted true, but stays in
            // the list; the tasks themselves are neither cancelled nor waited on.
            lock (_tasks) _tasks.Iter(t => t.Dispose());

            base.OnDispose(isDisposing);
        }

        private Task createTask(Action action, ref CancellationToken? token, out DateTimeOffset start)
        {
            start = DateTimeOffset.Now;
            // The caller's nullable token is normalized in place, so Run hands the reference the
            // same token that StartNew received.
            token = token ?? default(CancellationToken);
            return _taskFactory.StartNew(action, token.Value);
        }

        private Task createTask(Action<Action<TaskProgressDetails>> actionWithCallback, ref CancellationToken? token, out DateTimeOffset start)
        {
            token = token ?? default(CancellationToken);

            // Declared before the callback so the closure reads the task; it is created unstarted
            // and Run starts it once registered, so even a first progress report finds it.
            Task task = null;

            var callback = new Action<TaskProgressDetails>(
                d => updateProgress(task, d));

            start = DateTimeOffset.Now;
            // The callback travels as the task's state object and is cast back, so the user action
            // gets a delegate that reports against this very task.
            task = new Task(o => actionWithCallback((Action<TaskProgressDetails>) o), callback, token.Value);
            return task;
        }

        private void handleTaskFailure(Task task)
        {
            handleTaskFailure(task, null);
        }

        private void handleTaskFailure(Task task, object state)
        {
            // This is registered with OnlyOnFaulted, so any other status breaks that assumption
            // and is raised as an error.
            if (task.Status != TaskStatus.Faulted)
            {
                throw new InvalidOperationException("Task presumed faulted, but instead is: {0}".ToFormat(task.Status));
            }

            var taskRef = findTaskRef(task);
            var last = taskRef.LastDetails;

            // Without earlier details a bare Failed state is stored; otherwise the last
            // OverallCount, OverallProgress and SubtaskName carry over, so observers see where the
            // task stopped.
            if (last == null)
            {
                updateProgress(task, new TaskProgressDetails(TaskProgressState.Failed));
            }
            else
            {
                var progress = new TaskProgressDetails(
                    TaskProgressState.Failed,
                    last.OverallCount,
                    last.OverallProgress,
                    last.SubtaskName);

                updateProgress(task, progress);
            }
        }

        private void handleTaskSuccess(Task task)
        {
            handleTaskSuccess(task, null);
        }

        private void handleTaskSuccess(Task task, object state)
        {
            // Same guard as for failure, matching the OnlyOnRanToCompletion registration.
            if (task.Status != TaskStatus.RanToCompletion)
            {
                throw new InvalidOperationException("Task presumed ran to completion, but instead is: {0}".ToFormat(task.Status));
            }

            var taskRef = findTaskRef(task);
            var last = taskRef.LastDetails;

            // Relies on LastDetails being set, which the reference constructor does with a Running
            // state.
            var progress = new TaskProgressDetails(
                TaskProgressState.CompletedSuccessfully,
                last.OverallCount,
                last.OverallProgress,
                last.SubtaskName);

            updateProgress(task, progress);
        }

        /// <summary>
        /// Stores the Cancelled state, keeping the last count, progress and subtask name, so a
        /// cancelled task is finished like a failed or successful one.
        /// </summary>
        private void handleTaskCancelled(Task task)
        {
            var last = findTaskRef(task).LastDetails;

            updateProgress(task, new TaskProgressDetails(
                TaskProgressState.Cancelled,
                last.OverallCount,
                last.OverallProgress,
                last.SubtaskName));
        }

        private void updateProgress(Task task, TaskProgressDetails taskProgress)
        {
            var taskRef = findTaskRef(task);
            // Before the details are stored, updateTask stamps Completed for a finished or
            // collected task and disposes a collected one.
            updateTask(taskRef);

            // Stored even when the reference was just disposed, so the final state still counts
            // for cleanup.
            taskRef.LastDetails = taskProgress;

            // Observers get the report only after the reference holds the new details, so
            // DetailsFor called from an observer returns them.
            publishReport(task, taskProgress);
        }

        private bool updateTask(ManagedTaskReference taskRef)
        {
            // The first call after the task finishes records the completion time; later calls keep
            // it.
            if (!taskRef.IsAlive || taskRef.ManagedTask.IsCompleted)
            {
                if (taskRef.Completed == null) taskRef.Complete();
            }

            // False only when the Task object has been collected; such a reference is completed
            // and disposed here.
            if (taskRef.IsAlive) return true;

            if (taskRef.Completed == null) taskRef.Complete();
            taskRef.Dispose();
            return false;
        }

        private ManagedTaskReference findTaskRef(Task task)
        {
            // The list is shared with the status handlers and progress callbacks on pool threads,
            // so every use of it takes its lock.
            lock (_tasks) return _tasks.FirstOrDefault(t => t.ManagedTask == task);
        }

        private ITask addTaskInternal(Task task, CancellationToken token, DateTimeOffset start)
        {
            var taskRef = new ManagedTaskReference(task, token, start);
            lock (_tasks) _tasks.AddLast(taskRef);
            
            // This first report carries no details, only the task's current status.
            publishReport(task);

            cleanupTasks();

            // AttachedToParent makes these handlers children of whatever task is running this
            // code, unless that task denies child attachment; DenyChildAttach keeps work started
            // inside the handlers from attaching to them.
            var options = TaskContinuationOptions.AttachedToParent | TaskContinuationOptions.DenyChildAttach;

            // How the task ends picks which one of these three runs; the other two are cancelled.
            task.ContinueWith(handleTaskFailure, TaskContinuationOptions.OnlyOnFaulted | options);
            task.ContinueWith(handleTaskSuccess, TaskContinuationOptions.OnlyOnRanToCompletion | options);
            task.ContinueWith(handleTaskCancelled, TaskContinuationOptions.OnlyOnCanceled | options);

            return taskRef;
        }

        private void publishReport(
            Task task,
            TaskProgressDetails details = null)
        {
            var taskRef = findTaskRef(task);
            var report = new TaskReport(taskRef, task.Status, details);
            PublishNext(report);

            // Every report for a faulted task also pushes its exception as an error, not just the
            // first report.
            if (task.IsFaulted) PublishError(task.Exception);
        }

        private void cleanupTasks()
        {
            lock (_tasks)
            {
                // Returning here skips AllTasksComplete, so an empty list never raises it.
                if (_tasks.Count == 0) return;

                var link = _tasks.First;
                LinkedListNode<ManagedTaskReference> next;
                do
                {
                    // next is read before the current node can be removed, and continue in a
                    // do-while still reaches the condition, so the walk advances on every path.
                    next = link.Next;
                    var taskRef = link.Value;
                    var isAlive = updateTask(taskRef);

                    if (isAlive && !taskRef.IsCompleted) continue;

                    // A finished task stays listed until a status continuation has stored a final
                    // state, so its details remain available until then.
                    if (!taskRef.IsFinalProgressPublished) continue;

                    _tasks.Remove(link);
                    // updateTask already disposed the reference of a collected task, so only live
                    // ones are disposed here.
                    if (isAlive) link.Value.Dispose();
                }
                while ((link = next) != null);
            }

            // Checked after the lock is released, so the list may change between pruning and the
            // event.
            if (!IsAnyTaskRunningInternal) AllTasksComplete(this, EventArgs.Empty);
        }

        /// <summary>
        /// Kept in registration order; every read or change takes this list's own lock.
        /// </summary>
        private readonly LinkedList<ManagedTaskReference> _tasks = new LinkedList<ManagedTaskReference>();
        private readonly TaskFactory _taskFactory = Task.Factory;

        #region Nested Types

        /// <summary>
        /// Holds the Task weakly, so tracking does not by itself keep a task from collection;
        /// ManagedTask becomes null once it is collected.
        /// </summary>
        internal sealed class ManagedTaskReference : WeakReference, ITask, IDisposable
        {
            public ManagedTaskReference(Task task, CancellationToken token, DateTimeOffset start)
                : base(task)
            {
                if (task == null) throw new ArgumentNullException("task");

                Token = token;
                // Every task starts at Running, so the success and cancellation handlers find
                // details to copy.
                LastDetails = new TaskProgressDetails(TaskProgressState.Running);
                Started = start;
            }

            ~ManagedTaskReference()
            {
            }

            public Task ManagedTask { get { return Target as Task; }}

            public DateTimeOffset? Started { get; internal set; }

            public DateTimeOffset? Completed { get; private set; }

            public CancellationToken Token { get; private set; }

            public TaskProgressDetails LastDetails { get; set; }

            private bool IsDisposed { get; set; }

            public bool IsCompleted
            {
                // Disposed or collected references count as completed even if the task never
                // finished; short-circuiting means ManagedTask is only read once IsAlive is true.
                get { return IsDisposed || !IsAlive || ManagedTask.IsCompleted; }
            }

            internal bool IsFinalProgressPublished
            {
                // True once Cancelled, CompletedSuccessfully or Failed is stored, which
                // cleanupTasks requires before removing the reference.
                get { return LastDetails != null && _finalStates.Contains(LastDetails.State); }
            }

            public void Complete()
            {
                Completed = DateTimeOffset.Now;
            }

            public void Wait()
            {
                // Returns at once for finished, disposed or collected tasks; otherwise Task.Wait
                // throws OperationCanceledException when Token is cancelled and an
                // AggregateException when the task faulted.
                if (IsCompleted) return;

                var task = ManagedTask;
                if (task == null) return;

                task.Wait(Token);
            }

            public void Dispose()
            {
                // Repeat calls do nothing; disposing only sets the flag and suppresses
                // finalization, leaving the task untouched.
                if (IsDisposed) return;
                IsDisposed = true;

                GC.SuppressFinalize(this);
            }

            private static readonly TaskProgressState[] _finalStates =
            {
                TaskProgressState.Cancelled,
                TaskProgressState.CompletedSuccessfully,
                TaskProgressState.Failed,
            };
        }

        #endregion
    }
}

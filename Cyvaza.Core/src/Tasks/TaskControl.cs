/*
 * Lets running work report progress and check cancellation through one object. Update forwards
 * details to the wrapped callback; on a final state it disposes the control first, so any later
 * Update or Canceled throws ObjectDisposedException. Canceled is a shorthand that reports a
 * Cancelled state and can then throw if the token was cancelled.
 */
using System;
using System.Threading;

namespace Cyvaza.Core.Tasks
{
    public class TaskControl : IDisposable
    {
        private readonly CancellationToken _token;
        private readonly Action<TaskProgressDetails> _update;

        public TaskControl(Action<TaskProgressDetails> update, CancellationToken token)
        {
            if (update == null) throw new ArgumentNullException("update");

            _update = update;
            _token = token;
        }

        ~TaskControl()
        {
            OnDispose(false);
        }

        public bool IsCancellationRequested
        {
            get { return _token.IsCancellationRequested; }
        }

        public bool IsErrored { get; private set; }

        protected bool IsDisposed { get; private set; }

        /// <summary>
        /// IsDisposed is set in finally, so a throwing OnDispose still leaves the control disposed
        /// and unfinalized.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (IsDisposed) return;

            try
            {
                OnDispose(true);
            }
            finally
            {
                IsDisposed = true;

                GC.SuppressFinalize(this);
            }
        }

        public void Update(TaskProgressDetails details)
        {
            checkState();
            if (details == null) throw new ArgumentNullException("details");

            var disposeControl = new Action(() => ((IDisposable) this).Dispose());

            // Failed also sets IsErrored; Running and other non-final states are only forwarded.
            switch (details.State)
            {
                case TaskProgressState.Failed:
                    IsErrored = true;
                    disposeControl();
                    break;
                case TaskProgressState.Cancelled:
                case TaskProgressState.CompletedSuccessfully:
                    disposeControl();
                    break;
            }
            // For a final state this runs after disposal, so the callback already sees a disposed
            // control.
            _update(details);
        }

        public void Canceled(bool throwIfCancelled = false)
        {
            checkState();
            // The Cancelled details carry 0 and ProgressCompleteValue, and going through Update
            // disposes the control.
            Update(new TaskProgressDetails(TaskProgressState.Cancelled, 0d, TaskProgressDetails.ProgressCompleteValue));
            // Throws only when the token really is cancelled; with no cancellation requested it
            // just returns.
            if (throwIfCancelled) _token.ThrowIfCancellationRequested();
        }

        protected virtual void OnDispose(bool isDisposing)
        {
        }

        private void checkState()
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
        }
    }
}

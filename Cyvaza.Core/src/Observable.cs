using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvaza.Core
{
    /// <summary>
    /// Base of a hot observable: each subscriber gets what is published after it subscribed.
    /// Disposing runs OnDispose(true), then completes and drops every subscriber.
    /// </summary>
    public abstract class Observable<T> : IObservable<T>, IDisposable
    {
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();

        protected bool IsDisposed { get; private set; }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (observer == null) throw new ArgumentNullException("observer");
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);

            lock (_observers) _observers.Add(observer);

            return new Subscription(() => { lock (_observers) _observers.Remove(observer); });
        }

        public void Dispose()
        {
            if (IsDisposed) return;

            try
            {
                OnDispose(true);
            }
            finally
            {
                IsDisposed = true;
                foreach (var observer in observers()) observer.OnCompleted();
                lock (_observers) _observers.Clear();
            }
        }

        protected void PublishNext(T value)
        {
            foreach (var observer in observers()) observer.OnNext(value);
        }

        protected void PublishError(Exception error)
        {
            foreach (var observer in observers()) observer.OnError(error);
        }

        protected virtual void OnDispose(bool isDisposing)
        {
        }

        private IObserver<T>[] observers()
        {
            lock (_observers) return _observers.ToArray();
        }

        private sealed class Subscription : IDisposable
        {
            private Action _unsubscribe;

            public Subscription(Action unsubscribe)
            {
                _unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                var unsubscribe = _unsubscribe;
                _unsubscribe = null;
                if (unsubscribe != null) unsubscribe();
            }
        }
    }
}

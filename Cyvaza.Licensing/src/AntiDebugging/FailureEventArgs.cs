/*
 * Event payload describing a failure; the exception and its EnabledState kind are exposed
 * publicly, while the started and failed times sit in internal fields only.
 */
using System;

namespace AntiDebugging
{
    public class FailureEventArgs : EventArgs
    {
        internal Exception exception;
        internal EnabledState kind;
        internal DateTime started;
        internal DateTime failed;

        internal FailureEventArgs()
        {
        }

        public EnabledState Kind
        {
            get
            {
                return kind;
            }
        }

        public Exception Exception
        {
            get
            {
                return exception;
            }
        }
    }
}

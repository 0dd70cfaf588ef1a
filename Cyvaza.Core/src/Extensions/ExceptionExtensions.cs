/*
 * Classifies and unwraps exceptions: each public method throws ArgumentNullException on a null
 * argument, then tests the exception's type or walks its InnerException chain, with
 * GetNestedException delegating to a recursive private walker.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Threading;

namespace Cyvaza.Core.Extensions
{
    public static class ExceptionExtensions
    {
        private static readonly Func<Exception, bool> CancelExceptionFilter = e => e is OperationCanceledException;

        /// <summary>Определяет, являеться ли исключение неустранимым.</summary>
        public static bool IsAlwaysFatal(this Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");

            return ex is OutOfMemoryException || ex is ThreadAbortException || ex is StackOverflowException;
        }

        public static Exception RemoveWrapperExceptions(this Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");
            
            // Peels nested TargetInvocationException layers; if a wrapper has no inner exception
            // the loop stops on null and null is returned.
            while (ex is TargetInvocationException)
            {
                ex = ex.InnerException;
            }
            return ex;
        }

        /// <summary>Определяет, являеться ли исключение сигналом отмены задачи.</summary>
        public static bool IsCancelException(this Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");

            OperationCanceledException oce = ex as OperationCanceledException;
            AggregateException ae = ex as AggregateException;
            
            // An AggregateException counts only if every flattened inner exception is an
            // OperationCanceledException; All returns true on an empty list, so an aggregate
            // without inner exceptions also counts.
            return oce != null 
                || (ae != null && ae.Flatten().InnerExceptions.All(CancelExceptionFilter));
        }

        /// <summary>Ищет вложенное исключение типа <typeparamref name="TException"/></summary>
        /// <returns>Возвращает вложенное исключение или null</returns>
        public static TException GetNestedException<TException>(this Exception ex) where TException : Exception
        {
            if (ex == null)
                throw new ArgumentNullException("ex");
            return getException<TException>(ex);
        }

        private static TException getException<TException>(Exception exception) where TException : Exception
        {
            // The current exception is tested before its inner one, so the outermost match wins,
            // and reaching the end of the chain yields null.
            if (exception == null || exception is TException)
                return (TException)exception;
            return getException<TException>(exception.InnerException);
        }
    }
}

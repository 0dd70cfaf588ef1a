/*
 * Reports a failed serial check and keeps every underlying error in Causes, with the first one as
 * InnerException; a null sequence gives an empty list and no inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvaza.Licensing {
    public sealed class SerialValidationFailedException : Exception {

        internal SerialValidationFailedException(IEnumerable<Exception> inner) :
            base("Serial number validation failed", (inner ?? Enumerable.Empty<Exception>()).FirstOrDefault()) {
            Causes = (inner ?? Enumerable.Empty<Exception>()).ToList().AsReadOnly();
        }

        public IEnumerable<Exception> Causes { get; private set; }
    }
}

/*
 * Declares an internal contract exposing Validate and an Errors sequence of exceptions.
 */
using System.Collections.Generic;

namespace Cyvaza.Core.Algorithms
{
    internal interface ISuffixTreeValidator
    {
        IEnumerable<System.Exception> Errors { get; }
        void Validate();
    }
}

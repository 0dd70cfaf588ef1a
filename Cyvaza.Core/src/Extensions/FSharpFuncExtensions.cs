/*
 * Holds no members and only imports the F# core namespace.
 */
namespace Cyvaza.Core.Extensions
{
    using Microsoft.FSharp.Core;

    public static class FSharpFuncExtensions
    {

    }
}

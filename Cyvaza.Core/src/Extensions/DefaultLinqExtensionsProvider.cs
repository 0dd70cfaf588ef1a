/*
 * Hands out a fresh DefaultLinqExtensions<T> on every call; no instance is cached or shared.
 */
namespace Cyvaza.Core.Extensions
{
    public class DefaultLinqExtensionsProvider : ILinqExtensionsProvider
    {
        public ILinqExtensions<T> Provide<T>()
        {
            return new DefaultLinqExtensions<T>();
        }
    }
}

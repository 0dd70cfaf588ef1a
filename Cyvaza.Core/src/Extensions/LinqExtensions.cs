/*
 * Holds one process-wide ILinqExtensionsProvider, initialised to the default provider.
 * GetExtensions delegates to whichever provider is current.
 */
namespace Cyvaza.Core.Extensions
{
	public static class LinqExtensions
	{
		private static readonly object _providerSync = new object();
		private static ILinqExtensionsProvider _provider;

		static LinqExtensions()
		{
			Provider = new DefaultLinqExtensionsProvider();
		}

		public static ILinqExtensionsProvider Provider
		{
			get { return _provider; }
			set
			{
				lock (_providerSync)
				{
					// Assignment is skipped when the same instance is set again.
					if (_provider == value) return;

					_provider = value;
				}
			}
		}

		public static ILinqExtensions<T> GetExtensions<T>()
		{
			return Provider.Provide<T>();
		}
	}
}

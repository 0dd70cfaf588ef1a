/*
 * Marker attribute for methods and parameters that keeps an optional string in AnonymousProperty,
 * set only through the one-argument constructor.
 */
#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[System.AttributeUsage(System.AttributeTargets.Method | System.AttributeTargets.Parameter)]
	public sealed class AspMvcControllerAttribute : System.Attribute
	{
		public AspMvcControllerAttribute()
		{
		}

		public AspMvcControllerAttribute([NotNull] string anonymousProperty)
		{
			AnonymousProperty = anonymousProperty;
		}

		[NotNull]
		public string AnonymousProperty { get; private set; }
	}
}

#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	/// <summary>
	/// Marks a method or parameter as naming a controller action.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Method | System.AttributeTargets.Parameter)]
	public sealed class AspMvcActionAttribute : System.Attribute
	{
		/// <summary>
		/// With this constructor AnonymousProperty stays null despite its NotNull marker.
		/// </summary>
		public AspMvcActionAttribute()
		{
		}

		/// <summary>
		/// Names the property of an anonymous object that holds the action name.
		/// </summary>
		public AspMvcActionAttribute([NotNull] string anonymousProperty)
		{
			AnonymousProperty = anonymousProperty;
		}

		[NotNull]
		public string AnonymousProperty { get; private set; }
	}
}

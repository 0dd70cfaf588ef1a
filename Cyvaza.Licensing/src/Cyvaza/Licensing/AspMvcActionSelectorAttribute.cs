/*
 * Empty marker attribute for properties and parameters, carrying no data.
 */
#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Parameter)]
	public sealed class AspMvcActionSelectorAttribute : System.Attribute
	{
	}
}

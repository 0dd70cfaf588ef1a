/*
 * Empty parameter-only marker attribute with no members of its own.
 */
#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[System.AttributeUsage(System.AttributeTargets.Parameter)]
	public sealed class AspMvcModelTypeAttribute : System.Attribute
	{
	}
}

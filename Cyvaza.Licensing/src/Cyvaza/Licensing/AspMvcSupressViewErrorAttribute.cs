/*
 * Empty marker attribute applicable to classes and methods, holding no data.
 */
#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method)]
	public sealed class AspMvcSupressViewErrorAttribute : System.Attribute
	{
	}
}

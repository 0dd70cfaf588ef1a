/*
 * Empty marker attribute allowed only on parameters, carrying no data.
 */
#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[System.AttributeUsage(System.AttributeTargets.Parameter)]
	public sealed class AspMvcMasterAttribute : System.Attribute
	{
	}
}

/*
 * Three empty parameter-only marker attributes, for display, editor and general templates, each
 * with no members beyond System.Attribute.
 */
#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[System.AttributeUsage(System.AttributeTargets.Parameter)]
	public sealed class AspMvcDisplayTemplateAttribute : System.Attribute
	{
	}

	[System.AttributeUsage(System.AttributeTargets.Parameter)]
	public sealed class AspMvcEditorTemplateAttribute : System.Attribute
	{
	}

	[System.AttributeUsage(System.AttributeTargets.Parameter)]
	public sealed class AspMvcTemplateAttribute : System.Attribute
	{
	}
}

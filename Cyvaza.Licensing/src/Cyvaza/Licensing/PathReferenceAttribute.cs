#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	/// <summary>
	/// Marks a parameter or property as a path to a file or folder; the ASP.NET MVC view and area
	/// markers derive from it.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Parameter | System.AttributeTargets.Property | System.AttributeTargets.Field)]
	public class PathReferenceAttribute : System.Attribute
	{
		public PathReferenceAttribute()
		{
		}

		public PathReferenceAttribute([PathReference] string basePath)
		{
			BasePath = basePath;
		}

		public string BasePath { get; private set; }
	}
}

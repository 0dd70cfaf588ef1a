/*
 * Holds the extended-property keys for the override setting and the constructor filter model.
 */
namespace Cyvaza.Core.Container
{
	public static class RegistrationKeys
	{
		public static object OverrideKey {get {return "dependency_override_9E1E5E6F-E75C-4F0E-9A31-08CDD34E02EE";}}

		public static object ConstructorFilters {get {return "constructor-filters_C00AF6D4-AD44-47B8-ACEB-A32B11645026";}}
	}
}

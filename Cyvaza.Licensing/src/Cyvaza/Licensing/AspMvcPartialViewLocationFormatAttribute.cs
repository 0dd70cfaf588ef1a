/*
 * Repeatable assembly-level attribute taking a format string that the constructor does not store.
 */
using System;

#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[AttributeUsage (AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcPartialViewLocationFormatAttribute : Attribute
	{
		public AspMvcPartialViewLocationFormatAttribute (string format)
		{
		}
	}
}

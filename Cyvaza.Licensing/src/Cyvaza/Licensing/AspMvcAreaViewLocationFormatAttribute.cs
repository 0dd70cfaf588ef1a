/*
 * Repeatable assembly attribute whose constructor takes a format string without storing it.
 */
using System;

#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[AttributeUsage (AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
	{
		public AspMvcAreaViewLocationFormatAttribute (string format)
		{
		}
	}
}

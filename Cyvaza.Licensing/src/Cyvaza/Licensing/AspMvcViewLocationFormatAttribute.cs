/*
 * Repeatable assembly attribute whose constructor receives a format string and discards it.
 */
using System;

#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[AttributeUsage (AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcViewLocationFormatAttribute : Attribute
	{
		public AspMvcViewLocationFormatAttribute (string format)
		{
		}
	}
}

/*
 * Repeatable assembly attribute whose constructor accepts a format string but keeps nothing from
 * it.
 */
using System;

#pragma warning disable 1591

namespace Cyvaza.Licensing
{
	[AttributeUsage (AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcMasterLocationFormatAttribute : Attribute
	{
		public AspMvcMasterLocationFormatAttribute (string format)
		{
		}
	}
}

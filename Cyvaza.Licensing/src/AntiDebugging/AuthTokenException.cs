/*
 * Internal exception type that carries only a caller-supplied message.
 */
using System;

namespace AntiDebugging
{
	internal class AuthTokenException : Exception
	{
		internal AuthTokenException(string message)
			: base(message)
		{
		}
	}
}

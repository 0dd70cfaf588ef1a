using System;

namespace AntiDebugging
{
	/// <summary>
	/// Holds a public key parameter together with its matching private key parameter.
	/// </summary>
	internal class ResultPair
	{
		/// <summary>
		/// Public part.
		/// </summary>
		private readonly BoolFlag _first;

		/// <summary>
		/// Private part.
		/// </summary>
		private readonly BoolFlag _second;

		/// <summary>
		/// Construct a pair from a public and a private key parameter.
		/// </summary>
		/// <param name="first">Public part, must not be flagged private</param>
		/// <param name="second">Private part, must be flagged private</param>
		internal ResultPair(BoolFlag first, BoolFlag second)
		{
			// The order is enforced: passing the private part first, or the public part second,
			// throws. A null argument fails here with NullReferenceException.
			if (first.Flag)
			{
				throw new ArgumentException(StringResources.GetString(41390), StringResources.GetString(41433));
			}
			if (!second.Flag)
			{
				throw new ArgumentException(StringResources.GetString(41464), StringResources.GetString(41509));
			}
			this._first = first;
			this._second = second;
		}

		/// <summary>
		/// Get first of pair.
		/// </summary>
		internal BoolFlag First
		{
			get
			{
				return _first;
			}
		}

		/// <summary>
		/// Get second of pair.
		/// </summary>
		internal BoolFlag Second
		{
			get
			{
				return _second;
			}
		}
	}
}

namespace AntiDebugging
{
	/// <summary>
	/// Key parameter carrying a flag that tells whether it is the private part of a key pair.
	/// </summary>
	internal class BoolFlag : FlagBase
	{
		/// <summary>
		/// True for the private part.
		/// </summary>
		private readonly bool _flag;

		/// <summary>
		/// Create a key parameter.
		/// </summary>
		/// <param name="flag">True for the private part</param>
		internal BoolFlag(bool flag)
		{
			// Fixed at construction; ResultPair relies on it to check which part goes where.
			this._flag = flag;
		}

		/// <summary>
		/// True for the private part.
		/// </summary>
		internal bool Flag
		{
			get
			{
				return _flag;
			}
		}
	}
}

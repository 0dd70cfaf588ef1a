using System;
using Newtonsoft.Json;

namespace Cyvaza.Licensing
{
	/// <summary>
	/// Exception thrown from an asynchronous verification operation for a <see cref="LicenseOrder"/>
	/// </summary>
	public sealed class OrderException : Exception
	{
		private LicenseOrder _forOrder;

		/// <summary>
		/// forOrder is not checked, so ForOrder can be null.
		/// </summary>
		public OrderException(LicenseOrder forOrder, string message) : base(message)
		{
			ForOrder = forOrder;
		}


		public LicenseOrder ForOrder
		{
			get => _forOrder;
            private set => _forOrder = value;
        }
	}
}

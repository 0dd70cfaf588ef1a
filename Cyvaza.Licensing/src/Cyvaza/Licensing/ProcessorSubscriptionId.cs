using System;

namespace Cyvaza.Licensing
{
	/// <summary>
	/// Container for an string identifier representing an entry in a processor's database.
	/// </summary>
	public sealed class ProcessorSubscriptionId : IProcessorLookupId
	{
		private readonly string _value;

		public ProcessorSubscriptionId(string value)
		{
			// Null is tested first so it raises ArgumentNullException; an empty string raises
			// ArgumentException.
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}

			if (string.IsNullOrEmpty(value))
			{
				throw new ArgumentException(nameof(value));
			}

			_value = value;
		}

		/// <summary>
		/// Lets code holding an IProcessorLookupId tell this apart from ProcessorTransactionId.
		/// </summary>
		public bool IsSubscription => true;

		public string Value => _value;
	}
}

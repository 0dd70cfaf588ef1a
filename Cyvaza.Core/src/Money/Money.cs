using System;
using System.Globalization;

namespace Cyvaza.Core.Money
{
    /// <summary>
    /// An amount of money; StringExtensions.SafeConvert creates it from a parsed decimal.
    /// </summary>
    [Serializable]
    public struct Money : IEquatable<Money>
    {
        private readonly decimal _amount;

        public Money(decimal amount)
        {
            _amount = amount;
        }

        public decimal Amount
        {
            get { return _amount; }
        }

        public bool Equals(Money other)
        {
            return _amount == other._amount;
        }

        public override bool Equals(object obj)
        {
            return obj is Money && Equals((Money)obj);
        }

        public override int GetHashCode()
        {
            return _amount.GetHashCode();
        }

        public override string ToString()
        {
            return _amount.ToString(CultureInfo.CurrentCulture);
        }
    }
}

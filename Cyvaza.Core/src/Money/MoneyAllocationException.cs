/*
 * Serializable exception that carries the amount being distributed, the total the distribution
 * produced, and the distribution ratios, each exposed through a read-only property. Every public
 * constructor stores all three values, and only the message and inner exception differ between
 * them. The protected constructor restores the fields from the keys GetObjectData writes, so
 * renaming a key in one place needs the same change in the other.
 */
using System;
using System.Runtime.Serialization;

namespace Cyvaza.Core.Money
{
    [Serializable]
    public class MoneyAllocationException : Exception
    {
        private readonly Money _amountToDistribute;
        private readonly Money _distributionTotal;
        /// <summary>
        /// The caller's array reference is stored as passed and returned as is by Distribution, so
        /// later changes to it by anyone holding it show through.
        /// </summary>
        private readonly decimal[] _distribution;
       
        /// <summary>
        /// Calls the parameterless base constructor, so Message is the default Exception text.
        /// </summary>
        public MoneyAllocationException(Money amountToDistribute, Money distributionTotal, decimal[] distribution)
        {
            _amountToDistribute = amountToDistribute;
            _distribution = distribution;
            _distributionTotal = distributionTotal;
        }

        public MoneyAllocationException(Money amountToDistribute, Money distributionTotal, decimal[] distribution, string message)
            : base(message)
        {
            _amountToDistribute = amountToDistribute;
            _distribution = distribution;
            _distributionTotal = distributionTotal;
        }

        public MoneyAllocationException(Money amountToDistribute, Money distributionTotal, decimal[] distribution, string message, global::System.Exception inner)
            : base(message, inner)
        {
            _amountToDistribute = amountToDistribute;
            _distribution = distribution;
            _distributionTotal = distributionTotal;
        }

        /// <summary>
        /// Each field is read back with a cast to the type it was written as, so a missing key or a
        /// changed type fails here during deserialization.
        /// </summary>
        protected MoneyAllocationException(SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            _amountToDistribute = (Money)info.GetValue("_amountToDistribute", typeof(Money));
            _distributionTotal = (Money)info.GetValue("_distributionTotal", typeof(Money));
            _distribution = (decimal[])info.GetValue("_distribution", typeof(decimal[]));
        }

        /// <summary>
        /// Stores the fields under the keys the deserializing constructor reads.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context)
        {
            // Called first so the base exception's own state, such as the message and inner
            // exception, is also written and survives the round trip.
            base.GetObjectData(info, context);
            info.AddValue("_amountToDistribute", _amountToDistribute);
            info.AddValue("_distributionTotal", _distributionTotal);
            info.AddValue("_distribution", _distribution);
        }

        public decimal[] Distribution
        {
            get { return _distribution; }
        }

        public Money DistributionTotal
        {
            get { return _distributionTotal; }
        }

        public Money AmountToDistribute
        {
            get { return _amountToDistribute; }
        }
    }
}

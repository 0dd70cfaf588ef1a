/*
 * Extension methods that split a Money amount into a Money array. Each overload builds a new
 * MoneyDistributor from the amount, the fraction receivers and the rounding places, then passes
 * its distribution arguments unchanged to the matching Distribute overload, so no state carries
 * over between calls.
 */
using Cyvaza.Core.Money;

namespace Cyvaza.Core.Extensions
{
    public static class MoneyExtensions
    {
        public static Money[] Distribute(this Money money, FractionReceivers fractionReceivers, RoundingPlaces roundingPlaces, decimal distribution)
        {
            var distributor = new MoneyDistributor(money, fractionReceivers, roundingPlaces);

            return distributor.Distribute(distribution);
        }

        public static Money[] Distribute(this Money money, FractionReceivers fractionReceivers, RoundingPlaces roundingPlaces, decimal distribution1, decimal distribution2)
        {
            var distributor = new MoneyDistributor(money, fractionReceivers, roundingPlaces);

            return distributor.Distribute(distribution1, distribution2);
        }

        public static Money[] Distribute(this Money money, FractionReceivers fractionReceivers, RoundingPlaces roundingPlaces, decimal distribution1, decimal distribution2, decimal distribution3)
        {
            var distributor = new MoneyDistributor(money, fractionReceivers, roundingPlaces);

            return distributor.Distribute(distribution1, distribution2, distribution3);
        }

        /// <summary>
        /// C# prefers an applicable overload in normal form over this params overload in expanded
        /// form. So one to three decimal values bind to the overloads above, and this one handles
        /// other counts or an explicit array.
        /// </summary>
        public static Money[] Distribute(this Money money, FractionReceivers fractionReceivers, RoundingPlaces roundingPlaces, params decimal[] distributions)
        {
            var distributor = new MoneyDistributor(money, fractionReceivers, roundingPlaces);

            return distributor.Distribute(distributions);
        }

        /// <summary>
        /// An int argument binds here, because its identity conversion beats the implicit
        /// conversion to decimal, so passing 3 means a count. Pass 3m to get a single ratio
        /// instead.
        /// </summary>
        public static Money[] Distribute(this Money money, FractionReceivers fractionReceivers, RoundingPlaces roundingPlaces, int count)
        {
            var distributor = new MoneyDistributor(money, fractionReceivers, roundingPlaces);

            return distributor.Distribute(count);
        }
    }
}

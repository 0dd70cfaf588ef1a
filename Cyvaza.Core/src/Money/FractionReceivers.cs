/*
 * Three fraction-receiver choices; FirstToLast is zero and so the default.
 */
namespace Cyvaza.Core.Money
{
    public enum FractionReceivers
    {
        FirstToLast = 0,
        LastToFirst,
        Stochastic,
    }
}

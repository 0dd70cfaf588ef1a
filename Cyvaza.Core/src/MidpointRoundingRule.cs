namespace Cyvaza.Core
{
    /// <summary>
    /// How a value exactly halfway between two steps is rounded.
    /// </summary>
    public enum MidpointRoundingRule
    {
        ToEven = 0,
        AwayFromZero,
        TowardZero,

        //The midpointvalue is rounded up.
        Up,

        //The midpointvalue is rounded down.     
        Down,

        Stochastic,
    }
}

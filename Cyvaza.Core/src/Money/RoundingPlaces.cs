/*
 * Counts of places from zero to nine; each value equals its count.
 */
namespace Cyvaza.Core.Money
{
    public enum RoundingPlaces
    {
        Zero = 0,
        One,
        Two,
        Three,
        Four,
        Five,
        Six,
        Seven,
        Eight,
        Nine,
    }
}

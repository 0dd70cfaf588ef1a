/*
 * Holds the outcome of a search as an immutable value: a match flag plus the start and length of
 * the match. Instances are meant to come from the two factory methods, because the constructor is
 * private.
 */
namespace Cyvaza.Core.Algorithms
{
    public struct SuffixSearchResult
    {
        private readonly bool _isMatch;
        private readonly int _matchStart;
        private readonly int _length;

        private SuffixSearchResult(bool isMatch, int matchStart, int length)
        {
            _isMatch = isMatch;
            _matchStart = matchStart;
            _length = length;
        }

        public bool IsMatch { get { return _isMatch; } }
        public int MatchStart { get { return _matchStart; } }
        public int Length { get { return _length; } }
        
        public static SuffixSearchResult NonMatch()
        {
            // A non-match reports start -1 and length 0, whereas default(SuffixSearchResult) has
            // start 0, so callers should test IsMatch first.
            return new SuffixSearchResult( false, -1, default( int ) );
        }

        public static SuffixSearchResult Match( int matchStart, int length )
        {
            return new SuffixSearchResult( true, matchStart, length );
        }
    }
}

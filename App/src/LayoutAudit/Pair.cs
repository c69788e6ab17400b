using App;

namespace LayoutAudit
{
    /// <summary>
    /// Two values read back by position, as App.PairValue.
    /// </summary>
    internal sealed class Pair<T1, T2> : PairValue<T1, T2>
    {
        public Pair(T1 first, T2 second) : base(first, second)
        {
        }
    }
}

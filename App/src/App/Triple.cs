namespace App
{
    /// <summary>
    /// Three values read back by position, as Licensing.TripleRecord.
    /// </summary>
    internal sealed class Triple<T1, T2, T3> : Licensing.TripleRecord<T1, T2, T3>
    {
        public Triple(T1 first, T2 second, T3 third) : base(first, second, third)
        {
        }
    }
}

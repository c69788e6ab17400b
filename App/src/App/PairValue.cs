namespace App
{
    /// <summary>
    /// Two values read back by position.
    /// </summary>
    internal class PairValue<T1, T2>
    {
        private readonly T1 _first;
        private readonly T2 _second;

        public PairValue(T1 first, T2 second)
        {
            _first = first;
            _second = second;
        }

        public T1 First() => _first;
        public T2 Second() => _second;
    }
}

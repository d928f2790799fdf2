namespace RallaRen
{
    /// <summary>Two values that belong together, such as the first and last cp of a field.</summary>
    internal class Pair<T>
    {
        public T First;
        public T Second;

        public Pair(T first, T second)
        {
            First = first;
            Second = second;
        }
    }
}

namespace Dacryptero.Data.Generator
{
    /// <summary>
    /// A first-order Markov chain over a token sequence.
    /// </summary>
    public class Markow<T> where T : notnull
    {
        readonly T[] tokens;

        readonly Dictionary<T, List<T>> followers = new();

        public Markow(IEnumerable<T> tokens)
        {
            this.tokens = tokens.ToArray();
            for (int i = 0; i + 1 < this.tokens.Length; i++)
            {
                if (!this.followers.TryGetValue(this.tokens[i], out var list))
                    this.followers[this.tokens[i]] = list = new();
                list.Add(this.tokens[i + 1]);
            }
        }

        /// <summary>
        /// Endless; starts again at a random token where one has no follower, and yields nothing when empty.
        /// </summary>
        public IEnumerable<T> Generate(Random? rng = null)
        {
            rng ??= new Random();
            if (this.tokens.Length == 0)
                yield break;

            T current = this.tokens[rng.Next(this.tokens.Length)];
            while (true)
            {
                yield return current;
                current = this.followers.TryGetValue(current, out var list)
                    ? list[rng.Next(list.Count)]
                    : this.tokens[rng.Next(this.tokens.Length)];
            }
        }
    }
}

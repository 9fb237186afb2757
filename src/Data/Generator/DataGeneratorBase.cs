/*
 * Base of the fake-data generators; it shares one Random among all its helpers, so one seed
 * repeats a whole run.
 */
namespace Dacryptero.Data.Generator
{
    public abstract class DataGeneratorBase<T>
    {
        public ReadOnlyMemory<WikiMarkow> WikiGen { get; }

        public NameGenerator NameGen { get; }

        public CityGenerator CityGen { get; }

        public Random Random { get; }

        protected DataGeneratorBase(ReadOnlyMemory<WikiMarkow> wikiGen, NameGenerator nameGen, CityGenerator cityGen, Random? random)
        {
            this.WikiGen = wikiGen;
            this.NameGen = nameGen;
            this.CityGen = cityGen;
            this.Random = random ?? new Random();
        }

        public abstract T Generate();

        public DateTime GetDateTime(DateTime min, DateTime max)
        {
            // NextDouble lies in [0, 1), so the result lies from min up to just before max. A
            // 10-day span and 0.5 give min plus 5 days.
            return min.AddTicks((long)(this.Random.NextDouble() * (max - min).Ticks));
        }

        /// <summary>
        /// A probability of 0 is never true, and 1 is always true.
        /// </summary>
        public bool GetBool(double probability) => this.Random.NextDouble() < probability;

        public string GetName() => this.NameGen.GenerateName(this.Random);

        public string GetCity() => this.CityGen.GenerateCity(this.Random);

        /// <summary>
        /// A text of at most length chars from one of the wiki chains.
        /// </summary>
        public string GetLongText(int length)
        {
            return this.WikiGen.Span[this.Random.Next(this.WikiGen.Length)].Generate(length, this.Random);
        }
    }
}

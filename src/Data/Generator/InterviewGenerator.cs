/*
 * Makes a made-up interview with no persons and Deleted left false.
 */
namespace Dacryptero.Data.Generator
{
    public class InterviewGenerator : DataGeneratorBase<Interview>
    {
        public InterviewGenerator(ReadOnlyMemory<WikiMarkow> wikiGen, NameGenerator nameGen, CityGenerator cityGen, Random? random = null) : base(wikiGen, nameGen, cityGen, random)
        {
        }

        public override Interview Generate()
        {
            // The time falls in the ten years before the current UTC time.
            DateTime curTime = DateTime.UtcNow;
            return new Interview
            {
                Time = this.GetDateTime(curTime.AddYears(-10), curTime),
                Location = this.GetCity(),
                Interviewer = this.GetName(),
            };
        }
    }
}

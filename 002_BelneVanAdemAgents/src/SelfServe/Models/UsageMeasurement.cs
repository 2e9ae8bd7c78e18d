namespace BelneVan.Adem.Agents.SelfServe.Models
{
    public record UsageMeasurement
    {
        public UsageMeasurement(UsageLevelType level, int usage, int threshold)
        {
            Level = level;
            Usage = usage;
            Threshold = threshold;
        }

        public UsageLevelType Level { get; }
        public int Usage { get; }
        public int Threshold { get; }
    }
}

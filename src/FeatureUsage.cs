namespace Common.GateKeeper
{
    /// <summary>
    /// License counts of a feature as reported by the license server.
    /// </summary>
    public struct FeatureUsage
    {
        /// <summary>
        /// Takes the three counts exactly as the license server reports them, with no range checks.
        /// A negative total marks the feature as uncounted.
        /// </summary>
        public FeatureUsage(int total, int inUse, int overdraft)
        {
            TotalAvailable = total;
            InUse = inUse;
            Overdraft = overdraft;
        }

        /// <summary>
        /// Usage of a feature that is not counted.
        /// </summary>
        public static FeatureUsage Infinite { get; } = new FeatureUsage(-1, 0, 0);

        public int TotalAvailable { get; }

        public int InUse { get; }

        public int Overdraft { get; }

        /// <summary>
        /// A negative total means the feature is not counted.
        /// </summary>
        public bool Uncounted
        {
            get
            {
                return TotalAvailable < 0;
            }
        }
    }
}

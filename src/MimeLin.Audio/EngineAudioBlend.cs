namespace MimeLin.Audio
{
    /// <summary>The samples that sound at one rpm and the weight each takes; the weights sum to 1.</summary>
    public readonly struct EngineAudioBlend
    {
        /// <summary>One sample of the bank (its index) and its share of the mix.</summary>
        public readonly struct Point
        {
            public readonly int SampleIndex;
            public readonly float Weight;

            public Point(int sampleIndex, float weight)
            {
                SampleIndex = sampleIndex;
                Weight = weight;
            }
        }

        private readonly Point _first;
        private readonly Point _second;

        public int Count { get; }

        /// <summary>
        /// Any index other than 0 reads the second point. In a single-sample blend that is a
        /// default point, so callers stay below Count.
        /// </summary>
        public Point this[int index] => index == 0 ? _first : _second;

        /// <summary>
        /// Used past either end of the grid: one sample at full weight.
        /// </summary>
        public EngineAudioBlend(int sampleIndex)
        {
            _first = new Point(sampleIndex, 1f);
            _second = default;
            Count = 1;
        }

        public EngineAudioBlend(int lowerIndex, int upperIndex, float upperWeight)
        {
            _first = new Point(lowerIndex, 1f - upperWeight);
            _second = new Point(upperIndex, upperWeight);
            Count = 2;
        }
    }
}

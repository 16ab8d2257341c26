namespace MimeLin.Simulation.Sweep
{
    /// <summary>Gerador pseudoaleatório xorshift de 32 bits, reprodutível a partir da semente.</summary>
    public struct Xorshift32
    {
        private uint _state;

        /// <summary>Uma semente zero é trocada por uma constante, porque o estado zero nunca sai de zero.</summary>
        public Xorshift32(uint seed)
        {
            _state = seed == 0u ? 2654435769u : seed;
        }

        public uint Next()
        {
            // The 13, 17, 5 shift triple cycles through all 2^32 - 1 nonzero states, so a nonzero
            // state never becomes zero.
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            return _state;
        }

        /// <summary>Uma fração em [0, 1) com 24 bits de resolução.</summary>
        public float NextFraction() => (Next() >> 8) * (1f / 16777216f);
    }
}

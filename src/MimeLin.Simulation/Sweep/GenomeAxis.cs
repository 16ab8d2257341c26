using UnityEngine;

namespace MimeLin.Simulation.Sweep
{
    /// <summary>
    /// Uma dimensão do espaço de busca de um genoma, com as fronteiras que decidem se um
    /// valor lido de um ficheiro cabe no jogo.
    /// </summary>
    public readonly struct GenomeAxis
    {
        public readonly string Name;
        public readonly float Minimum;
        public readonly float Maximum;
        public readonly float Published;

        public GenomeAxis(string name, float minimum, float maximum, float published)
        {
            Name = name;
            Minimum = minimum;
            Maximum = maximum;
            Published = published;
        }

        public float Span => Maximum - Minimum;

        /// <summary>
        /// The fraction is clamped, so 0.5 on the 10–60 axis gives 35, and 1.5 gives 60.
        /// </summary>
        public float Value(float fraction) => Mathf.Lerp(Minimum, Maximum, Mathf.Clamp01(fraction));

        /// <summary>
        /// A zero or negative span returns 0 instead of dividing by it.
        /// </summary>
        public float FractionOf(float value) =>
            Span > 0f ? Mathf.Clamp01((value - Minimum) / Span) : 0f;

        public bool Contains(float value) => value >= Minimum && value <= Maximum;
    }
}

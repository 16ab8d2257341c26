namespace MimeLin.Simulation.Neural
{
    /// <summary>
    /// A régua que julga uma tentativa.
    /// </summary>
    public interface IFitness
    {
        /// <summary>Menor é melhor.</summary>
        float Score(in NeuralResult result, int departureAllowance);

        /// <summary>Em que se mede, para quem escreve o resultado sem saber qual régua é.</summary>
        string Describe { get; }
    }
}

namespace MimeLin.Simulation.Driver
{
    /// <summary>
    /// A lógica de percepção com que o <see cref="DriverModel"/> dirige.
    /// </summary>
    public enum DriverPolicy
    {
        /// <summary>Piloto à mão sobre o vetor horizontal de velocidade.</summary>
        VelocityVector,

        /// <summary>Piloto à mão sobre o ângulo do plano horizontal, sem velocímetro.</summary>
        AngleOnly,

        /// <summary>Piloto à mão guiado pela varredura de asfalto do <see cref="SurfaceCorridorSense"/>.</summary>
        SurfaceCorridor,
    }
}

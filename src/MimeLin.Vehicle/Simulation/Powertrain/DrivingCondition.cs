namespace MimeLin.Vehicle.Simulation.Powertrain
{
    /// <summary>
    /// The driving context going into a torque choice.
    /// </summary>
    public enum DrivingCondition
    {
        /// <summary>Ordinary on-throttle driving.</summary>
        Normal = 0,

        /// <summary>Sideways motion at speed.</summary>
        Drift = 1,

        /// <summary>A burnout.</summary>
        Burnout = 2,
    }
}

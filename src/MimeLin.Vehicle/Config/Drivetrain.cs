namespace MimeLin.Vehicle.Config
{
    /// <summary>
    /// Which axle gets engine torque.
    /// </summary>
    public enum Drivetrain
    {
        /// <summary>Front axle is driven; rear is free.</summary>
        FrontWheelDrive = 0,

        /// <summary>Rear axle is driven; front is free.</summary>
        RearWheelDrive = 1,
    }
}

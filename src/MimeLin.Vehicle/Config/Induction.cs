namespace MimeLin.Vehicle.Config
{
    /// <summary>Intake method of the engine.</summary>
    public enum Induction : byte
    {
        /// <summary>
        /// Backed by a byte, so member values must stay within 0–255.
        /// </summary>
        Atmospheric,
        Turbo,
        Supercharged,
    }
}

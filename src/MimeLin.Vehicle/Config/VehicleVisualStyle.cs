namespace MimeLin.Vehicle.Config
{
    /// <summary>The body style a car is drawn with.</summary>
    public enum VehicleVisualStyle
    {
        /// <summary>
        /// The value Parse returns for blank or unrecognised input.
        /// </summary>
        Prototype = 0,
        Japan = 1,
    }
}

namespace MimeLin.Vehicle.Presentation
{
    /// <summary>
    /// A one-line summary of the driver aids currently in effect, for the HUD
    /// (blank when none are on).
    /// </summary>
    public interface IDriverAidReadout
    {
        /// <summary>The enabled-aids line, or the empty string.</summary>
        string DescribeAids();
    }
}

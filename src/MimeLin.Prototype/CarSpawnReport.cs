using System.Globalization;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Tuning;
using UnityEngine;

namespace MimeLin.Prototype
{
    /// <summary>
    /// One log line per spawn in a debug build: which car, the figures it drives with, and whether
    /// the player's stored setup or the default one made them.
    /// </summary>
    public static class CarSpawnReport
    {
        public static void Write(VehicleDefinition definition, ICarTuningStore tuningStore)
        {
            if (definition == null) return;
            CarTuningProfile stored = null;
            // stored is read only when TryLoad succeeded. A missing store or a failed load reports
            // the default setup.
            bool saved = tuningStore != null && tuningStore.TryLoad(definition.Id, out stored);
            string upgrades = saved && stored.Upgrades != null && stored.Upgrades.Length > 0
                ? "  upgrades " + string.Join(",", stored.Upgrades)
                : string.Empty;
            // Invariant culture keeps the decimal point fixed whatever the device locale.
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[spawn] {0} '{1}' {2:F0} kg  {3:F0} N·m  final drive {4:F2}  lock {5:F0}°  setup {6}{7}",
                definition.Id, definition.DisplayName, definition.Mass, definition.PeakEngineTorque,
                definition.FinalDriveRatio, definition.MaximumSteeringAngleDegrees,
                saved ? "stored" : "default", upgrades));
        }
    }
}

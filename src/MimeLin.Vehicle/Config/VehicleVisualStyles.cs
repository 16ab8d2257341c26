/*
 * Maps a style name to a VehicleVisualStyle and a style or car id to a Resources prefab path.
 * Parse treats anything other than "japan" (any case, trimmed) as Prototype, including null or
 * blank input, and PrefabResourcePath gives null for Prototype.
 */
using UnityEngine;

namespace MimeLin.Vehicle.Config
{
    /// <summary>
    /// Resource paths for the vehicle body styles. Prototype has no prefab path.
    /// </summary>
    public static class VehicleVisualStyles
    {
        public static string PrefabResourcePath(VehicleVisualStyle style)
        {
            switch (style)
            {
                case VehicleVisualStyle.Japan:
                    return PathFor("japan");
                default:
                    return null;
            }
        }

        /// <summary>The conventional Resources path for a car's stock visual prefab.</summary>
        public static string PathFor(string carId)
        {
            if (string.IsNullOrWhiteSpace(carId)) return null;
            string trimmed = carId.Trim();
            // Uppercases the first character and lowercases the rest, so " JAPAN " becomes "Japan"
            // and yields "Vehicles/PF_Vehicle_Japan_Visual"; the blank check above keeps
            // trimmed[0] from being read on an empty string.
            string pascal = char.ToUpperInvariant(trimmed[0])
                + trimmed.Substring(1).ToLowerInvariant();
            return "Vehicles/PF_Vehicle_" + pascal + "_Visual";
        }

        public static VehicleVisualStyle Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return VehicleVisualStyle.Prototype;

            string normalised = value.Trim().ToLowerInvariant();
            return normalised == "japan"
                ? VehicleVisualStyle.Japan
                : VehicleVisualStyle.Prototype;
        }
    }
}

using MimeLin.Vehicle.Config;

namespace MimeLin.Vehicle.Tuning
{
    /// <summary>
    /// An upgrade or preset, keyed by id, that patches declared parameters of a
    /// car definition.
    /// </summary>
    public interface ICarUpgrade
    {
        /// <summary>Stable persistence / HUD key.</summary>
        string Id { get; }

        /// <summary>
        /// Label only; Id is the persistence and HUD key.
        /// </summary>
        string DisplayName { get; }

        /// <summary>HUD caption when this upgrade is switched off.</summary>
        string OffCaption { get; }

        /// <summary>HUD caption when this upgrade is switched on.</summary>
        string OnCaption { get; }

        /// <summary>Patch the (already-stock or already-partially-tuned) definition.</summary>
        void ApplyTo(VehicleDefinition car);
    }
}

using System.Collections.Generic;
using MimeLin.Vehicle.Config;

namespace MimeLin.Vehicle.Tuning
{
    /// <summary>
    /// An optional part of a car's setup: a fixed rearrangement fitted over
    /// the front-end baseline.
    ///
    /// An upgrade owns its effect and its writes, so switching it off
    /// recovers the factory numbers.
    /// </summary>
    public interface ICarUpgrade
    {
        /// <summary>Stable key stored in the tuning profile.</summary>
        string Id { get; }

        /// <summary>Name the service panel shows.</summary>
        string DisplayName { get; }

        /// <summary>Caption while off, e.g. "DE FÁBRICA".</summary>
        string OffCaption { get; }

        /// <summary>Caption while on, e.g. "INSTALADO".</summary>
        string OnCaption { get; }

        /// <summary>
        /// Authors this upgrade into <paramref name="car"/>. Called after the
        /// definition has been restored to factory figures, so an upgrade
        /// sees the seeded baseline and is the only writer of the values it
        /// owns.
        /// </summary>
        void ApplyTo(VehicleDefinition car);
    }

    /// <summary>
    /// The angle kit: lengthens the steering lock by a fixed multiple of the
    /// factory lock.
    /// </summary>
    public sealed class AngleKitUpgrade : ICarUpgrade
    {
        /// <summary>
        /// Saved in profiles, so changing it leaves flags stored under the old id matching no
        /// upgrade.
        /// </summary>
        public const string UpgradeId = "angle-kit";

        /// <summary>
        /// Multiplier on the factory steering lock.
        /// </summary>
        public const float RackMultiplier = 1.85f;

        public string Id => UpgradeId;
        public string DisplayName => "Kit de ângulo";
        public string OffCaption => "DE FÁBRICA";
        public string OnCaption => "INSTALADO";

        public void ApplyTo(VehicleDefinition car)
        {
            if (car == null) return;
            // Based on the factory lock rather than the current one, so applying it again gives
            // the same result. For example, a 40° factory lock becomes 74°.
            car.MaximumSteeringAngleDegrees = car.FactorySteeringAngleDegrees * RackMultiplier;
        }
    }

    public static class CarUpgrades
    {
        /// <summary>
        /// Array order is panel order. Ids must be unique, because ById returns the first match.
        /// </summary>
        private static readonly ICarUpgrade[] Catalogue =
        {
            new AngleKitUpgrade(),
        };

        /// <summary>The catalogue, in the order the service panel lists it.</summary>
        public static IReadOnlyList<ICarUpgrade> All => Catalogue;

        public static ICarUpgrade ById(string id)
        {
            // Null, empty and unknown ids all give null, and callers must handle it.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var upgrade in Catalogue)
                if (upgrade.Id == id) return upgrade;
            return null;
        }
    }
}

using System;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Tire;
using UnityEngine;

namespace MimeLin.Vehicle.Tuning
{
    /// <summary>
    /// A player's setup for one car.
    ///
    /// What belongs here is what the player may change: gearing, throttle
    /// response, the front-end wheel geometry and the fitted upgrades.
    /// Everything else stays as authored in the definition.
    /// </summary>
    [Serializable]
    public sealed class CarTuningProfile
    {
        /// <summary>Keys the store. Equal to the archetype's id.</summary>
        public string CarId;

        /// <summary>Final drive ratio. Ratio.</summary>
        public float FinalDrive;

        /// <summary>Powerband skew. Not engine power.</summary>
        public float PowerbandBias;

        /// <summary>Throttle-pedal curve exponent.</summary>
        public float ThrottleResponse;

        /// <summary>
        /// Identifiers of the fitted upgrades, named by <see cref="CarUpgrades"/>.
        ///
        /// Applying one re-derives the geometry from the factory reference, so
        /// toggling off recovers the factory car. An empty array is the
        /// production setup; <see cref="DriftDefault"/> fits the angle kit.
        /// </summary>
        public string[] Upgrades;

        /// <summary>Camber of the steered axle. Negative is top-inward. Degrees.</summary>
        public float FrontCamber;

        /// <summary>Castor of the steered axle. Degrees.</summary>
        public float FrontCaster;

        /// <summary>Added to the wheel half-spacing on the steered axle. Metres.</summary>
        public float FrontTrackIncrease;

        /// <summary>
        /// Per-gear multiplier on the definition's seeded gearing, one entry
        /// per gear. The seeded ratios are the reference; a multiplier is
        /// what "shorter first gear" means.
        /// </summary>
        public float[] GearRatioScale;

        /// <summary>
        /// The front-end camber the drift setup runs, in degrees.
        /// </summary>
        public const float DriftCamberDegrees = -3f;

        /// <summary>
        /// A baseline setup for an archetype; the defaults reproduce the
        /// catalogue.
        /// </summary>
        public static CarTuningProfile FromDefaults(VehicleDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            var scale = new float[definition.GearCount];
            for (var i = 0; i < scale.Length; i++) scale[i] = 1f;
            return new CarTuningProfile
            {
                CarId = definition.Id,
                FinalDrive = definition.FinalDriveRatio,
                PowerbandBias = definition.Powerband,
                ThrottleResponse = definition.ThrottleResponseGamma,
                Upgrades = Array.Empty<string>(),
                FrontCamber = definition.FrontCamberDegrees,
                FrontCaster = definition.FrontCasterDegrees,
                FrontTrackIncrease = definition.FrontTrackIncrease,
                GearRatioScale = scale,
            };
        }

        /// <summary>
        /// The default when no setup is stored: the angle kit fitted and the
        /// front end run at the drift angle.
        /// </summary>
        public static CarTuningProfile DriftDefault(VehicleDefinition definition)
        {
            // The drift setup starts from the catalogue baseline, so every field it does not set
            // below keeps the archetype's value.
            var profile = FromDefaults(definition);
            profile.SetUpgrade(AngleKitUpgrade.UpgradeId, true);
            // 0.08 m and 12 degrees are the upper ends of the ranges that ApplyFrontEndTo clamps
            // to, so this setup runs the widest track and most castor it allows.
            profile.FrontTrackIncrease = 0.08f;   // metres
            profile.FrontCaster = 12f;            // degrees
            profile.FrontCamber = DriftCamberDegrees; // degrees
            return profile;
        }

        /// <summary>
        /// The arrays are copied so that editing the clone's upgrades or gear scales never reaches
        /// this profile. Strings are immutable and can be shared.
        /// </summary>
        public CarTuningProfile Clone() => new CarTuningProfile
        {
            CarId = CarId,
            FinalDrive = FinalDrive,
            PowerbandBias = PowerbandBias,
            ThrottleResponse = ThrottleResponse,
            Upgrades = Upgrades == null ? null : (string[])Upgrades.Clone(),
            FrontCamber = FrontCamber,
            FrontCaster = FrontCaster,
            FrontTrackIncrease = FrontTrackIncrease,
            GearRatioScale = GearRatioScale == null ? null : (float[])GearRatioScale.Clone(),
        };

        /// <summary>
        /// Applies the setup to a definition. Ranges are enforced here as
        /// well as where the player edits them, so a hand-edited store cannot
        /// push a value past what the simulation was validated over.
        /// </summary>
        public void ApplyTo(VehicleDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            // A non-positive drive ratio leaves the definition's own ratio in place rather than
            // being written.
            if (FinalDrive > 0f) definition.FinalDriveRatio = FinalDrive;
            definition.SetPowerband(PowerbandBias);
            // Clamped to 0.4–2.5, so a stored 3.0 applies as 2.5.
            definition.ThrottleResponseGamma = Mathf.Clamp(ThrottleResponse, 0.4f, 2.5f);
            // The front end goes before the gearing, and the early return below does not skip it.
            ApplyFrontEndTo(definition);
            if (GearRatioScale == null || definition.GearRatios == null) return;
            // The ratios are multiplied in place, so applying to the same definition twice
            // compounds. Materialise gives each car its own array first. Extra entries on either
            // side are ignored.
            for (var i = 0; i < GearRatioScale.Length && i < definition.GearRatios.Length; i++)
            {
                var scale = GearRatioScale[i];
                // For example, a scale of 0.9 on a seeded 3.5 gives 3.15. A zero or negative entry
                // leaves that gear at its seeded ratio.
                if (scale > 0f) definition.GearRatios[i] *= scale;
            }
        }

        /// <summary>
        /// Fills fields a profile stored before a field existed, rather than
        /// rejecting the whole profile and discarding the player's setup.
        ///
        /// A gear-count mismatch keeps the entries that still have a gear and
        /// seeds the rest at 1. <see cref="ApplyTo"/> still clamps the values.
        /// </summary>
        public void CompleteFrom(VehicleDefinition definition)
        {
            if (definition == null) return;
            if (CarId == null) CarId = definition.Id;
            if (Upgrades == null) Upgrades = Array.Empty<string>();
            // A non-positive value here marks a field the stored profile never had, since ApplyTo
            // would not use it anyway.
            if (FinalDrive <= 0f) FinalDrive = definition.FinalDriveRatio;
            if (ThrottleResponse <= 0f) ThrottleResponse = definition.ThrottleResponseGamma;
            // Castor is clamped to at least 3 degrees, so zero or below cannot be a real stored
            // setting. Camber is not filled because zero lies inside its valid range.
            if (FrontCaster <= 0f) FrontCaster = definition.FrontCasterDegrees;
            if (GearRatioScale == null || GearRatioScale.Length != definition.GearCount)
            {
                var scale = new float[definition.GearCount];
                for (var i = 0; i < scale.Length; i++)
                {
                    // For example, stored [0.9, 1.1] on a five-gear car becomes [0.9, 1.1, 1, 1,
                    // 1]. Non-positive entries also reset to 1.
                    scale[i] = GearRatioScale != null && i < GearRatioScale.Length && GearRatioScale[i] > 0f
                        ? GearRatioScale[i] : 1f;
                }
                GearRatioScale = scale;
            }
        }

        public bool HasUpgrade(string upgradeId)
        {
            // Null or empty ids are never installed. The match is ordinal, so it is
            // case-sensitive.
            if (Upgrades == null || string.IsNullOrEmpty(upgradeId)) return false;
            for (var i = 0; i < Upgrades.Length; i++)
                if (string.Equals(Upgrades[i], upgradeId, StringComparison.Ordinal)) return true;
            return false;
        }

        public void SetUpgrade(string upgradeId, bool installed)
        {
            // Setting an upgrade to the state it is already in does nothing, so installing twice
            // never adds a duplicate id.
            if (string.IsNullOrEmpty(upgradeId) || HasUpgrade(upgradeId) == installed) return;
            var list = new System.Collections.Generic.List<string>(Upgrades ?? Array.Empty<string>());
            if (installed) list.Add(upgradeId);
            else list.Remove(upgradeId);
            // A new array replaces the old one rather than being edited in place.
            Upgrades = list.ToArray();
        }

        private void ApplyFrontEndTo(VehicleDefinition definition)
        {
            // The steering angles and factory track are reset from the factory values before any
            // upgrade runs. This way upgrades re-derive from the factory car every time instead of
            // stacking on a previous apply.
            var factoryLock = definition.FactoryLock;
            var factoryTrack = definition.FactoryTrack;
            definition.FactorySteeringAngleDegrees = factoryLock;
            definition.MaximumSteeringAngleDegrees = factoryLock;
            definition.FactoryFrontTrack = factoryTrack;

            // Upgrades apply in stored order, and a null lookup is skipped.
            if (Upgrades != null)
                foreach (var id in Upgrades)
                    CarUpgrades.ById(id)?.ApplyTo(definition);

            // The track, camber and castor written here replace whatever an upgrade set for them.
            // For example, a factory track of 0.75 m with an increase of 0.1 m gives 0.83 m.
            var trackIncrease = Mathf.Clamp(FrontTrackIncrease, 0f, 0.08f);
            definition.FrontTrack = factoryTrack + trackIncrease;
            definition.FrontCamberDegrees = Mathf.Clamp(FrontCamber, -6f, 1f);
            definition.FrontCasterDegrees = Mathf.Clamp(FrontCaster, 3f, 12f);
            // The lock passed in is the one the upgrades left, checked against the factory lock
            // and the clamped track increase.
            definition.MaximumSteeringAngleDegrees = SteeringGeometry.UsableLockDegrees(
                definition.MaximumSteeringAngleDegrees, factoryLock, trackIncrease);
            // The inspector shows the usable geometric lock.
            definition.SetupLockDegrees = definition.MaximumSteeringAngleDegrees;
        }

        /// <summary>
        /// Creates an independent definition carrying the profile, leaving
        /// the project asset untouched.
        /// </summary>
        public static VehicleDefinition Materialise(VehicleDefinition archetype, CarTuningProfile profile)
        {
            if (archetype == null) throw new ArgumentNullException(nameof(archetype));
            var car = UnityEngine.Object.Instantiate(archetype);
            // Keeps the archetype's name rather than the copy's default one.
            car.name = archetype.name;
            // A separate ratio array, so the in-place scaling in ApplyTo never writes into the
            // project asset. A null profile yields an unmodified copy.
            if (archetype.GearRatios != null) car.GearRatios = (float[])archetype.GearRatios.Clone();
            profile?.ApplyTo(car);
            return car;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Vehicle.Tuning
{
    /// <summary>
    /// Where setups are written. The seam between the tuning model and its
    /// storage medium, so a test can drive it with
    /// <see cref="InMemoryCarTuningStore"/>.
    /// </summary>
    public interface ICarTuningStore
    {
        /// <summary>False when the player has never saved this car.</summary>
        bool TryLoad(string carId, out CarTuningProfile profile);
        void Save(CarTuningProfile profile);
        void Clear(string carId);

        /// <summary>
        /// The car the player last drove, or null if none has ever been
        /// chosen.
        /// </summary>
        string SelectedCarId { get; set; }
    }

    /// <summary>
    /// Process-lifetime storage, for tests and for builds where persistence
    /// is unwanted. Stores copies, so a caller holding the profile it saved
    /// cannot reach into the stored one.
    /// </summary>
    public sealed class InMemoryCarTuningStore : ICarTuningStore
    {
        /// <summary>
        /// Ordinal comparison, so car ids that differ only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, CarTuningProfile> _profiles
            = new Dictionary<string, CarTuningProfile>(StringComparer.Ordinal);

        public string SelectedCarId { get; set; }

        public bool TryLoad(string carId, out CarTuningProfile profile)
        {
            profile = null;
            if (string.IsNullOrEmpty(carId) || !_profiles.TryGetValue(carId, out var held)) return false;
            // Hands out a copy, so edits to a loaded profile reach the store only through Save.
            profile = held.Clone();
            return true;
        }

        public void Save(CarTuningProfile profile)
        {
            // A null profile or one without a CarId is silently dropped, because there is no key
            // to file it under.
            if (profile == null || string.IsNullOrEmpty(profile.CarId)) return;
            _profiles[profile.CarId] = profile.Clone();
        }

        public void Clear(string carId)
        {
            if (!string.IsNullOrEmpty(carId)) _profiles.Remove(carId);
        }
    }

    /// <summary>
    /// Setups survive an app restart. One JSON blob per car under a fixed
    /// prefix.
    /// </summary>
    public sealed class PlayerPrefsCarTuningStore : ICarTuningStore
    {
        private const string ProfileKeyPrefix = "mimelin.tuning.car.";
        private const string SelectedKey = "mimelin.tuning.selected";

        public string SelectedCarId
        {
            get
            {
                var id = PlayerPrefs.GetString(SelectedKey, string.Empty);
                // A missing or empty key reads as null, matching the interface's "never chosen".
                return string.IsNullOrEmpty(id) ? null : id;
            }
            set
            {
                // Null or empty removes the key rather than storing an empty string.
                if (string.IsNullOrEmpty(value)) PlayerPrefs.DeleteKey(SelectedKey);
                else PlayerPrefs.SetString(SelectedKey, value);
                // Flushed at once so the choice is written even if the app is not closed cleanly.
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// The id is appended unchanged, e.g. "mimelin.tuning.car." + "s13".
        /// </summary>
        private static string KeyFor(string carId) => ProfileKeyPrefix + carId;

        public bool TryLoad(string carId, out CarTuningProfile profile)
        {
            profile = null;
            if (string.IsNullOrEmpty(carId)) return false;
            var json = PlayerPrefs.GetString(KeyFor(carId), string.Empty);
            if (string.IsNullOrEmpty(json)) return false;
            try
            {
                // Each load parses a fresh object, so unlike the in-memory store no clone is
                // needed.
                var parsed = JsonUtility.FromJson<CarTuningProfile>(json);
                // A record whose CarId does not match the key it was read from counts as no
                // record.
                if (parsed == null || parsed.CarId != carId) return false;
                profile = parsed;
                return true;
            }
            catch (Exception)
            {
                // A corrupt record is the same as no record: the car falls
                // back to its defaults and the next save replaces it.
                return false;
            }
        }

        public void Save(CarTuningProfile profile)
        {
            if (profile == null || string.IsNullOrEmpty(profile.CarId)) return;
            PlayerPrefs.SetString(KeyFor(profile.CarId), JsonUtility.ToJson(profile));
            PlayerPrefs.Save();
        }

        public void Clear(string carId)
        {
            if (string.IsNullOrEmpty(carId)) return;
            PlayerPrefs.DeleteKey(KeyFor(carId));
            PlayerPrefs.Save();
        }
    }
}

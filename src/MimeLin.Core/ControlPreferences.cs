using System;
using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// The player's control model, kept per device: how the steering and the
    /// throttle are read, and the steering and traction assists. The controls
    /// screen and the pause diagnostics edit it; the input reader and the driver
    /// aids read it. The values survive an app restart under one PlayerPrefs key.
    ///
    /// The defaults are digital steering, the simple all-or-nothing throttle,
    /// <see cref="SteeringAssist.Settings.Default"/> (the assist off) and
    /// traction control off.
    /// </summary>
    public static class ControlPreferences
    {
        /// <summary>
        /// Renaming this key orphans every saved record, and players fall back to the defaults.
        /// </summary>
        private const string PreferencesKey = "mimelin.controls";

        /// <summary>
        /// Set on the first read of any property. Every getter and setter calls Load first, so a
        /// setter never overwrites the saved record with defaults that were never loaded.
        /// </summary>
        private static bool _loaded;
        private static SteeringControlMode _steeringMode = SteeringControlMode.Digital;

        // The enum's first value: the simple pedal, pressed is everything.
        private static ThrottleControlMode _throttleMode;
        private static SteeringAssist.Settings _steering = SteeringAssist.Settings.Default;
        private static TractionControlLevel _traction = TractionControlLevel.Off;

        /// <summary>Raised whenever a preference changes through this class.</summary>
        public static event Action Changed;

        /// <summary>How the steering input is read: taps that add up, or the pad's deflection.</summary>
        public static SteeringControlMode SteeringMode
        {
            get
            {
                Load();
                return _steeringMode;
            }
            set
            {
                Load();
                // An equal value returns here without saving or raising Changed. The other three
                // setters do the same.
                if (_steeringMode == value)
                {
                    return;
                }

                _steeringMode = value;
                Commit();
            }
        }

        /// <summary>How the throttle input is read: all or nothing, or analog.</summary>
        public static ThrottleControlMode ThrottleMode
        {
            get
            {
                Load();
                return _throttleMode;
            }
            set
            {
                Load();
                if (_throttleMode == value)
                {
                    return;
                }

                _throttleMode = value;
                Commit();
            }
        }

        /// <summary>The steering assist and the shaping of the steer axis.</summary>
        public static SteeringAssist.Settings Steering
        {
            get
            {
                Load();
                return _steering;
            }
            set
            {
                Load();
                // Settings is compared field by field through Same.
                if (Same(in _steering, in value))
                {
                    return;
                }

                _steering = value;
                Commit();
            }
        }

        /// <summary>The traction control level.</summary>
        public static TractionControlLevel Traction
        {
            get
            {
                Load();
                return _traction;
            }
            set
            {
                Load();
                if (_traction == value)
                {
                    return;
                }

                _traction = value;
                Commit();
            }
        }

        /// <summary>
        /// Float fields are compared exactly. A field added to SteeringAssist.Settings must also be
        /// added here, in Saved, in Commit and in Load. Otherwise a change to that field alone is
        /// never saved.
        /// </summary>
        private static bool Same(in SteeringAssist.Settings a, in SteeringAssist.Settings b)
        {
            return a.Level == b.Level
                   && a.Gamma == b.Gamma
                   && a.SteerSpeed == b.SteerSpeed
                   && a.SpeedSensitivity == b.SpeedSensitivity
                   && a.TargetSlipAngle == b.TargetSlipAngle
                   && a.CountersteerResponse == b.CountersteerResponse
                   && a.Composition == b.Composition
                   && a.PlayerAuthority == b.PlayerAuthority;
        }

        /// <summary>Saves the preferences and tells the readers.</summary>
        private static void Commit()
        {
            // Every value is written, not just the one that changed, so the record always holds
            // the whole set.
            Saved saved = new Saved
            {
                SteeringMode = (int)_steeringMode,
                ThrottleMode = (int)_throttleMode,
                Traction = (int)_traction,
                AssistLevel = (int)_steering.Level,
                Gamma = _steering.Gamma,
                SteerSpeed = _steering.SteerSpeed,
                SpeedSensitivity = _steering.SpeedSensitivity,
                TargetSlipAngle = _steering.TargetSlipAngle,
                CountersteerResponse = _steering.CountersteerResponse,
                Composition = (int)_steering.Composition,
                PlayerAuthority = _steering.PlayerAuthority
            };
            PlayerPrefs.SetString(PreferencesKey, JsonUtility.ToJson(saved));
            // Writes the record to storage now rather than leaving it to the app's exit.
            PlayerPrefs.Save();
            // Raised after the save, so a handler that reads the properties sees the new values
            // already stored.
            Changed?.Invoke();
        }

        /// <summary>
        /// Reads the saved preferences once, on first use. A missing record leaves
        /// the defaults.
        /// </summary>
        private static void Load()
        {
            if (_loaded)
            {
                return;
            }

            // Set before the parse, so a record that fails to read is tried only once.
            _loaded = true;
            string json = PlayerPrefs.GetString(PreferencesKey, string.Empty);
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            Saved saved = JsonUtility.FromJson<Saved>(json);
            if (saved == null)
            {
                return;
            }

            // The enum casts do not check the number. A value that no member has is kept as it
            // stands.
            _steeringMode = (SteeringControlMode)saved.SteeringMode;
            _throttleMode = (ThrottleControlMode)saved.ThrottleMode;
            _traction = (TractionControlLevel)saved.Traction;
            _steering = new SteeringAssist.Settings(
                (SteeringAssistLevel)saved.AssistLevel, saved.Gamma, saved.SteerSpeed,
                saved.SpeedSensitivity, saved.TargetSlipAngle, saved.CountersteerResponse,
                (SteeringComposition)saved.Composition, saved.PlayerAuthority);
        }

        /// <summary>The record kept under <see cref="PreferencesKey"/>.</summary>
        [Serializable]
        private sealed class Saved
        {
            public int SteeringMode;
            public int ThrottleMode;
            public int Traction;
            public int AssistLevel;
            public float Gamma;
            public float SteerSpeed;
            public float SpeedSensitivity;
            public float TargetSlipAngle;
            public float CountersteerResponse;
            public int Composition;
            public float PlayerAuthority;
        }
    }
}

/*
 * Builds, reuses and destroys car bodies for network players, keyed by slot, and returns each one
 * as an ICarView that the network code drives with poses, wheel angles, steering, smoke and engine
 * sound. Acquire picks a definition through DefinitionFor, builds the body with
 * PrototypeVehicleFactory, tints it by team, adds an audio voice, turns off the controller, makes
 * the rigidbody kinematic, parks the wheels, and points the follow camera at the local player. The
 * slot dictionary is the state shared by Acquire, Release and ReleaseAll. The local player's tuned
 * definition copy is cached, and it is destroyed when the selection changes or when the bridge is
 * destroyed.
 */
using System.Collections.Generic;
using MimeLin.Audio;
using MimeLin.Core;
using MimeLin.PrototypeCamera;
using MimeLin.UI;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using MimeLin.Vehicle.Tuning;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using WheelVisual = MimeLin.Vehicle.Presentation.WheelVisual;

namespace MimeLin.Prototype
{
    /// <summary>Connects the network flow to scene-owned cars and cameras.</summary>
    [DisallowMultipleComponent]
    public sealed class MultiplayerSceneBridge : MonoBehaviour, ICarViewFactory
    {
        /// <summary>
        /// Fallback car used when no catalogue entry applies. Configure replaces it.
        /// </summary>
        [SerializeField] private VehicleDefinition _definition;
        [SerializeField] private VehicleVisualStyle _visualStyle;
        [SerializeField] private FollowCamera _followCamera;
        [SerializeField] private VehicleCatalog _catalog;
        /// <summary>
        /// Not serialized. The TuningStore getter creates it the first time it is read, unless it
        /// was assigned first.
        /// </summary>
        ICarTuningStore _tuningStore;
        /// <summary>
        /// Maps a network slot to its body, so a slot holds at most one car. Acquire reuses or
        /// replaces an entry, and Release and ReleaseAll remove entries and destroy their roots.
        /// </summary>
        readonly Dictionary<int, SpawnedCar> _cars = new Dictionary<int, SpawnedCar>();
        /// <summary>
        /// Each setter checks the instance first, so calls made after the root was destroyed do
        /// nothing; Unity's overloaded == treats a destroyed GameObject as null.
        /// </summary>
        sealed class SpawnedCar : ICarView
        {
            public PrototypeVehicleFactory.VehicleInstance Instance;
            public VehicleDefinition Definition;
            public VehicleAudioSynth Voice;
            /// <summary>
            /// An empty id never equals a real definition id. When Acquire compares ids, a body
            /// with no definition is therefore respawned whenever a wanted definition exists.
            /// </summary>
            public string CarId => Definition != null ? Definition.Id : string.Empty;
            public Vector3 CentreOfMassOffset => Definition != null ? Definition.CenterOfMassLocalPosition : Vector3.zero;
            public void SetPose(Vector3 bodyOrigin, Quaternion rotation)
            {
                if (Instance?.Root == null)
                {
                    return;
                }

                Instance.Root.transform.SetPositionAndRotation(bodyOrigin, rotation);
            }
            public void SetWheelAngles(float frontLeft, float frontRight, float rearLeft, float rearRight)
            {
                // Each angle goes to both the per-wheel visual and the model rig, whichever of
                // them exist.
                Roll(WheelId.FrontLeft, frontLeft);
                Roll(WheelId.FrontRight, frontRight);
                Roll(WheelId.RearLeft, rearLeft);
                Roll(WheelId.RearRight, rearRight);
            }
            /// <summary>
            /// Only the two front wheels steer, and the rig, if present, receives the same angle.
            /// </summary>
            public void SetSteerAngle(float degrees)
            {
                WheelVisual front = Wheel(WheelId.FrontLeft);
                if (front != null)
                {
                    front.Steer(degrees);
                }
                WheelVisual frontRight = Wheel(WheelId.FrontRight);
                if (frontRight != null)
                {
                    frontRight.Steer(degrees);
                }
                if (Instance?.VisualRig != null)
                {
                    Instance.VisualRig.Steer(degrees);
                }
            }
            public void SetTyreSmoke(float frontLeft, float frontRight, float rearLeft, float rearRight)
            {
                Instance?.VisualRig?.SetTyreSmoke(frontLeft, frontRight, rearLeft, rearRight);
            }
            public void SetEngineSound(float rpm, float load, float frontSlipWatts, float rearSlipWatts,
                float frontLateralRatio, float rearLateralRatio)
            {
                if (Voice == null)
                {
                    return;
                }

                // The snapshot carries only rpm, load, slip power and lateral ratios. The load
                // value fills both throttle and strain, while gear, speed, grip and airborne are
                // fixed neutral values.
                float rpm01 = Rpm01(rpm);
                var state = new VehicleAudioState(
                    rpm, rpm01,
                    throttle: load, strain: load,
                    gear: 0, speed: 0f,
                    frontSlipPower: frontSlipWatts, rearSlipPower: rearSlipWatts,
                    frontLateralRatio: frontLateralRatio, rearLateralRatio: rearLateralRatio,
                    frontGrip: 1f, rearGrip: 1f,
                    airborne: false);
                // Time.deltaTime is used as the step, so the voice advances once per frame this is
                // called.
                Voice.PushState(ref state, Time.deltaTime);
            }
            /// <summary>
            /// Maps rpm linearly between idle and redline. For example, idle 1000, redline 7000 and
            /// rpm 4000 give (4000-1000)/6000 = 0.5. Values below idle clamp to 0 and values above
            /// redline clamp to 1, and a span of zero or less returns 0 rather than dividing by it.
            /// </summary>
            float Rpm01(float rpm)
            {
                var d = Instance?.Definition;
                if (d == null || d.RedlineRpm <= d.IdleRpm)
                {
                    return 0f;
                }
                return Mathf.Clamp01((rpm - d.IdleRpm) / (d.RedlineRpm - d.IdleRpm));
            }
            void Roll(WheelId id, float degrees)
            {
                WheelVisual visual = Wheel(id);
                if (visual != null)
                {
                    visual.Roll(degrees);
                }
                if (Instance?.VisualRig != null)
                {
                    Instance.VisualRig.Roll(id, degrees);
                }
            }
            WheelVisual Wheel(WheelId id)
            {
                WheelVisual[] wheels = Instance?.Wheels;
                // The enum's integer value is the array index. A missing array or an index past
                // the end yields null, and both setters skip a null wheel.
                int index = (int)id;
                return wheels == null || index >= wheels.Length ? null : wheels[index];
            }
            public void SetVisible(bool visible)
            {
                // SetActive is called only when the state actually changes.
                if (Instance?.Root != null && Instance.Root.activeSelf != visible)
                {
                    Instance.Root.SetActive(visible);
                }
            }
        }
        public MimeLin.Vehicle.Config.VehicleVisualStyle VisualStyle
        {
            get { return _visualStyle; }
            set { _visualStyle = value; }
        }
        /// <summary>Catalogue vehicles remotes may be shown as. Left unset, remotes are the configured car.</summary>
        public VehicleCatalog Catalog
        {
            get { return _catalog; }
            set { _catalog = value; }
        }
        /// <summary>Each device keeps its own setup for its own car. Unset, it defaults to PlayerPrefs storage.</summary>
        public ICarTuningStore TuningStore
        {
            get { return _tuningStore ?? (_tuningStore = new PlayerPrefsCarTuningStore()); }
            set { _tuningStore = value; }
        }
        public void Configure(VehicleDefinition definition)
        {
            // Only bodies built after this call use the new fallback; bodies already spawned keep
            // their definition.
            _definition = definition;
        }
        /// <summary>Which car a peer's body should carry, by the id it announced.</summary>
        VehicleDefinition DefinitionFor(bool isLocalPlayer, string carId)
        {
            // The remote lookup is skipped for an empty id or an empty catalogue. A catalogue
            // match is ignored for the local player, who is handled below.
            if (!string.IsNullOrEmpty(carId) && _catalog != null && _catalog.Count > 0)
            {
                int at = _catalog.IndexOf(carId);
                var fromCatalogue = at >= 0 ? _catalog.At(at) : null;
                if (fromCatalogue != null && !isLocalPlayer)
                {
                    return fromCatalogue;
                }
            }
            // The local player gets the unit picked on the garage screen, tuned by this device's
            // own setup. With no usable list it falls through to the configured fallback unchanged.
            if (isLocalPlayer && _catalog != null && _catalog.Count > 0)
            {
                // IndexOf receives null when there is no fallback; the result is passed as the
                // previous choice to SelectedVehicleIndex.
                int previouslyChosen = _catalog.IndexOf(_definition != null ? _definition.Id : null);
                int chosen = PrototypeDirector.SelectedVehicleIndex(_catalog, TuningStore?.SelectedCarId, previouslyChosen);
                // A negative index is clamped to 0, so the first catalogue entry is used.
                var selected = _catalog.At(Mathf.Max(0, chosen));
                if (selected != null)
                {
                    // The tuned copy is reused while the same car stays selected.
                    if (_localDefinition != null && _localDefinition.Id == selected.Id)
                    {
                        return _localDefinition;
                    }
                    // The old tuned copy is destroyed before a new one is materialised, so
                    // switching cars leaves no copy behind.
                    if (_localDefinition != null)
                    {
                        Destroy(_localDefinition);
                        _localDefinition = null;
                    }
                    // If Materialise yields null, control falls through and returns the configured
                    // fallback.
                    _localDefinition = CarTuning.Materialise(TuningStore, selected);
                    if (_localDefinition != null)
                    {
                        return _localDefinition;
                    }
                }
            }
            return _definition;
        }
        /// <summary>
        /// Owned by the bridge, and destroyed either on a selection change or in OnDestroy.
        /// </summary>
        VehicleDefinition _localDefinition;
        public FollowCamera FollowCamera
        {
            get { return _followCamera; }
            set { _followCamera = value; }
        }
        public ICarView Acquire(int slot, int teamId, bool isLocalPlayer)
        {
            // With an empty id, a remote peer always gets the fallback definition, and the local
            // player still gets the garage selection.
            return Acquire(slot, teamId, isLocalPlayer, string.Empty);
        }
        /// <summary>
        /// Same as the base overload but also tells the bridge *which* car the peer is driving, by the id
        /// it announced, so a remote player's body shows the same unit they picked. An unknown id falls back
        /// to the configured default.
        /// </summary>
        public ICarView Acquire(int slot, int teamId, bool isLocalPlayer, string carId)
        {
            if (_cars.TryGetValue(slot, out SpawnedCar existing))
            {
                // A body spawned as a different car is respawned into the wanted model.
                var wanted = DefinitionFor(isLocalPlayer, carId);
                // A null wanted definition keeps the existing body. Otherwise the ids must match
                // exactly for the body to be reused.
                if (wanted != null && existing.CarId != wanted.Id)
                {
                    Release(slot);
                }
                else
                {
                    if (isLocalPlayer)
                    {
                        Follow(existing.Instance);
                    }
                    return existing;
                }
            }

            // For the local player after a respawn, this second call returns the cached tuned
            // copy, because the selected id has not changed.
            var definition = DefinitionFor(isLocalPlayer, carId);
            var car = new SpawnedCar
            {
                Definition = definition,
                Instance = PrototypeVehicleFactory.Build(
                    definition, Vector3.zero, Quaternion.identity, transform, groundProbe: null, visualStyle: _visualStyle),
            };
            if (car.Instance?.Root != null)
            {
                // For example, slot 2 on team 1 gives "NetworkCar_2_team1".
                car.Instance.Root.name = string.Format("NetworkCar_{0}_team{1}", slot, teamId);
                Tint(car.Instance, HudTheme.TeamColour(teamId));
                // The local car binds with a lower spatialBlend (0.2) than remote cars (0.85).
                car.Voice = car.Instance.Root.AddComponent<VehicleAudioSynth>();
                car.Voice.Bind(car.Instance.Controller,
                    car.Instance.Definition != null ? car.Instance.Definition.Id : null,
                    spatialBlend: isLocalPlayer ? 0.200f : 0.850f);
            }
            // The body is driven by snapshots, so its own controller stays off.
            if (car.Instance?.Controller != null)
            {
                car.Instance.Controller.enabled = false;
            }
            // The pose comes from the snapshot, so the rigidbody is made kinematic. The transforms are poked
            // directly and the collider still blocks the local car.
            Surrender(car.Instance);
            ParkWheels(car.Instance);
            if (isLocalPlayer)
            {
                Follow(car.Instance);
            }
            // Assigning by key replaces any entry that Release removed above.
            _cars[slot] = car;
            return car;
        }
        /// <summary>
        /// A snapshot peer is driven purely by its pose, so the rigidbody must carry no authority. It keeps its
        /// collider though, which is the point: the local car still collides with it instead of driving through.
        /// </summary>
        static void Surrender(PrototypeVehicleFactory.VehicleInstance instance)
        {
            if (instance?.Root == null)
            {
                return;
            }
            var body = instance.Root.GetComponent<Rigidbody>();
            if (body == null)
            {
                return;
            }
            // Velocities are cleared before the body is made kinematic, so the body carries no
            // leftover motion.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.useGravity = false;
            body.isKinematic = true;
            // Interpolation is turned off because the transforms are set directly from snapshots.
            body.interpolation = RigidbodyInterpolation.None;
        }
        /// <summary>
        /// Remote snapshot cars do not run the wheel visuals, so the wheels are rested from the definition
        /// before the first pose lands.
        /// </summary>
        static void ParkWheels(PrototypeVehicleFactory.VehicleInstance instance)
        {
            if (instance?.Root == null)
            {
                return;
            }
            VehicleDefinition definition = instance.Definition;
            // Passing true also finds wheels on inactive children.
            WheelVisual[] wheels = instance.Root.GetComponentsInChildren<WheelVisual>(true);
            for (var i = 0; i < wheels.Length; i++)
            {
                wheels[i].Park(definition);
            }
            instance.VisualRig?.Park();
        }
        void Follow(PrototypeVehicleFactory.VehicleInstance instance)
        {
            if (_followCamera == null || instance?.Root == null)
            {
                return;
            }
            _followCamera.SetTarget(instance.Root.transform);
        }
        static void Tint(PrototypeVehicleFactory.VehicleInstance instance, Color colour)
        {
            // A model rig takes the team colour itself, and the per-renderer path below is
            // skipped.
            if (instance.VisualRig != null)
            {
                TintModel(instance.VisualRig, colour);
                return;
            }
            // Tint dereferences Root without a check, so it must only run after the Root null
            // check done in Acquire.
            Renderer[] renderers = instance.Root.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i].GetComponent<WheelVisual>() != null)
                {
                    continue;
                }
                // A new material is created per renderer, and wheel renderers keep their own
                // materials. If creation fails, tinting stops for all remaining renderers.
                Material material = PrototypeMaterials.CreateLit(colour, "NetworkCarBody");
                if (material == null) return;
                // DontSave keeps these runtime materials out of saved scenes; they are recorded in
                // OwnedMaterials.
                material.hideFlags = HideFlags.DontSave;
                renderers[i].sharedMaterial = material;
                instance.OwnedMaterials.Add(material);
            }
        }
        static void TintModel(MimeLin.Vehicle.Presentation.VehicleVisualRig rig, Color colour)
        {
            rig.SetTeamColour(colour, true);
        }
        public void Release(int slot)
        {
            // An unknown slot is a no-op, so releasing twice is harmless.
            if (!_cars.TryGetValue(slot, out SpawnedCar car))
            {
                return;
            }
            // The entry is removed before Destroy, which Unity defers to the end of the frame.
            _cars.Remove(slot);
            if (car.Instance?.Root != null)
            {
                Destroy(car.Instance.Root);
            }
        }
        public void ReleaseAll()
        {
            // Roots are destroyed during the loop and the dictionary is cleared only afterwards,
            // so it is never modified while being enumerated.
            foreach (KeyValuePair<int, SpawnedCar> pair in _cars)
            {
                if (pair.Value.Instance?.Root != null)
                {
                    Destroy(pair.Value.Instance.Root);
                }
            }
            _cars.Clear();
        }
        void OnDestroy()
        {
            // All bodies go first, then the tuned definition copy the bridge owns.
            ReleaseAll();
            if (_localDefinition != null)
            {
                Destroy(_localDefinition);
                _localDefinition = null;
            }
        }
    }
}

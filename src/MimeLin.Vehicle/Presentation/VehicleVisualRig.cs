using System;
using System.Collections.Generic;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation;
using MimeLin.Vehicle.Unity;
using UnityEngine;

namespace MimeLin.Vehicle.Presentation
{
    /// <summary>
    /// The rig on an authored car visual. It owns four wheel pivots, direct
    /// children named <c>WheelPivot_FL</c> .. <c>WheelPivot_RR</c> (created when the
    /// prefab has none), which it places on the definition's wheel positions, steers and
    /// rolls. It paints the body renderers and forwards smoke amounts to the car's
    /// <see cref="TireSmokeVfx"/> when the car has one.
    ///
    /// Renderers named for a wheel or tyre, and everything under a pivot, are the authored
    /// wheels; particle renderers are left alone; every other renderer is body paint.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VehicleVisualRig : MonoBehaviour
    {
        /// <summary>
        /// Pivots are found as direct children named this prefix plus the wheel's short label. A
        /// differently named or nested pivot is not found, and a new one is made.
        /// </summary>
        public const string PivotPrefix = "WheelPivot_";
        public const float TeamBlendSeconds = 0.35f;

        /// <summary>
        /// Fits the rig to a car: the pivots go to the definition's wheel mounts, hanging at
        /// the static ride height, so the model rides this car's wheelbase and track.
        /// </summary>
        public void Refit(VehicleDefinition definition)
        {
            _definition = definition;
            // The pivots must exist first, because RestPivots skips null entries and would place
            // nothing.
            EnsurePivots();
            RestPivots();
        }

        /// <summary>
        /// Hides the wheels modelled into the prefab; the factory mounts runtime wheels in
        /// their place.
        /// </summary>
        public void HideAuthoredWheels()
        {
            // The renderers are sorted only once. Renderers added after the first Collect are
            // never hidden or painted.
            Collect();
            for (int i = 0; i < _wheelRenderers.Count; i++)
            {
                _wheelRenderers[i].enabled = false;
            }
        }

        /// <summary>
        /// Gives the body renderers the car's own copies of their materials, so painting one
        /// car never changes the prefab's shared materials. The copies are added to
        /// <paramref name="ownedMaterials"/> for the instance to destroy.
        /// </summary>
        public void ApplyStylizedLighting(List<Material> ownedMaterials)
        {
            Collect();
            for (int i = 0; i < _bodyRenderers.Count; i++)
            {
                Renderer renderer = _bodyRenderers[i];
                // Paint writes to sharedMaterial directly. Swapping in a copy here is what makes
                // later paint land on this car only.
                Material shared = renderer.sharedMaterial;
                if (shared == null)
                {
                    continue;
                }

                var copy = new Material(shared) { name = shared.name + "_" + renderer.name };
                renderer.sharedMaterial = copy;
                // With a null list, the copies are still assigned, but nothing records them for
                // destruction.
                if (ownedMaterials != null)
                {
                    ownedMaterials.Add(copy);
                }
            }
        }

        /// <summary>Follows the controller: the pivots take its steer and wheel spin each frame.</summary>
        public void Configure(VehicleController controller)
        {
            _controller = controller;
            // The true argument includes inactive children, so smoke on a disabled object is still
            // found.
            _smoke = controller != null ? controller.GetComponentInChildren<TireSmokeVfx>(true) : null;
            // This is cleared so that the next SetTyreSmoke call configures the smoke for network
            // use again.
            _smokeNetwork = false;
            EnsurePivots();
        }

        /// <summary>Paints the body at once.</summary>
        public void SetBodyColour(Color colour)
        {
            _paintFrom = colour;
            _paintTarget = colour;
            // A blend of 1 stops LateUpdate from blending over this colour.
            _paintBlend = 1f;
            Paint(colour);
        }

        /// <summary>
        /// Paints the body in the team's colour, blending over <see cref="TeamBlendSeconds"/>
        /// unless <paramref name="immediate"/>, and tints the tyre smoke.
        /// </summary>
        public void SetTeamColour(Color colour, bool immediate = false)
        {
            if (_smoke != null)
            {
                _smoke.SetTeamColour(colour);
            }

            if (immediate)
            {
                SetBodyColour(colour);
                return;
            }

            // The blend starts from the colour last shown. Retargeting mid-blend therefore
            // continues from there without a jump.
            _paintFrom = _paint;
            _paintTarget = colour;
            _paintBlend = 0f;
        }

        /// <summary>
        /// Stops following the controller and rests the pivots: back on their mounts, no
        /// steer, no roll. The smoke is silenced.
        /// </summary>
        public void Park()
        {
            // The controller is cleared first, so LateUpdate no longer overwrites the rest pose.
            _controller = null;
            _steerDegrees = 0f;
            for (int i = 0; i < _rollDegrees.Length; i++)
            {
                _rollDegrees[i] = 0f;
            }

            EnsurePivots();
            RestPivots();
            if (_smoke != null)
            {
                _smoke.Park();
            }

            _smokeNetwork = false;
        }

        /// <summary>Steering angle in degrees for the front pivots.</summary>
        public void Steer(float degrees)
        {
            _steerDegrees = degrees;
            PosePivot(WheelId.FrontLeft);
            PosePivot(WheelId.FrontRight);
        }

        /// <summary>Roll angle in degrees for one wheel's pivot; positive rolls forward.</summary>
        public void Roll(WheelId wheel, float degrees)
        {
            int index = (int)wheel;
            if (index < 0 || index >= _rollDegrees.Length)
            {
                return;
            }

            // The angle is wrapped into [0, 360). For example, -30 becomes 330 and 725 becomes 5.
            _rollDegrees[index] = Mathf.Repeat(degrees, 360f);
            PosePivot(wheel);
        }

        /// <summary>
        /// Smoke amounts, 0 to 1 per wheel, for a car driven by snapshots. Ignored when the
        /// car has no <see cref="TireSmokeVfx"/>.
        /// </summary>
        public void SetTyreSmoke(float frontLeft, float frontRight, float rearLeft, float rearRight)
        {
            if (_smoke == null)
            {
                return;
            }

            // The smoke is configured for network use only once, on the first call after Configure
            // or Park.
            if (!_smokeNetwork)
            {
                _smoke.ConfigureNetwork();
                _smokeNetwork = true;
            }

            Emit(WheelId.FrontLeft, frontLeft);
            Emit(WheelId.FrontRight, frontRight);
            Emit(WheelId.RearLeft, rearLeft);
            Emit(WheelId.RearRight, rearRight);
        }

        /// <summary>The pivot of one wheel, or null for an unknown wheel.</summary>
        public Transform WheelPivot(WheelId wheel)
        {
            int index = (int)wheel;
            // Range is checked before EnsurePivots, so an unknown wheel never creates pivots.
            if (index < 0 || index >= _pivots.Length)
            {
                return null;
            }

            EnsurePivots();
            return _pivots[index];
        }

        private void LateUpdate()
        {
            if (_paintBlend < 1f)
            {
                // The blend steps by deltaTime / 0.35. At 60 fps that is about 0.048 a frame, so
                // the blend finishes in about 21 frames.
                _paintBlend = Mathf.MoveTowards(_paintBlend, 1f, Time.deltaTime / TeamBlendSeconds);
                Paint(Color.Lerp(_paintFrom, _paintTarget, _paintBlend));
            }

            if (_controller == null)
            {
                return;
            }

            WheelState[] wheels = _controller.Wheels;
            if (wheels == null)
            {
                return;
            }

            // At most four wheels are read, because pivots and roll angles hold four entries
            // indexed by the WheelId value.
            for (int i = 0; i < 4 && i < wheels.Length; i++)
            {
                if (wheels[i] == null)
                {
                    continue;
                }

                if (WheelIds.IsFront((WheelId)i))
                {
                    // Both front pivots share one angle, so the last front wheel in index order
                    // sets the steer.
                    _steerDegrees = wheels[i].SteerAngleDegrees;
                }

                // The spin angle is taken as given, without the wrapping that Roll applies.
                _rollDegrees[i] = wheels[i].SpinAngleDegrees;
            }

            // All four pivots are posed even when a wheel's state was null. That wheel keeps its
            // last angles.
            for (int i = 0; i < 4; i++)
            {
                PosePivot((WheelId)i);
            }
        }

        private void Emit(WheelId wheel, float amount)
        {
            Transform pivot = WheelPivot(wheel);
            float radius = _definition != null ? _definition.RadiusFor(wheel) : 0f;
            // The contact point is the pivot centre dropped by the wheel radius in world space.
            // With no definition it is the pivot centre, and with no pivot it is the rig root.
            Vector3 contact = pivot != null ? pivot.position + Vector3.down * radius : transform.position;
            _smoke.SetNetworkDemand(wheel, Mathf.Clamp01(amount), Time.deltaTime,
                Vector3.zero, contact, Vector3.up);
        }

        private void Paint(Color colour)
        {
            _paint = colour;
            Collect();
            for (int i = 0; i < _bodyRenderers.Count; i++)
            {
                Material material = _bodyRenderers[i].sharedMaterial;
                if (material != null)
                {
                    material.color = colour;
                }
            }
        }

        private void PosePivot(WheelId wheel)
        {
            Transform pivot = WheelPivot(wheel);
            if (pivot == null)
            {
                return;
            }

            float steer = WheelIds.IsFront(wheel) ? _steerDegrees : 0f;
            // Roll turns about X first and steer yaws the result, so the rolling axle turns with
            // the steer.
            pivot.localRotation = Quaternion.Euler(0f, steer, 0f)
                * Quaternion.Euler(_rollDegrees[(int)wheel], 0f, 0f);
        }

        /// <summary>Finds the authored pivots, creating any the prefab lacks.</summary>
        private void EnsurePivots()
        {
            for (int i = 0; i < _pivots.Length; i++)
            {
                if (_pivots[i] != null)
                {
                    continue;
                }

                string name = PivotPrefix + WheelIds.ShortLabel((WheelId)i);
                // Find with a plain name searches direct children only.
                Transform pivot = transform.Find(name);
                if (pivot == null)
                {
                    pivot = new GameObject(name).transform;
                    pivot.SetParent(transform, false);
                    // Passing false keeps the local values. The new pivot stays at the root's
                    // origin until RestPivots places it.
                    pivot.localRotation = Quaternion.identity;
                }

                _pivots[i] = pivot;
            }
        }

        /// <summary>Puts each pivot back on its mount with no rotation.</summary>
        private void RestPivots()
        {
            for (int i = 0; i < _pivots.Length; i++)
            {
                if (_pivots[i] == null)
                {
                    continue;
                }

                if (_definition != null)
                {
                    // The pivot hangs below the mount by the static ride height, matching
                    // WheelVisual.RestingHang.
                    _pivots[i].localPosition = _definition.WheelMountLocalPosition((WheelId)i)
                        + Vector3.down * WheelVisual.RestingHang(_definition);
                }

                _pivots[i].localRotation = Quaternion.identity;
            }
        }

        /// <summary>Sorts the renderers once into authored wheels and body paint.</summary>
        private void Collect()
        {
            if (_collected)
            {
                return;
            }

            // Pivots must exist first so that IsWheel can count everything under them as wheel.
            EnsurePivots();
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] is ParticleSystemRenderer)
                {
                    // Smoke and other effects are neither paint nor wheels.
                    continue;
                }

                if (IsWheel(renderers[i].transform))
                {
                    _wheelRenderers.Add(renderers[i]);
                }
                else
                {
                    _bodyRenderers.Add(renderers[i]);
                }
            }

            _collected = true;
        }

        private bool IsWheel(Transform part)
        {
            // The walk stops at the rig root, so the root's own name and anything above it never
            // mark a renderer as a wheel. Names match as case-insensitive substrings.
            for (Transform node = part; node != null && node != transform; node = node.parent)
            {
                if (Array.IndexOf(_pivots, node) >= 0
                    || node.name.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) >= 0
                    || node.name.IndexOf("tyre", StringComparison.OrdinalIgnoreCase) >= 0
                    || node.name.IndexOf("tire", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// These arrays are indexed by (int)WheelId and hold four entries.
        /// </summary>
        private readonly Transform[] _pivots = new Transform[4];
        private readonly float[] _rollDegrees = new float[4];
        private readonly List<Renderer> _wheelRenderers = new List<Renderer>();
        private readonly List<Renderer> _bodyRenderers = new List<Renderer>();
        private VehicleDefinition _definition;
        private VehicleController _controller;
        private TireSmokeVfx _smoke;
        private bool _smokeNetwork;
        private bool _collected;
        private float _steerDegrees;
        private Color _paint = Color.white;
        private Color _paintFrom = Color.white;
        private Color _paintTarget = Color.white;
        private float _paintBlend = 1f;
    }
}

using UnityEngine;
using Clipper2Lib;
using MimeLin.Paint.Geometry;
using MimeLin.Paint.Ownership;
using MimeLin.Paint.Rendering;
using MimeLin.Vehicle.Presentation;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Samples the vehicle's paint footprint into swept Clipper2 polygons and applies them through
    /// the <see cref="TiledPaintOwnershipService"/>; each stroke is also drawn on the visual paint
    /// surface when one is set.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VehiclePaintApplicator : MonoBehaviour
    {
        private readonly FootprintSampler _sampler = new FootprintSampler(SamplingThresholds.Default);

        private TiledPaintOwnershipService _ownership;
        private VehicleFootprintProvider _provider;
        private VisualPaintSurface _visual;
        private FootprintPose _previousVisualPose;
        private bool _hasVisualPose;

        public PaintApplicationResult LastResult { get; private set; } = PaintApplicationResult.Empty;
        public int AppliedSweepCount { get; private set; }
        public FootprintSampler Sampler { get { return _sampler; } }

        public void Configure(TiledPaintOwnershipService ownership) { _ownership = ownership; }

        public void SetVisualSurface(VisualPaintSurface visual)
        {
            _visual = visual;
            // A new surface has no pose of its own, so its first frame is stamped rather than
            // stroked from a pose recorded against the old surface.
            _hasVisualPose = false;
        }

        /// <summary>Switches the vehicle and forgets the old stroke, so the new vehicle's trail
        /// is not joined to the previous one.</summary>
        public void SetVehicle(VehicleFootprintProvider provider)
        {
            _provider = provider;
            ResetStroke();
        }

        public void ResetStroke()
        {
            _sampler.Reset();
            // The visual stroke carries its own segment memory; drop it so a new stroke is not
            // joined to the previous pose.
            _hasVisualPose = false;
        }

        public PaintApplicationResult Sample(PaintOwner owner, float deltaTime)
        {
            var ownership = _ownership;
            var provider = _provider;
            // These early returns leave both the sampler and the visual stroke as they were; only
            // a disabled provider drops the stroke.
            if (ownership == null || provider == null || !PaintOwners.IsTeam(owner))
                return PaintApplicationResult.Empty;

            if (!provider.CanPaint)
            {
                // Disabled — do not keep a stroke alive across the gap, or the next enabled frame
                // would join the trail with a stale previous pose.
                ResetStroke();
                return PaintApplicationResult.Empty;
            }

            float length = provider.FootprintLength;
            float width = provider.FootprintWidth;
            if (length <= 0f || width <= 0f) return PaintApplicationResult.Empty;

            var current = new FootprintPose(provider.PlanarPosition, provider.YawDegrees);
            // The visual surface is drawn before the sampler decides, so it gets a stroke every
            // enabled frame, even when no ownership sweep comes out of this call.
            PaintVisualStroke(owner, current, length, width);

            var previous = default(FootprintPose);
            // When the sampler declines, Empty is returned but LastResult is left alone, so
            // LastResult always holds the last sweep actually applied, not the last call's
            // outcome.
            if (!_sampler.TryAdvance(current, deltaTime, length, width, out previous))
                return PaintApplicationResult.Empty;

            var paths = SweptFootprintBuilder.BuildMergedSweep(
                previous, current, length, width, _sampler.Thresholds);
            // An empty sweep reaches neither Apply nor the counter.
            if (paths.Count == 0) return PaintApplicationResult.Empty;

            LastResult = ownership.Apply(paths, owner);
            AppliedSweepCount++;
            return LastResult;
        }

        // The first pose after a reset is stamped; every later pose is stroked from the previous one.
        private void PaintVisualStroke(PaintOwner owner, FootprintPose pose, float length, float width)
        {
            if (_visual == null) return;
            if (_hasVisualPose) _visual.Stroke(owner, _previousVisualPose, pose, length, width);
            else _visual.Stamp(owner, pose, length, width);
            // The pose is recorded after drawing, so the next call strokes from this frame's pose.
            _previousVisualPose = pose;
            _hasVisualPose = true;
        }

        /// <summary>
        /// Bypasses the sampler and paints one immediate, closed footprint.
        /// Still updates <see cref="LastResult"/> and <see cref="AppliedSweepCount"/>.
        /// </summary>
        public PaintApplicationResult PaintCurrentFootprint(PaintOwner owner)
        {
            var ownership = _ownership;
            var provider = _provider;
            if (ownership == null || provider == null || !PaintOwners.IsTeam(owner)
                || !provider.CanPaint)
                return PaintApplicationResult.Empty;

            float length = provider.FootprintLength;
            float width = provider.FootprintWidth;
            if (length <= 0f || width <= 0f) return PaintApplicationResult.Empty;

            var pose = new FootprintPose(provider.PlanarPosition, provider.YawDegrees);
            // This moves the visual pose on, so the next Sample strokes from here, but the
            // sampler's own previous pose is left unchanged.
            PaintVisualStroke(owner, pose, length, width);
            Path64 footprint = FootprintGeometry.ToPath(pose, length, width);
            // Fewer than three points is no polygon; the visual stamp above has already been drawn
            // by this point.
            if (footprint.Count < 3) return PaintApplicationResult.Empty;

            LastResult = ownership.Apply(new Paths64 { footprint }, owner);
            AppliedSweepCount++;
            return LastResult;
        }
    }
}

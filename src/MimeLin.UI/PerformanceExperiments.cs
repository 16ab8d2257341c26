using MimeLin.Core;
using MimeLin.Prototype;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MimeLin.UI
{
    /// <summary>
    /// Carries the efficiency switches into the scene: the paint quad, the arena and track dressing,
    /// the run-off ground and the render scale follow <see cref="PerformanceFlags"/>. The score HUD
    /// reads its switch itself.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PerformanceExperiments : MonoBehaviour
    {
        // Dressing: the arena's kerb ring, wall, decals and surrounds, a track's barriers, kerbs and boards.
        private static readonly string[] Dressing = { "Kerbs", "Wall", "GroundDecals", "Surrounds", "Barrier_", "Kerb_", "Marker_" };
        /// <summary>
        /// Checked after Dressing, so a piece under both kinds of name follows the dressing switch.
        /// </summary>
        private static readonly string[] Runoff = { "Runoff", "Surface_RunoffAsphalt" };

        private Renderer _paintQuad;
        private PrototypeDirector _director;

        /// <summary>The painted quad over the floor, which the QUAD PINTURA switch hides.</summary>
        public void SetPaintQuad(Renderer paintQuad)
        {
            _paintQuad = paintQuad;
            Apply();
        }

        private void OnEnable()
        {
            // The event is static. Unsubscribing in OnDisable stops it from calling into a
            // disabled or destroyed component.
            PerformanceFlags.Changed += Apply;
        }

        private void OnDisable()
        {
            PerformanceFlags.Changed -= Apply;
        }

        // A new track builds new pieces, which must start as the switches say.
        private void Start()
        {
            _director = FindFirstObjectByType<PrototypeDirector>();
            // The director is looked up once. One that appears after Start never triggers a
            // re-apply on track change.
            if (_director != null) _director.TrackChanged += OnTrackChanged;
            Apply();
        }

        private void OnDestroy()
        {
            if (_director != null) _director.TrackChanged -= OnTrackChanged;
        }

        private void OnTrackChanged(TrackDefinition track)
        {
            Apply();
        }

        private void Apply()
        {
            if (_paintQuad != null)
            {
                _paintQuad.enabled = PerformanceFlags.PaintQuad;
                // Includes inactive renderers, so pieces hidden now already hold the right state
                // when they are activated.
                foreach (Renderer piece in _paintQuad.transform.parent.GetComponentsInChildren<Renderer>(true))
                {
                    if (Named(piece.transform, Dressing)) piece.enabled = PerformanceFlags.ArenaDressing;
                    else if (Named(piece.transform, Runoff)) piece.enabled = PerformanceFlags.RunoffGround;
                }
            }

            // Only a URP asset has a render scale. Under any other pipeline, this switch does
            // nothing.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline)
                pipeline.renderScale = PerformanceFlags.RenderScale;
        }

        // A piece belongs to a group when it, or an object above it, is named with one of the prefixes.
        private static bool Named(Transform piece, string[] prefixes)
        {
            // Walks up to the root, so naming a group object covers every renderer beneath it.
            // Prefixes match case-sensitively.
            for (Transform node = piece; node != null; node = node.parent)
                foreach (string prefix in prefixes)
                    if (node.name.StartsWith(prefix, System.StringComparison.Ordinal)) return true;
            return false;
        }
    }
}

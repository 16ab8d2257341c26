/*
 * Logs a snapshot of the render setup a few seconds after start. Start schedules Report once
 * through Invoke. Report builds one text block covering the screen and device, the active pipeline
 * and quality level, a camera, every renderer and light (inactive ones included), and then one
 * render probe per quality level. Each probe switches the quality level and renders the camera
 * into a small temporary texture through MeasureDrawnFraction. Afterwards the original level is
 * restored and the block is logged line by line.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Reports the render path's state to the log after a delay: device, pipeline, camera,
    /// every renderer and light, and a render probe for each quality level.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StartupDiagnostics : MonoBehaviour
    {
        /// <summary>
        /// Seconds between Start and the single Report call that Invoke schedules.
        /// </summary>
        [SerializeField] private float _delaySeconds = 3f;
        /// <summary>
        /// When false, Start schedules nothing, but Report stays public and can still be called
        /// directly.
        /// </summary>
        [SerializeField] private bool _enabledOnDevice = true;

        private void Start()
        {
            if (_enabledOnDevice) Invoke(nameof(Report), _delaySeconds);
        }

        public void Report()
        {
            // 2048 is only the starting capacity; the builder grows as needed.
            var text = new StringBuilder(2048);
            text.Append("[AC-DIAG] ---- render state ----\n");
            text.Append($"[AC-DIAG] screen {Screen.width}x{Screen.height} dpi={Screen.dpi}\n");
            text.Append("[AC-DIAG] graphicsDevice='" + SystemInfo.graphicsDeviceName +
                        "' " + $"type={SystemInfo.graphicsDeviceType} version='{SystemInfo.graphicsDeviceVersion}'\n");
            // currentRenderPipeline is null when no pipeline asset is active, and that case is
            // reported as the built-in path.
            var pipeline = GraphicsSettings.currentRenderPipeline;
            text.Append("[AC-DIAG] renderPipeline=" +
                        (pipeline != null ? pipeline.name : "NONE (built-in)") + " " +
                        $"qualityLevel={QualitySettings.GetQualityLevel()} " +
                        "name='" + QualitySettings.names[QualitySettings.GetQualityLevel()] + "'\n");

            // Falls back to any camera when none is tagged MainCamera. A null here still reaches
            // the probe loop, where MeasureDrawnFraction returns 0 for it.
            var camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (camera == null) text.Append("[AC-DIAG] NO CAMERA FOUND\n");
            else
            {
                text.Append($"[AC-DIAG] camera '{camera.name}' enabled={camera.enabled} " +
                            $"active={camera.gameObject.activeInHierarchy}\n");
                text.Append($"[AC-DIAG]   pos={camera.transform.position} rot={camera.transform.eulerAngles}\n");
                text.Append($"[AC-DIAG]   ortho={camera.orthographic} size={camera.orthographicSize} " +
                            $"near={camera.nearClipPlane} far={camera.farClipPlane}\n");
                text.Append($"[AC-DIAG]   cullingMask={camera.cullingMask} clearFlags={camera.clearFlags} " +
                            $"rect={camera.rect} depth={camera.depth} target={(camera.targetTexture != null ? "RT" : "screen")}\n");
            }

            // Inactive objects are included so disabled renderers are listed too. With
            // SortMode.None the listing order can differ between runs.
            var renderers = FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            text.Append($"[AC-DIAG] renderers found: {renderers.Length}\n");
            foreach (var renderer in renderers)
            {
                // sharedMaterial reads the assigned material without creating a per-renderer
                // instance, as renderer.material would.
                var material = renderer.sharedMaterial;
                // The material is checked before its shader, so shader properties are read only
                // when both exist.
                string materialState = material == null ? "MATERIAL NULL"
                    : material.shader == null ? "SHADER NULL"
                    : $"shader='{material.shader.name}' supported={material.shader.isSupported} " +
                      $"passes={material.passCount}";
                // Renderers without a MeshFilter, such as skinned ones, report mesh=NULL.
                var meshFilter = renderer.GetComponent<MeshFilter>();
                var mesh = meshFilter != null ? meshFilter.sharedMesh : null;
                text.Append($"[AC-DIAG]   '{renderer.name}' enabled={renderer.enabled} " +
                            $"activeInHierarchy={renderer.gameObject.activeInHierarchy} " +
                            $"layer={renderer.gameObject.layer} isVisible={renderer.isVisible}\n");
                text.Append($"[AC-DIAG]      mesh={(mesh != null ? mesh.name + " verts=" + mesh.vertexCount : "NULL")} " +
                            $"bounds={renderer.bounds} pos={renderer.transform.position} scale={renderer.transform.lossyScale}\n");
                text.Append($"[AC-DIAG]      {materialState}\n");
            }

            var lights = FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            text.Append($"[AC-DIAG] lights: {lights.Length}\n");
            foreach (var light in lights)
                text.Append($"[AC-DIAG]   '{light.name}' type={light.type} intensity={light.intensity} " +
                            $"enabled={light.enabled} active={light.gameObject.activeInHierarchy}\n");

            // For every quality level, render the camera, read the result back and count pixels that
            // differ from the background. A camera that is rendering something reports a non-zero
            // drawn fraction; one that is not can never produce one.
            int originalLevel = QualitySettings.GetQualityLevel();
            // Applying the expensive changes makes each probe render with that level's full
            // settings, not a partial switch.
            for (int level = 0; level < QualitySettings.names.Length; level++)
            {
                QualitySettings.SetQualityLevel(level, applyExpensiveChanges: true);
                // Read after switching, because each quality level can carry its own pipeline
                // asset.
                var probedPipeline = GraphicsSettings.currentRenderPipeline;
                float drawn = MeasureDrawnFraction(camera, out float peak);
                text.Append($"[AC-DIAG] probe level {level} '{QualitySettings.names[level]}' " +
                            $"pipeline='{(probedPipeline != null ? probedPipeline.name : "built-in")}' " +
                            $"drawn={drawn:P1} peak={peak:F3} " +
                            (drawn > 0.25f ? "OK" : "NOTHING RENDERED") + "\n");
            }
            // Restores the level the loop changed, so the game continues with the setting it had
            // before the report.
            QualitySettings.SetQualityLevel(originalLevel, applyExpensiveChanges: true);

            text.Append("[AC-DIAG] ---- end ----");
            // Each line becomes its own log entry, and blank pieces left by the split are skipped.
            foreach (string line in text.ToString().Split('\n'))
                if (!string.IsNullOrWhiteSpace(line)) Debug.Log(line);
        }

        /// <summary>
        /// Returns the fraction of a 160x90 capture whose colour differs from the camera's
        /// background, plus the brightest pixel's luminance in the 0..1 range.
        /// </summary>
        private static float MeasureDrawnFraction(Camera camera, out float peakLuminance)
        {
            // Assigned before the null check so the out value is defined on every path.
            peakLuminance = 0f;
            if (camera == null) return 0f;

            var texture = RenderTexture.GetTemporary(160, 90, 24, RenderTextureFormat.ARGB32);
            // The camera's own target and the global active texture are saved here and put back
            // once the readback is done.
            var previous = camera.targetTexture;
            var previousActive = RenderTexture.active;
            camera.targetTexture = texture;
            // Render draws immediately into the temporary texture instead of waiting for the
            // frame.
            camera.Render();
            // ReadPixels copies from RenderTexture.active, so the target must be made active
            // first.
            RenderTexture.active = texture;
            var shot = new Texture2D(160, 90, TextureFormat.RGBA32, false);
            shot.ReadPixels(new Rect(0, 0, 160, 90), 0, 0);
            shot.Apply();
            // Restored before the temporary texture is released, so the camera never points at a
            // released texture.
            camera.targetTexture = previous;
            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(texture);

            // Converting to Color32 puts the background in the same 0..255 byte range as the read
            // pixels.
            Color32 bg = camera.backgroundColor;
            Color32[] pixels = shot.GetPixels32();
            int drawn = 0;
            foreach (Color32 pixel in pixels)
            {
                // Sums the absolute RGB differences and ignores alpha. For background (49,77,121),
                // pixel (60,80,125) sums to 18 and is not counted, while (60,90,125) sums to 28
                // and is.
                if (Mathf.Abs(pixel.r - bg.r) + Mathf.Abs(pixel.g - bg.g) + Mathf.Abs(pixel.b - bg.b) > 24)
                    drawn++;
                // Weighted sum divided by 255; the weights add to 1, so white gives 1.0.
                float luminance = (0.2126f * pixel.r + 0.7152f * pixel.g + 0.0722f * pixel.b) / 255f;
                if (luminance > peakLuminance) peakLuminance = luminance;
            }
            // Destroy releases the readback texture, though only at the end of the frame.
            UnityEngine.Object.Destroy(shot);
            // For example, 7200 drawn out of 14400 pixels returns 0.5. The length is always 14400,
            // so the division cannot be by zero.
            return (float)drawn / pixels.Length;
        }
    }
}

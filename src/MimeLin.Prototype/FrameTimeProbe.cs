/*
 * Measures the frame time of an automated drive and writes summary statistics as one JSON line. A
 * load-time hook creates the probe only when the command line names an output file and the scene
 * has a PrototypeDirector. The hook then uncaps the frame rate and sizes the sample buffer. Each
 * Update drives the virtual controls, skips a warmup window and records unscaled frame deltas. At
 * the end it writes the file from a sorted copy of the samples and quits.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using MimeLin.Input;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Samplefran nar spelet redan renderar. Sceneladdar- effekter, som ett
    /// kallt start, gor inte del av matsiffran.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FrameTimeProbe : MonoBehaviour
    {
        /// <summary>
        /// The value after this flag is the output path. A relative path lands under
        /// Application.persistentDataPath.
        /// </summary>
        public const string Argument = "-ac-frametimes";
        public const string SecondsArgument = "-ac-frametimes-seconds";

        /// <summary>
        /// Frames in the first four seconds of _elapsed are driven but not recorded, so they stay
        /// out of every statistic.
        /// </summary>
        private const float WarmupSeconds = 4f;
        private const float DefaultMeasureSeconds = 20f;
        private const float WeaveRadiansPerSecond = 0.8f;

        private PrototypeDirector _director;
        private string _outputPath;
        private float _measureSeconds = DefaultMeasureSeconds;
        private float _elapsed;
        private bool _trainingStarted;
        /// <summary>
        /// Holds up to 2000 samples per measured second. Frames past that capacity are not
        /// recorded.
        /// </summary>
        private float[] _samples;
        private int _sampleCount;

        public static string RequestedPath() => ArgumentValue(Argument);

        private static string ArgumentValue(string name)
        {
            string[] commandLine = Environment.GetCommandLineArgs();
            // Stops one short of the end because a flag in the last position has no value after
            // it. The first match wins, and a missing flag yields null.
            for (int i = 0; i < commandLine.Length - 1; i++)
            {
                if (commandLine[i] == name) return commandLine[i + 1];
            }
            return null;
        }

        private static string ResolveOutput(string requested)
            => Path.IsPathRooted(requested)
                ? requested
                : Path.Combine(Application.persistentDataPath, requested);

        /// <summary>Körs bara vid `-ac-frametimes`.</summary>
#pragma warning disable IDE0051
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Launch()
        {
            // Without the flag, or with a blank value, nothing is created and the game runs
            // normally.
            if (string.IsNullOrWhiteSpace(RequestedPath())) return;

            PrototypeDirector director = FindFirstObjectByType<PrototypeDirector>();
            if (director == null)
            {
                Debug.LogWarning("[MimeLin] Frame times requested but the scene has no director.");
                return;
            }

            FrameTimeProbe probe = new GameObject("MimeLin.FrameTimeProbe")
                .AddComponent<FrameTimeProbe>();
            probe._director = director;
            probe._outputPath = ResolveOutput(RequestedPath());

            // The override must parse with invariant culture and be positive, so "30" or "2.5" is
            // accepted while "0", "-5" or "2,5" keep the 20 second default.
            string seconds = ArgumentValue(SecondsArgument);
            if (!string.IsNullOrWhiteSpace(seconds)
                && float.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                && value > 0f)
            {
                probe._measureSeconds = value;
            }

            // Maskinens tak maste ga att mata. Nollan ar avsiktlig: utan den
            // ar tidsskivan en multipel av bildrutans period.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            // With the default 20 s this gives 40000 slots, enough for an average of 2000 frames
            // per second.
            probe._samples = new float[Mathf.CeilToInt(probe._measureSeconds * 2000f)];
            Debug.Log($"{{\"frametimes\":\"{probe._outputPath}\",\"seconds\":{probe._measureSeconds}}}");
        }

        private void Update()
        {
            // Unscaled time keeps a changed Time.timeScale from stretching the warmup or
            // measurement window.
            _elapsed += Time.unscaledDeltaTime;

            // The first frame only hides the menu and starts training, then returns. Its delta
            // still counts toward _elapsed.
            if (!_trainingStarted)
            {
                GameObject shell = GameObject.Find("MenuShell");
                if (shell != null) shell.SetActive(false);
                _director.BeginTraining();
                _trainingStarted = true;
                return;
            }

            Drive();

            // Drive has already run by this point, so warmup frames still steer the car.
            if (_elapsed < WarmupSeconds) return;

            // With the defaults the probe stops once _elapsed reaches 24 s: 4 s of warmup plus 20
            // s measured.
            if (_elapsed >= WarmupSeconds + _measureSeconds)
            {
                Write();
                Application.Quit();
                // Application.Quit is ignored in the editor, so disabling keeps the probe from
                // writing again every frame.
                enabled = false;
                return;
            }

            if (_sampleCount < _samples.Length)
            {
                _samples[_sampleCount++] = Time.unscaledDeltaTime;
            }
        }

        /// <summary>Det ratta racet, ordagrant: maskinen ar den enda styraren.</summary>
        private void Drive()
        {
            // Either link may still be missing. The probe then skips steering for that frame.
            VirtualControlState controls = _director?.InputReader?.VirtualControls;
            if (controls == null) return;

            // At 0.8 rad/s the steer input swings between -1 and 1 with a period of about 7.85 s.
            controls.SteerAxis = Mathf.Sin(_elapsed * WeaveRadiansPerSecond);
            controls.Set(VirtualControlAxis.Throttle, 1f);
            controls.Set(VirtualControlAxis.Brake, 0f);
            controls.Set(VirtualControlAxis.Handbrake, 0f);
        }

        private void Write()
        {
            if (_sampleCount == 0)
            {
                Debug.LogError("[MimeLin] The frame time probe collected no samples.");
                return;
            }

            // Only the filled part is copied, so unused zero slots never enter the sort or the
            // minimum.
            float[] timed = new float[_sampleCount];
            Array.Copy(_samples, timed, _sampleCount);
            Array.Sort(timed);

            // This sum in seconds is reported as "seconds". It falls short of the measure window
            // if the buffer filled.
            double total = 0;
            for (int i = 0; i < _sampleCount; i++) total += timed[i];
            double mean = total / _sampleCount;

            // Converts seconds to milliseconds with three decimals and a period separator, e.g.
            // 0.0166667 becomes "16.667".
            string Ms(double seconds) => (seconds * 1000.0).ToString("F3", CultureInfo.InvariantCulture);

            string json =
                "{"
                + "\"frames\":" + _sampleCount.ToString(CultureInfo.InvariantCulture)
                + ",\"seconds\":" + total.ToString("F3", CultureInfo.InvariantCulture)
                + ",\"mean_ms\":" + Ms(mean)
                + ",\"median_ms\":" + Ms(Percentile(timed, 0.5))
                + ",\"p95_ms\":" + Ms(Percentile(timed, 0.95))
                + ",\"p99_ms\":" + Ms(Percentile(timed, 0.99))
                + ",\"min_ms\":" + Ms(timed[0])
                + ",\"max_ms\":" + Ms(timed[_sampleCount - 1])
                + "}";

            // GetDirectoryName returns null for a root path, so "." stands in.
            Directory.CreateDirectory(Path.GetDirectoryName(_outputPath) ?? ".");
            File.WriteAllText(_outputPath, json + "\n");
            Debug.Log($"[MimeLin] Frame times: {json}");
        }

        private static float Percentile(float[] sorted, double fraction)
        {
            // Nearest rank: with 1000 samples, p95 reads index ceil(950) - 1 = 949 and the median
            // index 499. The clamp keeps a single sample at index 0.
            int index = Mathf.Clamp(Mathf.CeilToInt((float)(fraction * sorted.Length)) - 1, 0, sorted.Length - 1);
            return sorted[index];
        }
    }
}

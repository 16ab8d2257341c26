/*
 * Plays a car engine from a bank of looping measured samples, crossfading up to four voices plus
 * one one-shot source for start and shutdown clips. Bind must accept a bank before anything else
 * does work. Each Step smooths rpm and load, gets weighted samples from the bank interpolation,
 * and assigns them to slots in ApplyBlend. It then ramps each voice toward its weight times the
 * shared output gain and its own level trim. Update fades every voice out once Step has not been
 * called for 0.2 seconds.
 */
using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>One measured curve per SAMPLE (not per point the map happens to expose). Every
    /// pre-multiplied clip gets its GAIN from its own level, rather than sharing a global
    /// muting constant.</summary>
    [DisallowMultipleComponent]
    public sealed class EngineAudioRenderer : MonoBehaviour
    {
        public const int VoiceCount = 4;

        private readonly AudioSource[] _voices = new AudioSource[VoiceCount];
        /// <summary>
        /// Bank sample held by each slot, or -1 when the slot is empty; this literal must stay
        /// VoiceCount entries long.
        /// </summary>
        private readonly int[] _sampleIndices = { -1, -1, -1, -1 };
        /// <summary>
        /// Zeroed and rebuilt by every ApplyBlend, so slots not named in the latest blend fade
        /// toward silence.
        /// </summary>
        private readonly float[] _targetWeights = new float[VoiceCount];
        /// <summary>
        /// Slots already taken during the current ApplyBlend pass.
        /// </summary>
        private readonly bool[] _claimed = new bool[VoiceCount];

        private AudioSource _transient;
        private EngineAudioBank _bank;
        private float _pitchTrim = 1f;
        private float _carGain = 1f;

        private float _acousticRpm;
        private float _acousticLoad;
        private float _rpmVelocity;
        private float _loadVelocity;

        private float _startClock;
        private float _startFadeAt;
        private bool _starting;
        private bool _shuttingDown;
        private float _limiterPhase;

        private AudioLowPassFilter _tone;
        private float _cutoffHz = 22000f;

        // A measured sample is recorded, normalised and scheduled by a value that does not
        // travel with it, so its level is corrected by measuring the sample itself rather than
        // asked from a table keyed by a name.
        private const float TargetRms = 0.09f;
        /// <summary>
        /// An exponent below 1 softens the correction, so a quiet sample is raised only part of the
        /// way to TargetRms.
        /// </summary>
        private const float Compression = 0.65f;

        public EngineAudioBank Bank => _bank;
        public bool Ready => _bank != null;

        public int ActiveVoiceCount
        {
            get
            {
                var total = 0;
                for (var i = 0; i < VoiceCount; i++)
                    if (_voices[i] != null && _voices[i].isPlaying) total++;
                return total;
            }
        }

        /// <summary>
        /// Returns (0.09 / rms)^0.65 clamped to 0.25..12, so rms 0.03 gives 3^0.65 ≈ 2.04. Empty
        /// slots, out-of-range indices and rms at or below 1e-5 get 1.
        /// </summary>
        private float LevelTrim(int sampleIndex)
        {
            if (_bank == null || sampleIndex < 0 || sampleIndex >= _bank.Samples.Length) return 1f;
            var rms = _bank.Samples[sampleIndex].Rms;
            return rms > 1e-5f ? Mathf.Clamp(Mathf.Pow(TargetRms / rms, Compression), 0.25f, 12f) : 1f;
        }

        private void ApplyTone()
        {
            if (_tone == null) _tone = GetComponent<AudioLowPassFilter>();
            if (_tone == null) _tone = gameObject.AddComponent<AudioLowPassFilter>();
            if (_tone == null) return;
            _tone.cutoffFrequency = _cutoffHz;
            _tone.lowpassResonanceQ = 1f;
        }

        /// <summary>
        /// Stops all voices first. A null or invalid bank is logged (when non-null) and leaves the
        /// renderer unbound, so Step, PlayStart and PlayShutdown do nothing until a later Bind
        /// succeeds.
        /// </summary>
        public void Bind(EngineAudioBank bank, float spatialBlend, float pitchTrim = 1f, float cutoffHz = 22000f, float carGain = 1f)
        {
            StopAll();
            _bank = bank;
            _pitchTrim = Mathf.Clamp(pitchTrim, 0.8f, 1.25f);
            _carGain = Mathf.Clamp(carGain, 0.5f, 1.5f);
            // clampar o corte nunca o eleva ao ouvido humano.
            _cutoffHz = Mathf.Clamp(cutoffHz, 500f, 22000f);

            string message = null;
            if (_bank == null || !_bank.TryValidate(out message))
            {
                if (_bank != null) Debug.LogError($"[audio-bank] '{_bank.name}' inválido: {message}", _bank);
                _bank = null;
                return;
            }
            // Sources and the filter are created only once a bank is accepted, which is why the
            // other methods check _bank before touching them.
            EnsureSources(spatialBlend);
            ApplyTone();
            // The first Steps then glide from idle rather than from zero.
            _acousticRpm = _bank.IdleRpm;
            _acousticLoad = 0f;
            _shuttingDown = false;
        }

        // Every stream decays toward silence when nothing is being fed rather than holding
        // whatever gain it last had — otherwise the coast after a race keeps playing.
        private float _sinceStep;
        private const float SilenceAfterSeconds = 0.2f;

        /// <summary>
        /// Uses unscaled time, so the fade still runs when the time scale is zero.
        /// </summary>
        private void Update()
        {
            if (_bank == null || _sinceStep > 1000f) return;
            _sinceStep += Time.unscaledDeltaTime;
            if (_sinceStep < SilenceAfterSeconds) return;
            // Uses a 0.04 s time constant: at dt 0.0167 about 0.34 of the remaining volume goes
            // each frame.
            var blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.04f);
            var silent = true;
            for (var i = 0; i < VoiceCount; i++)
            {
                var source = _voices[i];
                if (source == null) continue;
                source.volume = Mathf.Lerp(source.volume, 0f, blend);
                if (source.volume > 0.0005f) silent = false;
                else if (source.isPlaying)
                {
                    source.Stop();
                    source.clip = null;
                    _sampleIndices[i] = -1;
                }
            }
            // Past 1000 the early return above trips, so Update idles until Step resets the
            // counter.
            if (silent)
                _sinceStep = 2f * 1000f;
        }

        /// <summary>Per-sample: each stream takes its OWN pre-multiplied gain (and the global
        /// trim), and both are smoothed — pops are the thing the voice limit is there to avoid,
        /// and they sound like a beat.</summary>
        public void Step(float engineRpm, float engineLoad, float limiter, float gain, float deltaSeconds)
        {
            if (_bank == null) return;
            _sinceStep = 0f;
            // A zero or negative delta is treated as 1e-4 s.
            var deltaSafe = Mathf.Max(1e-4f, deltaSeconds);
            // The target rpm is clamped between the bank's first and last Rpms entries before
            // smoothing.
            _acousticRpm = Mathf.SmoothDamp(_acousticRpm, Mathf.Clamp(engineRpm, _bank.Rpms[0], _bank.Rpms[_bank.Rpms.Length - 1]), ref _rpmVelocity, /*suavidade acústica*/0.055f, float.PositiveInfinity, deltaSafe);
            _acousticLoad = Mathf.SmoothDamp(_acousticLoad, Mathf.Clamp01(engineLoad), ref _loadVelocity, /*suavidade acústica*/0.075f, float.PositiveInfinity, deltaSafe);

            var blend = StartGain(deltaSafe);
            // Only PlayStart or Bind clears this flag, so the loops stay muted after PlayShutdown.
            var shutdown = _shuttingDown ? 0f : 1f;
            var limiterGain = LimiterGain(Mathf.Clamp01(limiter), deltaSafe);
            // For example, gain 0.8, start fade 1, limiter gain 0.59 and car gain 1.1 give about
            // 0.52.
            var output = Mathf.Clamp01(gain) * blend * shutdown * limiterGain * _carGain;

            var point = EngineAudioBankInterpolation.Evaluate(_bank, _acousticRpm, _acousticLoad);
            ApplyBlend(point);

            // The 0.035 s ramp lets a clip change fade in instead of popping.
            var sampleBlend = 1f - Mathf.Exp(-deltaSafe / /*suavidade de amostra*/0.035f);
            for (var i = 0; i < VoiceCount; i++)
            {
                var source = _voices[i];
                if (source == null) continue;
                // The trim follows whichever sample the slot holds now.
                var target = _targetWeights[i] * output * LevelTrim(_sampleIndices[i]);
                source.volume = Mathf.Lerp(source.volume, target, sampleBlend);
                if (_sampleIndices[i] >= 0)
                {
                    var sample = _bank.Samples[_sampleIndices[i]];
                    source.pitch = EngineAudioBankInterpolation.LocalPitch(_acousticRpm, sample.MeasuredRpm) * _pitchTrim;
                }
                // A slot is released only when it has no weight and its volume has already fallen
                // under 0.0005.
                if (_targetWeights[i] <= 0f && source.volume < 0.0005f && source.isPlaying)
                {
                    source.Stop();
                    source.clip = null;
                    _sampleIndices[i] = -1;
                }
            }
        }

        /// <summary>
        /// The loops are held at zero by StartGain until near the end of this clip.
        /// </summary>
        public void PlayStart()
        {
            if (_bank == null || _bank.StartClip == null) return;
            _transient.Stop();
            _transient.clip = _bank.StartClip;
            _transient.loop = false;
            _transient.volume = 1f;
            _transient.pitch = 1f;
            _transient.Play();
            // o ataque começa no corte, não no silêncio inicial.
            var offset = Mathf.Clamp(_bank.StartOffsetSeconds, 0f, Mathf.Max(0f, _bank.StartClip.length - 0.2f));
            // The offset is clamped so at least 0.2 s of the clip remains, and the position is set
            // after Play.
            if (offset > 0f) _transient.time = offset;
            _startClock = 0f;
            // Loops start fading in 0.35 s before the clip ends, so a 3.0 s clip at offset 0.5
            // gives 2.15 s of Step time.
            _startFadeAt = Mathf.Max(0f, _bank.StartClip.length - offset - 0.35f);
            _starting = true;
            _shuttingDown = false;
        }

        /// <summary>
        /// Cancels the start fade and mutes the loops through Step's shutdown factor; the shutdown
        /// clip is optional.
        /// </summary>
        public void PlayShutdown()
        {
            if (_bank == null) return;
            _starting = false;
            _shuttingDown = true;
            if (_bank.ShutdownClip != null)
            {
                _transient.Stop();
                _transient.clip = _bank.ShutdownClip;
                _transient.loop = false;
                _transient.volume = 1f;
                _transient.pitch = 1f;
                _transient.Play();
            }
        }

        /// <summary>
        /// Each point keeps the slot already holding its sample, otherwise takes FreeSlot's pick,
        /// and is dropped if no slot is left.
        /// </summary>
        private void ApplyBlend(in EngineAudioBlend blend)
        {
            for (var i = 0; i < VoiceCount; i++) { _targetWeights[i] = 0f; _claimed[i] = false; }

            for (var b = 0; b < blend.Count; b++)
            {
                var point = blend[b];
                if (point.SampleIndex < 0)
                    // Silêncio não é medido: o peso fica na voz que já toca (decai pela rampa).
                    continue;
                if (point.Weight <= 0f) continue;
                // Claimed slots are skipped, so one slot serves at most one point per pass.
                var slot = ExistingSlot(point.SampleIndex);
                if (slot < 0) slot = FreeSlot();
                if (slot < 0) continue;
                _claimed[slot] = true;
                _targetWeights[slot] += point.Weight;
                // A new sample restarts the slot at zero volume, and Step's ramp fades it in.
                if (_sampleIndices[slot] != point.SampleIndex) StartSample(slot, point.SampleIndex);
            }
        }

        private int ExistingSlot(int sampleIndex)
        {
            for (var i = 0; i < VoiceCount; i++)
                if (!_claimed[i] && _sampleIndices[i] == sampleIndex) return i;
            return -1;
        }

        /// <summary>
        /// Takes the first unclaimed empty slot, otherwise steals the quietest unclaimed one;
        /// returns -1 only when all are claimed.
        /// </summary>
        private int FreeSlot()
        {
            var best = -1; var bestVolume = float.MaxValue;
            for (var i = 0; i < VoiceCount; i++)
            {
                if (_claimed[i]) continue;
                if (_sampleIndices[i] < 0) return i;
                if (_voices[i].volume < bestVolume) { best = i; bestVolume = _voices[i].volume; }
            }
            return best;
        }

        /// <summary>
        /// Playback starts where the clip would be had it looped since DSP time zero: a 2 s clip at
        /// dspTime 101.5 starts at 0.75 of its length. A null clip or one with at most one sample
        /// is recorded but not played.
        /// </summary>
        private void StartSample(int slot, int sampleIndex)
        {
            var sample = _bank.Samples[sampleIndex];
            var source = _voices[slot];
            source.Stop();
            source.clip = sample.Clip;
            source.loop = true;
            source.volume = 0f;
            source.pitch = EngineAudioBankInterpolation.LocalPitch(_acousticRpm, sample.MeasuredRpm);
            if (source.clip != null && source.clip.samples > 1)
            {
                var phase = AudioSettings.dspTime / source.clip.length % 1.0;
                source.Play();
                source.timeSamples = Mathf.Clamp((int)(phase * source.clip.samples), 0, source.clip.samples - 1);
            }
            _sampleIndices[slot] = sampleIndex;
        }

        /// <summary>
        /// Returns 0 until _startFadeAt, then rises linearly to 1 over 0.3 s, after which the start
        /// phase ends.
        /// </summary>
        private float StartGain(float deltaSeconds)
        {
            if (!_starting) return 1f;
            _startClock += deltaSeconds;
            var fade = Mathf.InverseLerp(_startFadeAt, _startFadeAt + /*aterragem da ignição*/0.3f, _startClock);
            if (fade >= 1f) _starting = false;
            return fade;
        }

        /// <summary>
        /// Pulses 13 times a second. The envelope rises over phase 0..0.06, holds at 1 until 0.38
        /// and is 0 from 0.44 on, so gain is 1 − limiter × envelope × 0.82. Limiter 0.5 at phase
        /// 0.2 gives 0.59, and a full limiter dips to 0.18.
        /// </summary>
        private float LimiterGain(float limiter, float deltaSeconds)
        {
            if (limiter <= /*níveis desprezíveis*/0.001f)
            {
                _limiterPhase = 0f;
                return 1f;
            }
            _limiterPhase = Mathf.Repeat(_limiterPhase + deltaSeconds * 13f, 1f);
            // sem burst instantâneo: attack/release do envelope fixam o contorno.
            var envelope = Mathf.Min(Mathf.InverseLerp(0f, /*ataque do burst*/0.06f, _limiterPhase), Mathf.InverseLerp(/*queda do burst*/0.44f, /*fim do contorno*/0.38f, _limiterPhase));
            return 1f - limiter * Mathf.Clamp01(envelope) * /*teto de atenuação*/0.82f;
        }

        /// <summary>
        /// Sources are created on the first valid Bind and reconfigured on later ones.
        /// </summary>
        private void EnsureSources(float spatialBlend)
        {
            for (var i = 0; i < VoiceCount; i++)
            {
                if (_voices[i] == null) _voices[i] = gameObject.AddComponent<AudioSource>();
                Configure(_voices[i], spatialBlend);
                _voices[i].loop = true;
            }
            if (_transient == null) _transient = gameObject.AddComponent<AudioSource>();
            Configure(_transient, spatialBlend);
            _transient.loop = false;
        }

        private static void Configure(AudioSource source, float spatialBlend)
        {
            source.playOnAwake = false;
            source.spatialBlend = Mathf.Clamp01(spatialBlend);
            source.dopplerLevel = 0f;
            source.volume = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 25f;
            source.maxDistance = 400f;
        }

        /// <summary>
        /// Clears slots and weights but keeps the sources.
        /// </summary>
        private void StopAll()
        {
            for (var i = 0; i < VoiceCount; i++)
            {
                if (_voices[i] != null) { _voices[i].Stop(); _voices[i].clip = null; }
                _sampleIndices[i] = -1;
                _targetWeights[i] = 0f;
            }
            if (_transient != null) _transient.Stop();
        }
    }
}

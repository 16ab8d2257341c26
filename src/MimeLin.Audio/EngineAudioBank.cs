using System;
using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>One car's recorded engine: looped samples placed on an rpm grid, plus the start
    /// and shutdown transients. Loaded from Resources by <see cref="EngineBankCache"/>.</summary>
    public sealed class EngineAudioBank : ScriptableObject
    {
        /// <summary>One looped recording and what was measured of it.</summary>
        [Serializable]
        public sealed class Sample
        {
            public AudioClip Clip;
            /// <summary>The clip's own level, which the renderer corrects toward a common target.</summary>
            public float Rms;
            /// <summary>The rpm the engine actually turned in the recording; pitch is taken from it.</summary>
            public float MeasuredRpm;
        }

        public string EngineId;
        public float IdleRpm;
        public float RedlineRpm;
        /// <summary>The rpm each sample stands at, ascending, one per sample.</summary>
        public float[] Rpms;
        public Sample[] Samples;
        public AudioClip StartClip;
        public AudioClip ShutdownClip;
        /// <summary>Where the start clip's attack begins, past its leading silence.</summary>
        public float StartOffsetSeconds;

        /// <summary>Whether the renderer can play this bank; if not, says why.</summary>
        public bool TryValidate(out string message)
        {
            message = null;
            // Checked in this order so each later test can index Rpms and Samples at the same
            // positions. The renderer's interpolation, and its pitch division by MeasuredRpm, rely
            // on a bank that passes.
            if (Rpms == null || Rpms.Length == 0) message = "sem grelha de rpm";
            else if (Samples == null || Samples.Length != Rpms.Length) message = "o número de amostras não é o da grelha de rpm";
            else
            {
                // Stops at the first problem, so the message names the lowest bad index. Rms is
                // not checked here; the renderer gives unit trim to a level at or below 1e-5.
                for (var i = 0; i < Samples.Length && message == null; i++)
                {
                    if (i > 0 && Rpms[i] <= Rpms[i - 1]) message = "a grelha de rpm não sobe";
                    else if (Samples[i] == null || Samples[i].Clip == null) message = $"a amostra {i} não tem clip";
                    else if (Samples[i].MeasuredRpm <= 0f) message = $"a amostra {i} não tem rpm medida";
                }
            }
            return message == null;
        }
    }
}

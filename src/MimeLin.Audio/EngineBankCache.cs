using System.Collections.Generic;
using UnityEngine;

namespace MimeLin.Audio
{
    /// <summary>One audio bank per car is a set of samples; every result screen and profile
    /// preview asks for the same few banks, and each ask must not decode them again.</summary>
    public static class EngineBankCache
    {
        sealed class Held
        {
            public EngineAudioBank Bank;
            public int Users;
        }

        static readonly Dictionary<string, Held> Loaded = new Dictionary<string, Held>();
        public static int Resident => Loaded.Count;

        public static EngineAudioBank Acquire(string bankId)
        {
            // An empty id is never looked up or loaded.
            if (string.IsNullOrEmpty(bankId)) return null;
            // A held entry whose bank has been destroyed falls through and reloads, and the new
            // entry starts again at one user.
            if (Loaded.TryGetValue(bankId, out var held) && held.Bank != null)
            {
                held.Users++;
                return held.Bank;
            }
            var bank = Resources.Load<EngineAudioBank>("Audio/EngineBanks/" + bankId + "/EngineAudioBank");
            // A failed load is not cached, so every later Acquire of that id tries Resources
            // again.
            if (bank == null) return null;
            Loaded[bankId] = new Held { Bank = bank, Users = 1 };
            return bank;
        }

        public static void Release(string bankId)
        {
            if (string.IsNullOrEmpty(bankId) || !Loaded.TryGetValue(bankId, out var held)) return;
            held.Users--;
            if (held.Users > 0) return;
            // The entry goes before the unloads, so an Acquire after this loads the bank afresh.
            Loaded.Remove(bankId);
            // the clips are a separate heap from the ScriptableObject
            if (held.Bank == null) return;
            foreach (var sample in held.Bank.Samples)
                if (sample?.Clip != null) Resources.UnloadAsset(sample.Clip);
            if (held.Bank.StartClip != null) Resources.UnloadAsset(held.Bank.StartClip);
            if (held.Bank.ShutdownClip != null) Resources.UnloadAsset(held.Bank.ShutdownClip);
            Resources.UnloadAsset(held.Bank);
        }

        /// <summary>
        /// This drops the counts only. Nothing is unloaded, and a later Release of a forgotten id
        /// does nothing.
        /// </summary>
        public static void Forget() => Loaded.Clear();
    }
}

/*
 * Keeps one temporary identity across restarts as a JSON record in PlayerPrefs: Save flattens it
 * into Record and writes at once, TryLoad rebuilds it from the key, and Clear deletes the key.
 * TryLoad checks neither expiry nor blankness; callers judge that with IsUsableAt.
 */
using System;
using UnityEngine;

namespace MimeLin.Client.Identity
{
    /// <summary>
    /// Keeps the temporary identity across app restarts: one JSON record under a fixed PlayerPrefs key.
    /// </summary>
    public sealed class PlayerPrefsTemporaryIdentityStore : ITemporaryIdentityStore
    {
        private const string Key = "mimelin.identity.temporary";

        /// <summary>
        /// JsonUtility serializes these public fields by name, so renaming one changes the stored
        /// JSON keys, and records saved earlier would load that field as its default.
        /// </summary>
        [Serializable]
        private sealed class Record
        {
            public string playerId;
            public string secret;
            public long createdAt;
            public long expiresAt;
            public int version;
        }

        public bool TryLoad(out TemporaryPlayerIdentity identity)
        {
            identity = null;
            string json = PlayerPrefs.GetString(Key, string.Empty);
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }

            Record record = JsonUtility.FromJson<Record>(json);
            identity = new TemporaryPlayerIdentity(record.playerId, record.secret, record.createdAt, record.expiresAt, record.version);
            return true;
        }

        public void Save(TemporaryPlayerIdentity identity)
        {
            var record = new Record
            {
                playerId = identity.PlayerId,
                secret = identity.Secret,
                createdAt = identity.CreatedAtUnixSeconds,
                expiresAt = identity.ExpiresAtUnixSeconds,
                version = identity.Version,
            };
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(record));
            // Writes to disk now rather than at quit, so a crash afterwards still keeps the
            // identity.
            PlayerPrefs.Save();
        }

        public void Clear()
        {
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
        }
    }
}

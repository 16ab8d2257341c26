namespace MimeLin.Client.Identity
{
    /// <summary>
    /// Persistence boundary for the temporary match/showcase identity.
    ///
    /// The runtime policy — generate, expire, restore, regenerate — lives in
    /// <see cref="TemporaryIdentityProvider"/>. A store only answers "is there something already?" and
    /// accepts "here is the new one". That split lets the policy be covered by deterministic tests and
    /// lets the shell swap the actual persistence mechanism without changing the policy.
    /// </summary>
    public interface ITemporaryIdentityStore
    {
        /// <summary>Attempts to read a previously saved identity. Returns false when there is nothing.</summary>
        bool TryLoad(out TemporaryPlayerIdentity identity);

        /// <summary>Persists the given identity, replacing any previously saved value.</summary>
        void Save(TemporaryPlayerIdentity identity);

        /// <summary>Forgets the saved identity, so a subsequent <c>TryLoad</c> finds nothing.</summary>
        void Clear();
    }
}

namespace MimeLin.Client.Identity
{
    /// <summary>
    /// Source of random entropy for identity generation.
    ///
    /// Keeping it behind one surface lets tests supply a deterministic source while the runtime
    /// policy (what to generate, when to expire, when to regenerate) stays plain code.
    /// </summary>
    public interface IIdentitySecretSource
    {
        /// <summary>
        /// Fills <paramref name="destination"/> with unpredictable entropy for the temporary
        /// session/showcase identity. The caller owns the buffer and governs its length.
        /// </summary>
        void Fill(byte[] destination);
    }
}

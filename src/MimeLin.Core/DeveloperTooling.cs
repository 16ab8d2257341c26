namespace MimeLin.Core
{
    using UnityEngine;

    /// <summary>
    /// Status and diagnostic tooling belongs to evaluation and development; it is not
    /// a product surface. The classifier is deliberately conservative: a platform is a product target
    /// unless Unity says it is mobile, so an unrecognised platform never loses information.
    /// </summary>
    public static class DeveloperTooling
    {
        /// <summary>
        /// True wherever a diagnostic surface may be built and drawn. Evaluated per call rather than cached.
        /// </summary>
        public static bool IsAvailable => !Application.isMobilePlatform;
    }
}

using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// The one place the project decides its frame rate.
    ///
    /// targetFrameRate is ignored while vSync is on, so vSync is switched off before the
    /// target is set. Mobile only: other platforms keep their own rate.
    /// </summary>
    public static class MobileFrameBudget
    {
        public const int TargetFrameRate = 60;

        /// <summary>
        /// Runs before the first scene loads, so that scene already uses the mobile rate.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Apply()
        {
            // Desktop and the editor keep their own vSync and frame rate untouched.
            if (!Application.isMobilePlatform)
            {
                return;
            }

            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = TargetFrameRate;
        }
    }
}

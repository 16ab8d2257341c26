/*
 * Maps a SurfaceKind to a fixed profile of grip and rolling-resistance multipliers plus paintable
 * and driveable flags. It does this by using the enum's integer value as an index into one static
 * table, and every accessor goes through Of.
 */
namespace MimeLin.Core
{
    /// <summary>
    /// What each surface does to a tire load: its grip and rolling
    /// resistance multipliers, and whether it can be painted and driven on.
    /// </summary>
    public static class SurfaceProfile
    {
        public const float GrassGripMultiplier = 0.6f;
        public const float KerbGripMultiplier = 0.9f;
        public const float KerbRollingResistanceMultiplier = 1.05f;
        public const float GrassRollingResistanceMultiplier = 1.1f;
        public const float DirtGripMultiplier = 0.45f;
        public const float DirtRollingResistanceMultiplier = 1.35f;

        public readonly struct Profile
        {
            public readonly float GripMultiplier;
            public readonly float RollingResistanceMultiplier;
            public readonly bool Paintable;
            public readonly bool Driveable;

            /// <summary>
            /// Values are stored as given; the constructor neither clamps nor checks them.
            /// </summary>
            public Profile(float gripMultiplier, float rollingResistanceMultiplier,
                bool paintable, bool driveable)
            {
                GripMultiplier = gripMultiplier;
                RollingResistanceMultiplier = rollingResistanceMultiplier;
                Paintable = paintable;
                Driveable = driveable;
            }

            /// <summary>
            /// Rolling resistance beyond the neutral multiplier of 1.
            /// </summary>
            public float ExtraRollingResistance => RollingResistanceMultiplier - 1f;
        }

        /// <summary>
        /// Entry order must follow the SurfaceKind values, since Of indexes by the cast value. The
        /// first entry is the only paintable one and the fourth the only one that cannot be driven
        /// on; the last entry doubles as the fallback.
        /// </summary>
        private static readonly Profile[] Table =
        {
            // grip, rolling, paintable, driveable
            new Profile(1.000f, 1.000f, true, true),
            new Profile(KerbGripMultiplier, KerbRollingResistanceMultiplier, false, true),
            new Profile(GrassGripMultiplier, GrassRollingResistanceMultiplier, false, true),
            new Profile(0.600f, 1.100f, false, false),
            new Profile(DirtGripMultiplier, DirtRollingResistanceMultiplier, false, true),
            new Profile(1.000f, 1.000f, false, true),
            new Profile(1.000f, 1.000f, false, true),
            new Profile(0.600f, 1.100f, false, true),
        };

        public static Profile Of(SurfaceKind surface)
        {
            var index = (int)surface;
            // A value outside the table, such as an undefined enum cast, gets the last entry: grip
            // 0.6, rolling 1.1, driveable but not paintable.
            if (index < 0 || index >= Table.Length)
            {
                return Table[Table.Length - 1];
            }

            return Table[index];
        }

        public static float GripMultiplier(SurfaceKind surface) => Of(surface).GripMultiplier;

        public static float RollingResistanceMultiplier(SurfaceKind surface) =>
            Of(surface).RollingResistanceMultiplier;

        /// <summary>
        /// Zero on neutral surfaces; dirt gives 1.35 − 1 = 0.35 and grass 0.1.
        /// </summary>
        public static float ExtraRollingResistance(SurfaceKind surface) =>
            Of(surface).ExtraRollingResistance;

        public static bool Paintable(SurfaceKind surface) => Of(surface).Paintable;

        public static bool Driveable(SurfaceKind surface) => Of(surface).Driveable;
    }
}

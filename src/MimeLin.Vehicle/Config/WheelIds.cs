namespace MimeLin.Vehicle.Config
{
    /// <summary>The four wheel indices the rest of the code refers back to.</summary>
    public enum WheelId
    {
        /// <summary>
        /// OtherSideOfAxle flips bit 0, so each axle's pair must be 0/1 and 2/3.
        /// </summary>
        FrontLeft = 0,
        FrontRight = 1,
        RearLeft = 2,
        RearRight = 3,
    }

    /// <summary>
    /// All is a shared mutable array; writing into it changes it for every caller.
    /// </summary>
    public static class WheelIds
    {
        /// <summary>All four wheels, in axle/side order: FL, FR, RL, RR.</summary>
        public static readonly WheelId[] All =
        {
            WheelId.FrontLeft,
            WheelId.FrontRight,
            WheelId.RearLeft,
            WheelId.RearRight,
        };

        /// <summary>
        /// Must equal All.Length.
        /// </summary>
        public const int Count = 4;

        /// <summary>True for FL/FR, false for RL/RR.</summary>
        public static bool IsFront(this WheelId id) =>
            id == WheelId.FrontLeft || id == WheelId.FrontRight;

        /// <summary>
        /// Anything not FL or FR counts as rear, including out-of-range casts.
        /// </summary>
        public static bool IsRear(this WheelId id) => !id.IsFront();

        /// <summary>FL↔FR, RL↔RR — the wheel across the axle from this one.</summary>
        public static WheelId OtherSideOfAxle(this WheelId id) =>
            (WheelId)((int)id ^ 1);

        /// <summary>True for FL/RL, false for FR/RR.</summary>
        public static bool IsLeft(this WheelId id) =>
            id == WheelId.FrontLeft || id == WheelId.RearLeft;

        /// <summary>Compact two-letter label for the debug overlay: FL, FR, RL, RR.</summary>
        public static string ShortLabel(this WheelId id) => id switch
        {
            WheelId.FrontLeft => "FL",
            WheelId.FrontRight => "FR",
            WheelId.RearLeft => "RL",
            _ => "RR",
        };
    }
}

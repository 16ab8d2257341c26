namespace MimeLin.Core
{
    using UnityEngine;

    /// <summary>
    /// Where each human's car spawns: the player at the west spawn (yawed 90°) and the opponent at the east
    /// spawn (yawed 270°). Public so the renderer spawns from here and code asserts the placement.
    /// </summary>
    public static class ArenaSpawn
    {
        /// <summary>
        /// Placement inset from the kerb, kept for marker geometry.
        /// </summary>
        public const float InsetFromKerbMeters = 4.5f;

        /// <summary>Signed distance of each spawn from the arena centre along X.</summary>
        public const float OffsetFromCentreMeters = 75.5f;

        /// <summary>
        /// X is -75.5 for the west spawn and +75.5 for the east spawn. Y and Z are zero, so both
        /// spawns sit on the ground at the centre's depth. Any side other than East is treated as
        /// west.
        /// </summary>
        public static Vector3 PositionOf(ArenaSpawnSide side) =>
            new Vector3(side == ArenaSpawnSide.East ? OffsetFromCentreMeters : -OffsetFromCentreMeters, 0f, 0f);

        /// <summary>
        /// A yaw of 90° turns forward to +X and 270° turns it to -X, so each car faces the arena
        /// centre and the other car.
        /// </summary>
        public static Quaternion RotationOf(ArenaSpawnSide side) =>
            Quaternion.Euler(0f, side == ArenaSpawnSide.East ? 270f : 90f, 0f);

        /// <summary>
        /// Which side a race team spawns at. Team 0, the player, sits west; every other team, the opponent, sits
        /// east.
        /// </summary>
        public static ArenaSpawnSide SideOf(int teamIndex) =>
            teamIndex == 0 ? ArenaSpawnSide.West : ArenaSpawnSide.East;

        /// <summary>
        /// Ground-plane footprint of a spawn marking.
        /// </summary>
        public static readonly Vector2 MarkingSizeMeters = new Vector2(4f, 8f);
    }
}

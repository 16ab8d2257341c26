/*
 * Maps a car id to reference front and rear tyre sizes, with a second table for competition
 * builds. Size stores the three integers of the usual section/aspect/rim notation and derives
 * width and radius in metres from them. Both lookups match the id exactly, so case and surrounding
 * spaces matter. An unknown id returns false with both sizes left at default.
 */
namespace MimeLin.Vehicle.Config
{
    /// <summary>
    /// Reference tyre sizes per car, front and rear.
    /// </summary>
    public static class VehicleTyreReferences
    {
        public readonly struct Size
        {
            public readonly int SectionMillimetres;
            public readonly int AspectPercent;
            public readonly int RimInches;

            public Size(int section, int aspect, int rim)
            {
                SectionMillimetres = section;
                AspectPercent = aspect;
                RimInches = rim;
            }

            /// <summary>
            /// Section millimetres to metres, e.g. 225 gives 0.225.
            /// </summary>
            public float Width => SectionMillimetres / 1000f;
            /// <summary>
            /// Rim diameter in millimetres plus two sidewalls (section × aspect / 100), halved and
            /// converted to metres. For 225/60R18: 18 × 25.4 = 457.2, plus 2 × 225 × 60 / 100 =
            /// 270, gives 727.2 mm across, and 727.2 / 2000 = 0.3636 m.
            /// </summary>
            public float Radius => (RimInches * 25.4f + 2f * SectionMillimetres * AspectPercent / 100f) / 2000f;

            /// <summary>
            /// Rebuilds the familiar label, e.g. "225/60R18".
            /// </summary>
            public override string ToString() =>
                SectionMillimetres + "/" + AspectPercent + "R" + RimInches;
        }

        public static bool TryGet(string id, out Size front, out Size rear)
        {
            // Out parameters must be set on every path, so a false return hands back all-zero
            // sizes whose Width and Radius are 0.
            front = default;
            rear = default;

            switch (id)
            {
                case "american":
                case "mustangrtr":
                    front = new Size(255, 40, 19);
                    rear = new Size(275, 40, 19);
                    return true;
                case "sedan":
                    // Chained assignment gives both axles the same size; Size is a struct, so each
                    // side holds its own value.
                    front = rear = new Size(225, 60, 18);
                    return true;
                case "roadster":
                    front = new Size(275, 35, 18);
                    rear = new Size(345, 30, 19);
                    return true;
                case "exotic":
                    front = new Size(235, 35, 19);
                    rear = new Size(295, 30, 19);
                    return true;
                case "s14":
                case "s15":
                    front = rear = new Size(205, 55, 16);
                    return true;
                case "jzx100":
                    front = new Size(205, 55, 16);
                    rear = new Size(225, 50, 16);
                    return true;
                case "gt86":
                case "brz":
                    front = rear = new Size(215, 45, 17);
                    return true;
                case "e46":
                    front = new Size(225, 45, 18);
                    rear = new Size(255, 40, 18);
                    return true;
                case "corollaim":
                    front = rear = new Size(225, 45, 17);
                    return true;
                case "grsupra":
                    front = new Size(255, 35, 19);
                    rear = new Size(275, 35, 19);
                    return true;
                case "ae86":
                case "mx5":
                    front = rear = new Size(185, 60, 14);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tyre sizes for the competition build of a car, where one exists.
        /// </summary>
        public static bool TryGetCompetition(string id, out Size front, out Size rear)
        {
            front = default;
            rear = default;

            // This table is narrower than TryGet: ids such as "sedan" or "ae86" return false here
            // even though TryGet knows them.
            switch (id)
            {
                case "s14":
                case "s15":
                case "jzx100":
                case "gt86":
                case "brz":
                case "corollaim":
                case "e46":
                    front = new Size(265, 35, 18);
                    rear = new Size(285, 35, 18);
                    return true;
                case "grsupra":
                    front = new Size(265, 35, 19);
                    rear = new Size(295, 30, 19);
                    return true;
                case "mustangrtr":
                    front = new Size(275, 35, 19);
                    rear = new Size(305, 30, 19);
                    return true;
                default:
                    return false;
            }
        }
    }
}

namespace MimeLin.Core
{
    using UnityEngine;

    /// <summary>
    /// Exact squared-distance transform (Felzenszwalb and Huttenlocher), instantiated here in two
    /// dimensions.
    ///
    /// Two properties of this algorithm are load-bearing. It is *exact* under the squared Euclidean metric,
    /// unlike a chamfer pass whose error grows with distance. And its cost does not depend on how much is
    /// painted, only on the grid.
    /// </summary>
    public static class EuclideanDistanceTransform
    {
        /// <summary>
        /// This sentinel marks cells not yet reached. It must stay far above any real squared
        /// distance on the grid.
        /// </summary>
        private const float Far = 1e10f;

        /// <summary>
        /// Euclidean distance from every cell to the nearest true cell. True cells start at zero and false cells
        /// at <see cref="Far"/>.
        /// </summary>
        public static float[] DistanceToMask(bool[] mask, int width, int height)
        {
            // The mask must hold at least width × height cells, stored row-major at y × width + x.
            float[] values = new float[width * height];
            for (int index = 0; index < values.Length; index++)
            {
                values[index] = mask[index] ? 0f : Far;
            }

            // One set of scratch buffers serves both passes, so each is sized for the longer
            // dimension. Boundary needs one extra slot for the sentinel after the last hull entry.
            int maxDimension = Mathf.Max(width, height);
            float[] column = new float[height];
            int[] hull = new int[maxDimension];
            float[] boundary = new float[maxDimension + 1];
            float[] output = new float[maxDimension];

            // The column pass leaves each cell's squared vertical distance to a true cell in its
            // column. The row pass then folds those in along X, giving the exact 2D squared
            // distance in O(width × height).
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    column[y] = values[(y * width) + x];
                }

                Transform1D(column, height, hull, boundary, output);

                for (int y = 0; y < height; y++)
                {
                    values[(y * width) + x] = column[y];
                }
            }

            float[] row = new float[width];
            for (int y = 0; y < height; y++)
            {
                int offset = y * width;
                for (int x = 0; x < width; x++)
                {
                    row[x] = values[offset + x];
                }

                Transform1D(row, width, hull, boundary, output);

                for (int x = 0; x < width; x++)
                {
                    values[offset + x] = row[x];
                }
            }

            // The square root comes only after both passes, because the row pass adds squared
            // offsets onto squared column distances.
            for (int index = 0; index < values.Length; index++)
            {
                values[index] = Mathf.Sqrt(values[index]);
            }

            return values;
        }

        /// <summary>
        /// Distance to the painted region, negative inside it: outside cells get the distance to the region,
        /// inside cells the negated distance to the nearest unpainted cell.
        /// </summary>
        public static float[] SignedDistanceToMask(bool[] mask, int width, int height)
        {
            bool[] complement = new bool[mask.Length];
            for (int index = 0; index < mask.Length; index++)
            {
                complement[index] = !mask[index];
            }

            // An inside cell measures to the nearest unpainted cell. A painted cell beside an
            // unpainted one therefore gets -1 while its neighbour gets 1, and no cell on the edge
            // is 0.
            float[] outside = DistanceToMask(mask, width, height);
            float[] inside = DistanceToMask(complement, width, height);

            float[] signed = new float[mask.Length];
            for (int index = 0; index < mask.Length; index++)
            {
                signed[index] = mask[index] ? -inside[index] : outside[index];
            }

            return signed;
        }

        /// <summary>
        /// Lower envelope of the parabolas rooted at the cells of one column or row, written back over it.
        /// </summary>
        private static void Transform1D(float[] values, int count, int[] hull, float[] boundary, float[] output)
        {
            // Hull holds the cells whose parabolas form the lower envelope. Boundary[k] is where
            // parabola hull[k] starts to be lowest.
            int rightmost = 0;
            hull[0] = 0;
            boundary[0] = float.NegativeInfinity;
            boundary[1] = float.PositiveInfinity;

            for (int q = 1; q < count; q++)
            {
                float crossing;
                while (true)
                {
                    int r = hull[rightmost];
                    // This is where the parabolas rooted at r and q meet. With values[0] = 0 and
                    // values[2] = 0 they meet at 1.
                    crossing = ((values[q] + (q * q)) - (values[r] + (r * r))) / (2f * (q - r));
                    if (crossing > boundary[rightmost])
                    {
                        break;
                    }

                    // The new parabola is already lower where the top one started, so the top one
                    // is hidden everywhere and is dropped.
                    rightmost--;
                    if (rightmost < 0)
                    {
                        rightmost = -1;
                        crossing = float.NegativeInfinity;
                        break;
                    }
                }

                rightmost++;
                hull[rightmost] = q;
                boundary[rightmost] = crossing;
                boundary[rightmost + 1] = float.PositiveInfinity;
            }

            rightmost = 0;
            for (int q = 0; q < count; q++)
            {
                // Sweeping left to right, each cell takes the parabola whose interval contains it,
                // and the pointer never moves back.
                while (boundary[rightmost + 1] < q)
                {
                    rightmost++;
                }

                int nearest = hull[rightmost];
                float delta = q - nearest;
                output[q] = (delta * delta) + values[nearest];
            }

            // Results go to a separate buffer first because the sweep still reads values[nearest]
            // for cells that may already have been passed.
            for (int index = 0; index < count; index++)
            {
                values[index] = output[index];
            }
        }
    }
}

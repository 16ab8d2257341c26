/*
 * A scale, rotation and translation map reference-image pixels to course metres. Apply goes from
 * pixels to metres and Inverse goes back the other way. Solve fits the three parameters to
 * weighted pixel/metre pairs given as ReferenceControlPoint.
 */
using UnityEngine;

namespace MimeLin.Core.Tracks
{
    /// <summary>
    /// The mapping between one reference image's pixels and a course's metres:
    /// scale, rotation and translation.
    /// </summary>
    public readonly struct SimilarityTransform
    {
        public readonly float MetresPerPixel;
        public readonly float RotationDegrees;
        /// <summary>Where pixel (0,0) lands, in course space, metres.</summary>
        public readonly Vector2 TranslationMetres;

        /// <summary>All fields stated; <see cref="Identity"/> spells out its fields the same way.</summary>
        public SimilarityTransform(float metresPerPixel, float rotationDegrees, Vector2 translationMetres)
        {
            MetresPerPixel = metresPerPixel;
            RotationDegrees = rotationDegrees;
            TranslationMetres = translationMetres;
        }

        public static SimilarityTransform Identity => new SimilarityTransform(1f, 0f, Vector2.zero);

        /// <summary>Image pixel to course metres.</summary>
        public Vector2 Apply(Vector2 pixel)
        {
            // Apply rotates the pixel about the origin, then scales it, then translates it. For
            // example, with 2 m/px, 90° and a translation of (10,0), pixel (1,0) maps to (10,2).
            float rotation = RotationDegrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rotation);
            float sin = Mathf.Sin(rotation);
            return new Vector2(
                (MetresPerPixel * ((pixel.x * cos) - (pixel.y * sin))) + TranslationMetres.x,
                (MetresPerPixel * ((pixel.x * sin) + (pixel.y * cos))) + TranslationMetres.y);
        }

        /// <summary>Course metres back to image pixels.</summary>
        public Vector2 Inverse(Vector2 metres)
        {
            // A non-positive scale cannot be divided out, so every point maps to the origin.
            if (MetresPerPixel <= 0f)
            {
                return Vector2.zero;
            }
            float rotation = -RotationDegrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rotation);
            float sin = Mathf.Sin(rotation);
            // This undoes Apply step by step in reverse: it removes the translation, divides out
            // the scale, then rotates by the negated angle.
            Vector2 unscaled = (metres - TranslationMetres) / MetresPerPixel;
            return new Vector2(
                (unscaled.x * cos) - (unscaled.y * sin),
                (unscaled.x * sin) + (unscaled.y * cos));
        }

        /// <summary>
        /// Confidence-weighted similarity fit: Procrustes with a free scale, so a point with
        /// higher confidence counts for more.
        /// </summary>
        public static SimilarityTransform Solve(System.Collections.Generic.IReadOnlyList<ReferenceControlPoint> points)
        {
            // A single point cannot fix both rotation and scale, so fewer than two points give the
            // identity.
            if (points == null || points.Count < 2)
            {
                return Identity;
            }
            float total = 0f;
            Vector2 pixelCentroid = Vector2.zero;
            Vector2 metreCentroid = Vector2.zero;
            foreach (var point in points)
            {
                // Confidence is floored at a tiny positive weight. Zero or negative confidences
                // still count slightly, and the total used for the centroids is never zero.
                float weight = Mathf.Max(0.0001f, point.Confidence);
                total += weight;
                pixelCentroid += point.Pixel * weight;
                metreCentroid += point.TrackMetres * weight;
            }
            pixelCentroid /= total;
            metreCentroid /= total;

            float a = 0f;
            float b = 0f;
            float denominator = 0f;
            foreach (var point in points)
            {
                float weight = Mathf.Max(0.0001f, point.Confidence);
                Vector2 p = point.Pixel - pixelCentroid;
                Vector2 q = point.TrackMetres - metreCentroid;
                // a sums the weighted dot products and b the weighted cross products of the
                // centred pairs. atan2(b,a) is the best-fit angle, and the length of (a,b) divided
                // by the weighted spread of the pixels is the scale. For example, pixels (0,0) and
                // (1,0) matched to metres (0,0) and (0,2) give a=0, b=1 and denominator 0.5, so
                // the fit is 90° at 2 m/px.
                a += weight * ((p.x * q.x) + (p.y * q.y));
                b += weight * ((p.x * q.y) - (p.y * q.x));
                denominator += weight * p.sqrMagnitude;
            }
            if (denominator <= 1e-9f)
            {
                // When all pixels sit at one spot, no scale or rotation can be measured, so only
                // the centroid offset is kept.
                return new SimilarityTransform(1f, 0f, metreCentroid - pixelCentroid);
            }
            float angle = Mathf.Atan2(b, a);
            float scale = Mathf.Sqrt((a * a) + (b * b)) / denominator;
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            var rotated = new Vector2(
                scale * ((pixelCentroid.x * cos) - (pixelCentroid.y * sin)),
                scale * ((pixelCentroid.x * sin) + (pixelCentroid.y * cos)));
            // The translation is chosen so that Apply maps the pixel centroid exactly onto the
            // metre centroid; in the example above it comes out as (0,0).
            return new SimilarityTransform(scale, angle * Mathf.Rad2Deg, metreCentroid - rotated);
        }

        public override string ToString()
        {
            return $"{MetresPerPixel:F4} m/px, {RotationDegrees:F2}°, " +
                $"({TranslationMetres.x:F2}, {TranslationMetres.y:F2}) m";
        }
    }

    /// <summary>
    /// One pixel-to-metre correspondence that Solve fits. Confidence is its weight, and Solve does
    /// not read Note.
    /// </summary>
    public sealed class ReferenceControlPoint
    {
        public Vector2 Pixel = Vector2.zero;
        public Vector2 TrackMetres = Vector2.zero;
        public float Confidence = 1f;
        public string Note = "";
    }
}

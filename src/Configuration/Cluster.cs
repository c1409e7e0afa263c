/*
 * Holds one detected group of scan points: its mean position, point count, bounding-box diagonal
 * and the first and last scan step indices it spans.
 */
using System.Text.Json.Serialization;
using LaserTrack.Processing;

namespace Configuration
{
    public sealed class Cluster
    {
        public Vec2 Centroid;        // centroid
        /// <summary>
        /// ClusterDetector fills this with the same value as Centroid.
        /// </summary>
        public Vec2 MeanPoint;       // centroid on the stage
        public int PointCount;
        /// <summary>
        /// Diagonal of the points' axis-aligned bounding box.
        /// </summary>
        public double Diameter;
        public int FirstIndex;
        public int LastIndex;
        public int SensorIndex;
        public int SensorMask;
    }
}

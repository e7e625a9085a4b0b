/*
 * Supplies an equality comparer that matches recheck die points by X and Y alone, and a Euclidean
 * distance helper.
 */
using System;
using System.Collections.Generic;

namespace GALVAVO
{
    public class RecheckPtComparer : IEqualityComparer<JM1Params.RecheckDiePoint>
    {
        public bool Equals(JM1Params.RecheckDiePoint x, JM1Params.RecheckDiePoint y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return x.X == y.X && x.Y == y.Y;
        }

        public int GetHashCode(JM1Params.RecheckDiePoint obj)
        {
            // Mixes X and then Y with the 17 and 23 multiply-add, so points that Equals matches
            // always hash alike.
            int hash = 17;
            hash = hash * 23 + obj.X.GetHashCode();
            hash = hash * 23 + obj.Y.GetHashCode();
            return hash;
        }
    }
    /// <summary>
    /// DistancePp returns sqrt(dx²+dy²); for (0,0) and (3,4) it gives 5.
    /// </summary>
    public static class JM1Tool
    {
        /// <summary>
        /// 求两点之间距离
        /// </summary>
        /// <param name="x1">点x坐标</param>
        /// <param name="y1">点y坐标</param>
        /// <param name="x2">点x坐标</param>
        /// <param name="y2">点y坐标</param>
        /// <returns>距离</returns>
        public static double DistancePp(double x1, double y1, double x2, double y2) => Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
    }
}

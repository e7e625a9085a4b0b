/*
 * Plain data holders for the vision recheck: a per-image row/column with two die points and their
 * X/Y offsets, a pad center with a success flag, and a die center with an angle, grid indices and
 * a straight-line distance helper.
 */
using System;

namespace GALVAVO.JM1Params
{
    /// <summary>
    /// 每张图xy偏差
    /// </summary>
    public class MapMatchResult
    {
        public int Row { get; set; }
        public int Col { get; set; }
        public RecheckDiePoint MapPoint { get; set; }
        public RecheckDiePoint CurPoint { get; set; }
        public double XOffset { get; set; }
        public double YOffset { get; set; }
    }

    /// <summary>
    /// 粗定位Pad中心的坐标
    /// </summary>
    public class WaferPoint
    {
        private double x;
        private double y;
        private bool state;
        public double X { get { return x; } set { x = value; } }
        public double Y { get { return y; } set { y = value; } }
        public bool State { get { return state; } set { state = value; } }

        public WaferPoint() { }
        public WaferPoint(double x, double y, bool state)
        {
            this.X = x;
            this.Y = y;
            this.State = state;
        }
    }
    /// <summary>
    /// 复检后的Die中心坐标
    /// </summary>
    public class RecheckDiePoint
    {
        private double x;
        private double y;
        private bool state;
        private double angle;
        //当前die在整个map点位中所占的行列索引
        public int rowIndex;
        /// <summary>
        /// rowIndex and colIndex are public fields that no constructor sets, so they stay 0 unless
        /// assigned directly.
        /// </summary>
        public int colIndex;
        public double X { get { return x; } set { x = value; } }
        public double Y { get { return y; } set { y = value; } }
        public bool State { get { return state; } set { state = value; } }
        public double Angle { get { return angle; } set { angle = value; } }
        /// <summary>
        /// A default-constructed point has State false and X, Y and Angle at zero; VisionRecheck
        /// uses it as the placeholder for grid cells that got no detected die.
        /// </summary>
        public RecheckDiePoint() { }
        public RecheckDiePoint(double x,double y,bool state,double angle)
        {
            this.X = x;
            this.Y = y;
            this.State = state;
            this.Angle = angle;
        }
        /// <summary>
        /// Euclidean distance in the same units as X and Y, e.g. (0,0) to (3,4) gives 5; other must
        /// not be null.
        /// </summary>
        public double DistanceTo(RecheckDiePoint other)
        {
            double dx = this.X - other.X;
            double dy = this.Y - other.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}

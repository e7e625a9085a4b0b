/*
 * Buckets RecheckDiePoint objects into a uniform numRows × numCols grid over the rectangle from
 * (minX, minY) to (maxX, maxY), so area lookups scan only the cells an area touches. The
 * constructor files each point by flooring its offset over the cell size, and off-grid points go
 * to a separate list that only GetAllPoints and GetPointsOutsideGrid return. Region queries turn a
 * rectangle into a cell-index range and then test exact coordinates. The AndDelete queries remove
 * what they return, handing out a region's points one per call, and RemoveDuplicatePoints merges
 * points within a tolerance into their mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace GALVAVO.JM1Params
{
    public class Grid
    {
        private readonly int numRows;
        private readonly int numCols;
        private readonly double minX;
        private readonly double minY;
        private readonly double maxX;
        private readonly double maxY;
        private readonly double cellWidth;
        private readonly double cellHeight;
        /// <summary>
        /// Indexed [row, column], with the row taken from Y and the column from X. Each list keeps
        /// insertion order, which decides which point the First queries return.
        /// </summary>
        private readonly List<RecheckDiePoint>[,] cells;
        /// <summary>
        /// Filled only by the constructor: AddPoint throws for off-grid points rather than adding
        /// them here, and no removal method touches this list.
        /// </summary>
        private readonly List<RecheckDiePoint> outsidePoints;

        private Grid() { }

        public Grid(double minX, double minY, double maxX, double maxY, int numRows, int numCols, List<RecheckDiePoint> points)
        {
            this.minX = minX;
            this.minY = minY;
            this.maxX = maxX;
            this.maxY = maxY;
            this.numRows = numRows;
            this.numCols = numCols;
            // Precondition: maxX > minX, maxY > minY and both counts positive. Example: minX 0,
            // maxX 100 and numCols 4 give cellWidth 25, so a point at X = 60 files in column
            // floor(60 / 25) = 2.
            this.cellWidth = (maxX - minX) / numCols;
            this.cellHeight = (maxY - minY) / numRows;
            this.cells = new List<RecheckDiePoint>[numRows, numCols];

            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    this.cells[i, j] = new List<RecheckDiePoint>();
                }
            }

            this.outsidePoints = new List<RecheckDiePoint>();
            foreach (var point in points)
            {
                // Floor rather than a cast keeps points just below minY or minX out of the grid,
                // because a ratio of -0.4 floors to -1 and fails the range test. The upper edge is
                // exclusive: X = maxX gives column numCols, so that point goes to outsidePoints.
                var rowIndex = (int)Math.Floor((point.Y - minY) / cellHeight);
                var colIndex = (int)Math.Floor((point.X - minX) / cellWidth);
                if (rowIndex >= 0 && rowIndex < numRows && colIndex >= 0 && colIndex < numCols)
                {
                    cells[rowIndex, colIndex].Add(point);
                }
                else
                {
                    this.outsidePoints.Add(point);
                }
            }
        }

        /// <summary>
        /// Truncates instead of flooring, so a y up to one cell below minY yields row 0 here even
        /// though the constructor filed such a point outside. A y equal to maxY yields numRows and
        /// throws.
        /// </summary>
        public int GetRowIndex(double y)
        {
            var index = (int)((y - minY) / cellHeight);
            if (index < 0 || index >= numRows)
            {
                throw new ArgumentOutOfRangeException("y", "The value of y is out of range for this grid.");
            }
            return index;
        }

        public int GetColumnIndex(double x)
        {
            var index = (int)((x - minX) / cellWidth);
            if (index < 0 || index >= numCols)
            {
                throw new ArgumentOutOfRangeException("x", "The value of x is out of range for this grid.");
            }
            return index;
        }

        /// <summary>
        /// Returns the cell's own list, not a copy, so a caller's Add or Remove on it changes the
        /// grid directly. GetPointsOutsideGrid, by contrast, hands out a copy.
        /// </summary>
        public List<RecheckDiePoint> GetPointsAt(int row, int col)
        {
            if (row < 0 || row >= numRows || col < 0 || col >= numCols)
            {
                throw new ArgumentOutOfRangeException("Invalid row or column index");
            }

            return cells[row, col];
        }

        public List<RecheckDiePoint> GetPointsOutsideGrid()
        {
            return new List<RecheckDiePoint>(outsidePoints);
        }

        /// <summary>
        /// Unlike the constructor, an off-grid point raises ArgumentOutOfRangeException here
        /// instead of joining outsidePoints.
        /// </summary>
        public void AddPoint(RecheckDiePoint point)
        {
            var rowIndex = (int)Math.Floor((point.Y - minY) / cellHeight);
            var colIndex = (int)Math.Floor((point.X - minX) / cellWidth);
            if (rowIndex >= 0 && rowIndex < numRows && colIndex >= 0 && colIndex < numCols)
            {
                cells[rowIndex, colIndex].Add(point);
            }
            else
            {
                throw new ArgumentOutOfRangeException("point is outside the grid");
            }
        }

        /// <summary>
        /// Order is row-major over the cells, each cell in insertion order, with outside points
        /// last.
        /// </summary>
        public List<RecheckDiePoint> GetAllPoints()
        {
            var allPoints = new List<RecheckDiePoint>();

            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    allPoints.AddRange(cells[i, j]);
                }
            }
            allPoints.AddRange(outsidePoints);
            return allPoints;
        }

        /// <summary>
        /// Converts the rectangle to a block of cells and then checks exact bounds, which are
        /// inclusive on all four sides. Example with cellWidth 25 and minX 0: xMin 30 and xMax 70
        /// scan columns 1 to 2, and a point at X 72 in column 2 is rejected by the exact test.
        /// Points in outsidePoints are never returned.
        /// </summary>
        public List<RecheckDiePoint> GetPointsInRegion(double xMin, double yMin, double xMax, double yMax)
        {
            var points = new List<RecheckDiePoint>();

            var minRowIndex = (int)Math.Floor((yMin - minY) / cellHeight);
            var maxRowIndex = (int)Math.Floor((yMax - minY) / cellHeight);

            var minColIndex = (int)Math.Floor((xMin - minX) / cellWidth);
            var maxColIndex = (int)Math.Floor((xMax - minX) / cellWidth);


            // 区域超出网格下限时只查网格内的格子
            for (int i = Math.Max(minRowIndex, 0); i <= maxRowIndex && i < numRows; i++)
            {
                for (int j = Math.Max(minColIndex, 0); j <= maxColIndex && j < numCols; j++)
                {
                    var cell = cells[i, j];
                    foreach (var point in cell)
                    {
                        if (point.X >= xMin && point.X <= xMax && point.Y >= yMin && point.Y <= yMax)
                        {
                            points.Add(point);
                        }
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Same scan as GetPointsInRegion but stops at the first match, giving a list of zero or
        /// one point. The first match is taken in row, then column, then insertion order.
        /// </summary>
        public List<RecheckDiePoint> GetPointsInRegionFirst(double xMin, double yMin, double xMax, double yMax)
        {
            var points = new List<RecheckDiePoint>();

            int minRowIndex = (int)Math.Floor((yMin - minY) / cellHeight);
            int maxRowIndex = (int)Math.Floor((yMax - minY) / cellHeight);
            int minColIndex = (int)Math.Floor((xMin - minX) / cellWidth);
            int maxColIndex = (int)Math.Floor((xMax - minX) / cellWidth);


            // 区域超出网格下限时只查网格内的格子
            for (int i = Math.Max(minRowIndex, 0); i <= maxRowIndex && i < numRows; i++)
            {
                for (int j = Math.Max(minColIndex, 0); j <= maxColIndex && j < numCols; j++)
                {
                    var cell = cells[i, j];
                    foreach (var point in cell)
                    {
                        if (point.X >= xMin && point.X <= xMax && point.Y >= yMin && point.Y <= yMax)
                        {
                            points.Add(point);
                            return points;
                        }
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Returns a point at (0, 0) with State false when nothing matches, so callers must check
        /// State rather than coordinates. On a match the stored object itself is removed from its
        /// cell and returned, so the next call with the same region yields the next point.
        /// </summary>
        public RecheckDiePoint GetPointsInRegionFirstAndDelete(double xMin, double yMin, double xMax, double yMax)
        {
            RecheckDiePoint pt = new RecheckDiePoint(0, 0, false, 0);
            var minRowIndex = (int)Math.Floor((yMin - minY) / cellHeight);
            var maxRowIndex = (int)Math.Floor((yMax - minY) / cellHeight);

            var minColIndex = (int)Math.Floor((xMin - minX) / cellWidth);
            var maxColIndex = (int)Math.Floor((xMax - minX) / cellWidth);

            // Unlike GetPointsInRegion, a rectangle starting below the grid origin is not clamped:
            // the method logs and returns the not-found point without searching.
            if (minRowIndex < 0 || minColIndex < 0)
            {
                ErrorLog.Instance.WriteErrorLog("工作区域大小设置有误，排序无法进行");
                return pt;
            }

            // GenWaferTotal 的两个任务共用同一个网格：查找并删除须逐个进行
            lock (cells)
            for (int i = minRowIndex; i <= maxRowIndex && i < numRows; i++)
            {
                for (int j = minColIndex; j <= maxColIndex && j < numCols; j++)
                {
                    // Returning right after RemoveAt means the index shift caused by the removal
                    // never reaches this loop.
                    for (int z = 0; z < cells[i, j].Count; z++)
                    {
                        var point = cells[i, j][z];
                        if (point.X >= xMin && point.X <= xMax && point.Y >= yMin && point.Y <= yMax)
                        {
                            pt = new RecheckDiePoint(point.X, point.Y, true, point.Angle);
                            cells[i, j].RemoveAt(z);
                            return point;
                        }
                    }
                }
            }

            return pt;
        }

        /// <summary>
        /// Same search-and-remove as GetPointsInRegionFirstAndDelete, with the same not-found
        /// result and origin check, but without taking the lock on cells.
        /// </summary>
        public RecheckDiePoint GetPointsInRegionFirstAndDeleteForOffset(double xMin, double yMin, double xMax, double yMax)
        {
            RecheckDiePoint pt = new RecheckDiePoint(0, 0, false, 0);
            var minRowIndex = (int)Math.Floor((yMin - minY) / cellHeight);
            var maxRowIndex = (int)Math.Floor((yMax - minY) / cellHeight);

            var minColIndex = (int)Math.Floor((xMin - minX) / cellWidth);
            var maxColIndex = (int)Math.Floor((xMax - minX) / cellWidth);

            if (minRowIndex < 0 || minColIndex < 0)
            {
                ErrorLog.Instance.WriteErrorLog("工作区域大小设置有误，排序无法进行");
                return pt;
            }

            for (int i = minRowIndex; i <= maxRowIndex && i < numRows; i++)
            {
                for (int j = minColIndex; j <= maxColIndex && j < numCols; j++)
                {
                    for (int z = 0; z < cells[i, j].Count; z++)
                    {
                        var point = cells[i, j][z];
                        if (point.X >= xMin && point.X <= xMax && point.Y >= yMin && point.Y <= yMax)
                        {
                            pt = new RecheckDiePoint(point.X, point.Y, true, point.Angle);
                            pt.rowIndex = point.rowIndex; pt.colIndex = point.colIndex;
                            cells[i, j].RemoveAt(z);
                            return point;
                        }
                    }
                }
            }

            return pt;
        }

        /// <summary>
        /// Same search and not-found result as the AndDelete queries, but the grid is left
        /// unchanged, so repeated calls with one region keep returning the same point.
        /// </summary>
        public RecheckDiePoint GetPointsInRegionFirstPt(double xMin, double yMin, double xMax, double yMax)
        {
            RecheckDiePoint pt = new RecheckDiePoint(0, 0, false, 0);
            var minRowIndex = (int)Math.Floor((yMin - minY) / cellHeight);
            var maxRowIndex = (int)Math.Floor((yMax - minY) / cellHeight);

            var minColIndex = (int)Math.Floor((xMin - minX) / cellWidth);
            var maxColIndex = (int)Math.Floor((xMax - minX) / cellWidth);

            if (minRowIndex < 0 || minColIndex < 0)
            {
                ErrorLog.Instance.WriteErrorLog("工作区域大小设置有误，排序无法进行");
                return pt;
            }

            for (int i = minRowIndex; i <= maxRowIndex && i < numRows; i++)
            {
                for (int j = minColIndex; j <= maxColIndex && j < numCols; j++)
                {
                    for (int z = 0; z < cells[i, j].Count; z++)
                    {
                        var point = cells[i, j][z];
                        if (point.X >= xMin && point.X <= xMax && point.Y >= yMin && point.Y <= yMax)
                        {
                            pt = new RecheckDiePoint(point.X, point.Y, true, point.Angle);
                            return point;
                        }
                    }
                }
            }

            return pt;
        }

        /// <summary>
        /// Finds the cell from the point's current coordinates, so a point whose X or Y changed
        /// after filing is looked for in the wrong cell and nothing is removed. List.Remove drops
        /// only the first element equal to the point.
        /// </summary>
        public void RemovePoint(RecheckDiePoint point)
        {
            var rowIndex = (int)Math.Floor((point.Y - minY) / cellHeight);
            var colIndex = (int)Math.Floor((point.X - minX) / cellWidth);

            if (rowIndex >= 0 && rowIndex < numRows && colIndex >= 0 && colIndex < numCols)
            {
                cells[rowIndex, colIndex].Remove(point);
            }
            else
            {
                // An off-grid point only produces a console message, and outsidePoints is not
                // changed.
                Console.WriteLine($"Point ({point.X}, {point.Y}) is outside the grid");
            }
        }

        /// <summary>
        /// Takes the cell explicitly, so it can remove a point whose coordinates no longer match
        /// the cell it was filed in.
        /// </summary>
        public void RemovePoint(RecheckDiePoint point, int row, int col)
        {
            if (row < 0 || row >= numRows || col < 0 || col >= numCols)
            {
                throw new ArgumentOutOfRangeException("Invalid row or column index");
            }

            cells[row, col].Remove(point);
        }

        /// <summary>
        /// Scans the point's own cell and its eight neighbours, so it finds every point within
        /// tolerance only when tolerance is no larger than cellWidth and cellHeight. GetRowIndex
        /// and GetColumnIndex throw if the point lies off the grid.
        /// </summary>
        private List<RecheckDiePoint> GetNeighbors(RecheckDiePoint point, double tolerance)
        {
            var neighbors = new List<RecheckDiePoint>();

            var rowIndex = GetRowIndex(point.Y);
            var colIndex = GetColumnIndex(point.X);

            for (int i = rowIndex - 1; i <= rowIndex + 1; i++)
            {
                for (int j = colIndex - 1; j <= colIndex + 1; j++)
                {
                    if (i >= 0 && i < numRows && j >= 0 && j < numCols)
                    {
                        var cell = cells[i, j];
                        foreach (var p in cell)
                        {
                            // The != test skips the point itself.
                            if (point != p && point.DistanceTo(p) <= tolerance)
                            {
                                neighbors.Add(p);
                            }
                        }
                    }
                }
            }

            return neighbors;
        }

        /// <summary>
        /// Visits cells row by row. Each point with neighbours within tolerance absorbs them,
        /// taking the mean of the group's X, Y and Angle, and the neighbours are removed from the
        /// grid. Example: (10, 10, angle 0) merged with (12, 14, angle 2) becomes (11, 12, angle
        /// 1). Afterwards it returns every point left in the cells; outside points are neither
        /// merged nor returned.
        /// </summary>
        public List<RecheckDiePoint> RemoveDuplicatePoints(double tolerance)
        {
            var duplicates = new Dictionary<RecheckDiePoint, List<RecheckDiePoint>>();
            List<RecheckDiePoint> pts = new List<RecheckDiePoint>();

            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    var cell = cells[i, j];
                    for (int z = 0; z < cell.Count(); z++)
                    {
                        List<RecheckDiePoint> neighbors = GetNeighbors(cell[z], tolerance);
                        // Contains drops repeats so each neighbour counts once in the average.
                        List<RecheckDiePoint> DuplicatesEx = new List<RecheckDiePoint>();
                        foreach (var neighbor in neighbors)
                        {
                            if (!DuplicatesEx.Contains(neighbor))
                            {
                                DuplicatesEx.Add(neighbor);
                            }
                        }
                        if (DuplicatesEx.Count > 0)
                        {
                            DuplicatesEx.Add(cell[z]);
                            duplicates[cell[z]] = DuplicatesEx;

                            //更新表示重复的点对象
                            RecheckDiePoint ptPNew = new RecheckDiePoint(0, 0, true, 0);
                            foreach (var ptTemp in DuplicatesEx)
                            {
                                ptPNew.X += ptTemp.X;
                                ptPNew.Y += ptTemp.Y;
                                ptPNew.Angle += ptTemp.Angle;
                                ptPNew.State = true;
                            }
                            // The divisor is at least 2: one neighbour plus the point itself.
                            ptPNew.X = ptPNew.X / DuplicatesEx.Count;
                            ptPNew.Y = ptPNew.Y / DuplicatesEx.Count;
                            ptPNew.Angle = ptPNew.Angle / DuplicatesEx.Count;

                            foreach (var duplicate in DuplicatesEx)
                            {
                                if (duplicate != cell[z])
                                {
                                    // FindIndex is -1 when the duplicate sits in another cell,
                                    // which is also less than z, so this branch catches that case
                                    // and only removes it.
                                    if (cell.FindIndex(x => x == duplicate) < z)
                                    {
                                        if (cell.FindIndex(x => x == duplicate) == -1)
                                        {
                                            RemovePoint(duplicate);
                                        }
                                        else
                                        {
                                            // Removing a duplicate from earlier in the same cell
                                            // shifts the current point down one place, so z
                                            // follows it. Example: cell [A, B, C] at z = 2 merging
                                            // A leaves [B, C], with C now at z = 1.
                                            z = z - 1;
                                            RemovePoint(duplicate);
                                        }
                                    }
                                    else
                                    {
                                        // Removing a duplicate from after position z leaves the
                                        // current point's index unchanged.
                                        RemovePoint(duplicate);
                                    }
                                }
                            }
                            // Writes the mean into the stored object in place, so any other
                            // reference to it sees the merged coordinates.
                            cell[z].X = ptPNew.X;
                            cell[z].Y = ptPNew.Y;
                            cell[z].Angle = ptPNew.Angle;
                            //合并后的点落到别的格子时移过去，按坐标的查找与删除才能找到它
                            var merged = cell[z];
                            if (GetRowIndex(merged.Y) != i || GetColumnIndex(merged.X) != j)
                            {
                                // The z-- makes the loop's z++ land on the element that slid into
                                // this slot. A point moved to a cell not yet visited is examined
                                // again there.
                                cell.RemoveAt(z--);
                                AddPoint(merged);
                            }
                        }
                    }
                }
            }
            //更新对象
            for (int i = 0; i < numRows; i++)
            {
                for (int j = 0; j < numCols; j++)
                {
                    pts.AddRange(cells[i, j]);
                }
            }
            return pts;
        }
    }
}

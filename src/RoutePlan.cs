/*
 * Orders measurement points into a travel sequence that visits each point once. DoRoutePlan first
 * groups nearly contiguous points on the same Y into runs (RoutePlanPt), then GridPlanner lays a
 * 5x5 grid over their bounding box, assigns each run to a cell and merges cells that a run
 * crosses. Regions are then visited greedily by nearest average point, and inside each region
 * PlanRoute does a nearest-neighbour walk that can enter a run from either end. The exit point of
 * one region picks the entry point of the next, and the final point count is checked against the
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.SemiParams;

namespace GALVAVO
{
    /// <summary>
    /// A unit of travel: one isolated point, or a run of points meant to be traversed in order from
    /// one end to the other.
    /// </summary>
    public class RoutePlanPt
    {
        /// <summary>
        /// 是否是列表
        /// </summary>
        public bool IsList { get; set; }
        /// <summary>
        /// 点列表
        /// </summary>
        public List<Point> Points { get; set; }
        /// <summary>
        /// 最左侧点
        /// </summary>
        public Point LeftPoint => Points?.FirstOrDefault();
        /// <summary>
        /// 最右侧点
        /// </summary>
        public Point RightPoint => Points?.LastOrDefault();
        /// <summary>
        /// IsList is fixed from the count given here and is not recomputed if Points is later
        /// replaced; a null list throws on points.Count.
        /// </summary>
        public RoutePlanPt(List<Point> points)
        {
            Points = points;
            // Only two or more points make a run; a single point stays a plain stop.
            IsList = points.Count > 1;
        }
    }

    /// <summary>
    /// Treats two points as equal when their X and Y match exactly, regardless of object identity,
    /// so a HashSet built with it can track points by coordinates.
    /// </summary>
    public class PointComparer : IEqualityComparer<Point>
    {
        public bool Equals(Point x, Point y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.X == y.X && x.Y == y.Y;
        }
        /// <summary>
        /// Combines the X and Y hashes with the usual 17/23 multiply-add so equal coordinates
        /// always give equal hashes, matching Equals.
        /// </summary>
        public int GetHashCode(Point obj)
        {
            // unchecked lets the multiply-add wrap around on overflow instead of throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + obj.X.GetHashCode();
                hash = hash * 23 + obj.Y.GetHashCode();
                return hash;
            }
        }
    }

    /// <summary>
    /// An axis-aligned rectangle given by centre and size, plus the route units assigned to it.
    /// </summary>
    public class Region
    {
        /// <summary>
        /// 中心点坐标
        /// </summary>
        public Point Center { get; set; }
        /// <summary>
        /// 区域大小, X方向上的区域宽度
        /// </summary>
        public double Width { get; set; }
        /// <summary>
        /// 区域大小，Y方向上的区域高度
        /// </summary>
        public double Height { get; set; }
        /// <summary>
        /// 区域内拥有点的所有点
        /// </summary>
        public List<RoutePlanPt> Points { get; set; }

        /// <summary>
        /// Starts with an empty unit list so grid cells can be created first and filled later.
        /// </summary>
        public Region()
        {
            Points = new List<RoutePlanPt>();
        }

        /// <summary>
        /// 判断点是否在规划区内
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public bool IsPointInside(Point point)
        {
            // All four edges are inclusive, so a point lying exactly on a shared edge counts as
            // inside both neighbouring rectangles.
            return point.X >= Center.X - Width / 2 && point.X <= Center.X + Width / 2 &&
                   point.Y >= Center.Y - Height / 2 && point.Y <= Center.Y + Height / 2;
        }

        /// <summary>
        /// 计算规划区的中心点
        /// </summary>
        /// <returns></returns>
        public Point CalculateAveragePoint()
        {
            // Requires at least one actual point: a region with no units, or whose units all hold
            // empty lists, throws rather than dividing by zero.
            if (!Points.Any() || Points.All(rp => !rp.Points.Any()))
            {
                throw new InvalidOperationException("No points in region to calculate average.");
            }

            double sumX = 0, sumY = 0;
            int count = 0; // 用于统计总点数

            // Every point of every unit is weighted equally, so a long run pulls the average
            // towards itself; e.g. a run at X 0,5,10,15 plus a single at 30, all on Y 10, gives
            // (60/5, 10) = (12, 10).
            foreach (var routePoint in Points)
            {
                // 累加每个点的 X 和 Y 值
                foreach (var point in routePoint.Points)
                {
                    sumX += point.X;
                    sumY += point.Y;
                    count++; // 遍历一个点，计数加一
                }
            }

            // 计算平均值
            Point averagePoint = new Point(sumX / count, sumY / count);
            return averagePoint;
        }

    }

    /// <summary>
    /// Built once per planning call from the processed units; all the work happens in the
    /// constructor and the result is read back with GetProcessedRegions or GetNonEmptyRegions.
    /// </summary>
    public class GridPlanner
    {
        /// <summary>
        /// Bounding box of all input points, widened by the margin, and shared by the grid set-up
        /// that follows.
        /// </summary>
        private double minX, minY, maxX, maxY;

        /// <summary>
        /// 将大矩形分区为nums*nums个小矩形
        /// </summary>
        private double cellNums ;

        /// <summary>
        /// 分块区域集合
        /// </summary>
        private List<Region> regions = new List<Region>();

        /// <summary>
        /// The steps must run in this order: the box feeds the cell sizes, cells must exist before
        /// units are assigned, and merging reads the assigned units.
        /// </summary>
        public GridPlanner(List<RoutePlanPt> routePlanPts)
        {
            //每次预处理都是一个新的开始
            regions = new List<Region>();
            // 计算总区域的最小边界矩形
            CalculateBoundingRectangle(routePlanPts);
            // 初始化分割区域
            InitializeRegions(5);
            // 将起点和规划点分配到合适的区域
            AssignPointsToRegions(routePlanPts);
            // 合并要求区域（需要安排起点、或跨越行的规划路径）
            MergeRegionsIfNeeded();
        }

        /// <summary>
        /// 获取预处理分块区域
        /// </summary>
        public List<Region> GetProcessedRegions()
        {
            // Returns a new list so callers can reorder or remove items without changing the
            // planner's own list; the Region objects themselves are shared.
            return new List<Region>(regions);
        }

        /// <summary>
        /// 获得有点的区块
        /// </summary>
        public List<Region> GetNonEmptyRegions()
        {
            // Filters out grid cells that received no units.
            return regions.Where(region => region.Points.Count > 0).ToList();
        }

        /// <summary>
        /// 计算最小边界矩形
        /// </summary>
        private void CalculateBoundingRectangle(List<RoutePlanPt> routePlanPts)
        {
            // Any failure is written to the error log in full, then replaced by a new Exception
            // carrying only a short message; this log-and-rethrow pattern repeats in the methods
            // below.
            try
            {
                //初始化路径规划区域范围
                minX = double.MaxValue;
                minY = double.MaxValue;
                maxX = double.MinValue;
                maxY = double.MinValue;
                foreach (var item in routePlanPts)
                {
                    List<Point> points = item.Points;
                    foreach (var point in points)
                    {
                        minX = Math.Min(minX, point.X);
                        minY = Math.Min(minY, point.Y);
                        maxX = Math.Max(maxX, point.X);
                        maxY = Math.Max(maxY, point.Y);
                    }
                }
                // The 10-unit margin keeps every point strictly inside the grid rather than on its
                // outer edge; e.g. X from 0 to 80 becomes a box from -10 to 90.
                minX -= 10;
                minY -= 10;
                maxX += 10;
                maxY += 10;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算规划区域失败" + ex.ToString());
                throw (new Exception("计算规划区域失败"));
            }
        }

        /// <summary>
        ///  初始化分块区域
        /// </summary>
        /// <param name="num"></param>
        private void InitializeRegions(int num)
        {
            // Splits the box into num by num equal cells stored row by row: outer index i walks Y,
            // inner index j walks X.
            try
            {
                // 计算区域边界上的范围
                double width = maxX - minX;
                double height = maxY - minY;

                // 计算将区域分够nums*nums小区域的大小
                double regionWidth = width / num;
                // With the box -10..90 and num 5, each cell is 20 wide and the cell centres fall
                // at X 0, 20, 40, 60, 80.
                double regionHeight = height / num;
                // Records the grid dimension used for the cells.
                cellNums = num;
                // 初始化区域
                for (int i = 0; i < num; i++)
                {
                    for (int j = 0; j < num; j++)
                    {
                        // Each centre sits half a cell in from the cell's lower-left corner, so
                        // adjacent cells share their edges exactly.
                        Region region = new Region
                        {
                            Center = new Point(minX + regionWidth * (j + 0.5), minY + regionHeight * (i + 0.5)),
                            Width = regionWidth,
                            Height = regionHeight,
                        };
                        regions.Add(region);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算路径规划分区失败" + ex.ToString());
                throw (new Exception("计算路径规划分区失败"));
            }
        }

        /// <summary>
        /// 将规划点分配到对应的区域进行
        /// </summary>
        /// <param name="routePlanPts"></param>
        /// <exception cref="Exception"></exception>
        private void AssignPointsToRegions(List<RoutePlanPt> routePlanPts)
        {
            try
            {
                // A run is placed by its leftmost point only; its other points may lie in other
                // cells, and MergeRegionsIfNeeded handles that spill-over.
                foreach (var rp in routePlanPts)
                {
                    // 如果 rp.IsList 为 true，使用 LeftPoint，否则使用唯一点
                    Point pointToUse = rp.IsList ? rp.LeftPoint : rp.Points.First();

                    // 找到对应的区域
                    Region regionToAssign = FindRegionForPoint(pointToUse);

                    // A unit that matches no cell is dropped from the grid here, and the Contains
                    // check keeps a unit from being listed twice in one cell.
                    if (regionToAssign != null && !regionToAssign.Points.Contains(rp))
                    {
                        // 将点添加到规划区域去
                        regionToAssign.Points.Add(rp);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("规划点分区失败" + ex.ToString());
                throw (new Exception("规划点分区失败"));
            }
        }

        /// <summary>
        /// Returns the first cell in list order that contains the point; because edges are
        /// inclusive, a point on a shared edge goes to the earlier cell, which is the lower row or
        /// the left column.
        /// </summary>
        private Region FindRegionForPoint(Point point)
        {
            try
            {
                foreach (var region in regions)
                {
                    // Same inclusive test as Region.IsPointInside.
                    bool isWithinX = point.X >= (region.Center.X - region.Width / 2) && point.X <= (region.Center.X + region.Width / 2);
                    bool isWithinY = point.Y >= (region.Center.Y - region.Height / 2) && point.Y <= (region.Center.Y + region.Height / 2);
                    if (isWithinX && isWithinY)
                    {
                        return region;
                    }
                }
                // Null here means the point lies outside every current region; callers skip null
                // results.
                return null; // 如果没有找到区域，返回null
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("搜寻点失败" + ex.ToString());
                throw (new Exception("搜寻点失败"));
            }
        }

        /// <summary>
        /// 执行区域合并
        /// </summary>
        public void MergeRegionsIfNeeded()
        {
            // For each cell, gathers every cell that one of its runs touches (left end, right end
            // and midpoint) and replaces the group with one wide region. The original cells are
            // removed and the merged ones appended at the end of the list.
            try
            {
                // Cells already absorbed into a group are skipped later in the loop, so each cell
                // joins at most one merged region in this pass.
                HashSet<Region> regionsToBeRemoved = new HashSet<Region>(); // 用来存储被合并的区域

                List<Region> newCreatedRegions = new List<Region>(); // 用来存储新生成的区域
                // Cells are visited in row-major order, so groups are formed starting from the
                // lowest row and the leftmost column.
                foreach (var region in regions)
                {
                    // 跳过已经被合并的区域
                    if (regionsToBeRemoved.Contains(region))
                        continue;

                    // 对点集合中的每个点进行处理
                    var regionsInMergeGroup = new List<Region> { region };
                    // Single-point units never cross a cell boundary, so only runs can widen the
                    // group.
                    foreach (var point in region.Points)
                    {
                        if (point.IsList)
                        {
                            Region leftPointRegion = FindRegionForPoint(point.LeftPoint);
                            Region rightPointRegion = FindRegionForPoint(point.RightPoint);
                            //还要考虑跨区域问题
                            Point midPoint = new Point((point.LeftPoint.X + point.RightPoint.X) / 2, (point.LeftPoint.Y + point.RightPoint.Y) / 2);
                            // Sampling the midpoint as well as the ends lets the group pick up a
                            // cell in the middle of the run.
                            Region midPointRegion = FindRegionForPoint(midPoint);
                            if (leftPointRegion != null && !regionsInMergeGroup.Contains(leftPointRegion)) regionsInMergeGroup.Add(leftPointRegion);
                            if (rightPointRegion != null && !regionsInMergeGroup.Contains(rightPointRegion)) regionsInMergeGroup.Add(rightPointRegion);
                            if (midPointRegion != null && !regionsInMergeGroup.Contains(midPointRegion)) regionsInMergeGroup.Add(midPointRegion);

                        }
                    }
                    //如果该组需要合并只有一个区域了，则不合并
                    if (regionsInMergeGroup.Count > 1)
                    {
                        //为了合并方便，利用regionsInMergeGroup最左侧和最右侧区域将中间的区域补全
                        Region leftRegion = regionsInMergeGroup.OrderBy(r => r.Center.X).First();
                        // The group's leftmost and rightmost cells, by centre X, set the
                        // horizontal span to fill.
                        Region rightRegion = regionsInMergeGroup.OrderByDescending(r => r.Center.X).First();
                        // 使用 LINQ 筛选出中心点 X 坐标在指定范围内的区域
                        var regionsInMergeRange = regions.Where(r => r.Center.X > leftRegion.Center.X && r.Center.X < rightRegion.Center.X && Math.Abs(r.Center.Y - rightRegion.Center.Y)<2);

                        // 添加到 regionsInMergeGroup，注意要避免重复和 null
                        foreach (var regioninrange in regionsInMergeRange)
                        {
                            // Fills the gap: cells whose centre X lies strictly between the two
                            // extremes and whose centre Y is within 2 of the right cell's row;
                            // e.g. a run from column 0 to column 3 adds columns 1 and 2 of that
                            // row.
                            if (regioninrange != null && !regionsInMergeGroup.Contains(regioninrange)) regionsInMergeGroup.Add(regioninrange);
                        }

                        // 产生合并区域
                        Region newRegion = MergeRegions(regionsInMergeGroup);
                        // New regions are collected separately because the list being iterated
                        // cannot be changed inside the foreach.
                        newCreatedRegions.Add(newRegion);   //将新生成的区域添加到待添加区域集合中
                        // Marks every member as consumed so later iterations skip them and the
                        // cleanup after the loop removes them.
                        regionsToBeRemoved.UnionWith(regionsInMergeGroup); // 这里不会重复添加，因为 HashSet 只会存储不重复的区域
                    }
                }

                // 删除被合并的区域，正确处理多个区域合并的情况
                regions.RemoveAll(r => regionsToBeRemoved.Contains(r));
                //添加新生成的区域
                regions.AddRange(newCreatedRegions);
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("合并区域失败" + ex.ToString());
                throw (new Exception("合并区域失败"));
            }
        }

        /// <summary>
        /// Reports whether any existing group holds exactly the same set of regions, ignoring
        /// order, by comparing counts first and then set equality.
        /// </summary>
        private bool IsMergeGroupAlreadyAdded(List<List<Region>> toMerge, HashSet<Region> newGroup)
        {
            try
            {
                foreach (var group in toMerge)
                {
                    // The cheap count test runs first, so a HashSet is only built for groups of
                    // the same size.
                    if (group.Count == newGroup.Count && new HashSet<Region>(group).SetEquals(newGroup))
                    {
                        return true; // 相同的区域集合已存在
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("检查添加区域失败" + ex.ToString());
                throw (new Exception("检查添加区域失败"));
            }
        }

        /// <summary>
        /// Builds one region that spans from the leftmost left edge to the rightmost right edge of
        /// the inputs and holds all of their units.
        /// </summary>
        private Region MergeRegions(List<Region> regionsToMerge)
        {
            //通过两边左右两边左右的Region中心求出新的新的merged中心点，
            //与大小，及其Region中包括了合并的区域所有的点集合
            double minX;
            double maxX;
            double height;
            double midX;
            double avgY;
            Region merged;
            try
            {

                // 计算合并后区域的左右边界
                minX = regionsToMerge.Min(r => r.Center.X - r.Width / 2);
                // With cells centred at 0 and 60 and 20 wide, minX is -10 and maxX is 70, so the
                // merged width is 80 and its centre X is 30.
                maxX = regionsToMerge.Max(r => r.Center.X + r.Width / 2);
                // 计算合并后区域的中心点
                height = regionsToMerge[0].Height; // 同一行的区域拥有相同的高度
                // The centre X is the midpoint of the outer edges rather than an average of
                // centres, so it stays correct when member widths differ.
                midX = (minX + maxX) / 2;
                // Centre Y is the mean of the member rows, and the height is taken from the first
                // member, as the inline comment on that line assumes.
                avgY = regionsToMerge.Average(r => r.Center.Y);

                merged = new Region
                {
                    Center = new Point(midX, avgY),
                    Width = maxX - minX,
                    Height = height,
                    Points = new List<RoutePlanPt>()
                };
                // 合并所有区域中的点
                foreach (var region in regionsToMerge)
                {
                    merged.Points.AddRange(region.Points);
                }
                // Distinct uses RoutePlanPt's default reference equality, so it removes the same
                // unit object appearing in several member cells, not separate units that happen to
                // share coordinates.
                merged.Points = merged.Points.Distinct().ToList();
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算区域合并结果失败" + ex.ToString());
                throw (new Exception("计算区域合并结果失败"));
            }
            // merged is assigned only on the success path; any failure above has already thrown.
            return merged;
        }
    }

    /// <summary>
    /// Holds the stateless planning steps; DoRoutePlan is the entry point that chains them
    /// together.
    /// </summary>
    public class RoutePlan
    {
        public RoutePlan()
        {
        }

        //计算欧氏距离的平方来节省计算资源
        private int SquaredDistanceFromOrigin(Point pt)
        {
            // Uses the squared distance for comparison because skipping the square root keeps the
            // ordering unchanged; the result is truncated to int.
            return (int)(pt.X * pt.X + pt.Y * pt.Y);
        }
        /// <summary>
        /// 搜寻距离最近相机映射点为离坐标原点最近的点
        /// </summary>
        /// <returns></returns>
        private bool FindClosestPointToOrigin(List<Point> points, out List<Point> otherpoints, out Point startpt)
        {
            // Takes the point with the smallest squared distance from the origin as the start. On
            // ties the earlier point wins, since the comparison is strict.
            try
            {
                Point closestPoint = null;
                // Starting from int.MaxValue lets the first point always win the first comparison.
                int shortestDistanceSquared = int.MaxValue;
                foreach (Point pt in points)
                {
                    int distanceSquared = SquaredDistanceFromOrigin(pt);
                    if (distanceSquared < shortestDistanceSquared)
                    {
                        shortestDistanceSquared = distanceSquared;
                        closestPoint = pt;
                    }
                }
                // For an empty list no point is found, so startpt ends up null.
                startpt = closestPoint;
                // 从列表中移除该点
                points.Remove(closestPoint);
                // The input list itself is changed by the removal and handed back as otherpoints;
                // the caller gets no copy.
                otherpoints = points;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("路径规划起点计算失败" + ex.ToString());
                throw (new Exception("路径规划起点计算失败"));
            }
        }

        /// <summary>
        /// 将连续点进行整合
        /// </summary>
        /// <param name="points">进行整合的点集合</param>
        /// <returns>返回已整合的规划点集合</returns>
        private List<RoutePlanPt> ProcessPoints(List<Point> points)
        {
            // Groups points into runs: points with an identical Y are sorted by X, and neighbours
            // less than 6 apart are chained together. Any chain of four or more becomes one
            // RoutePlanPt, and every other point becomes a single-point unit.
            try
            {
                // 自定义比较器实例化
                var comparer = new PointComparer();
                // 使用HashSet来存储已处理的点
                var processed = new HashSet<Point>(comparer);
                // 用于存储最终结果的列表
                var result = new List<RoutePlanPt>();
                // 先按Y值分类
                var groupsByY = points.GroupBy(p => p.Y);
                // Grouping uses exact equality on Y, so points must share exactly the same Y to
                // join a run.
                foreach (var group in groupsByY)
                {
                    // 在每个Y组内按X值排序
                    var sortedGroup = group.OrderBy(p => p.X).ToList();
                    // currentList holds the chain being built; it is restarted whenever the gap to
                    // the previous point is 6 or more.
                    List<Point> currentList = new List<Point>();
                    // E.g. X 0,5,10,15,30 on one row: the gaps 5,5,5 build [0,5,10,15], then the
                    // gap of 15 flushes that four-point run and starts [30], which is too short at
                    // the end and later becomes a single.
                    for (int i = 0; i < sortedGroup.Count; i++)
                    {
                        // 如果X值连续，将点加入当前列表
                        if (i > 0 && sortedGroup[i].X - sortedGroup[i - 1].X < 6)
                        {
                            // Runs are extended only on the non-break branch, so a chain grows for
                            // as long as each successive gap stays below 6.
                            currentList.Add(sortedGroup[i]);
                        }
                        else
                        {
                            // 如果当前列表有多于3个点，则添加为RoutePlanPt
                            if (currentList.Count > 3)
                            {
                                // Only chains of more than 3 points are kept as runs; a chain of
                                // exactly 3 is broken back into singles. A copy of the list is
                                // stored because currentList is reassigned next.
                                result.Add(new RoutePlanPt(new List<Point>(currentList)));
                                // 记录已处理的点，如果多于3个点
                                currentList.ForEach(p => processed.Add(p));
                            }
                            // 开始新的列表
                            currentList = new List<Point> { sortedGroup[i] };
                        }
                        // 处理列表末尾
                        if (i == sortedGroup.Count - 1 && currentList.Count > 3)
                        {
                            // The last chain of a row has no following break to flush it, so it is
                            // flushed here.
                            result.Add(new RoutePlanPt(new List<Point>(currentList)));
                            // 对于连续的相近点进行合并，并记录为已合并的点
                            currentList.ForEach(p => processed.Add(p));
                        }
                    }
                }
                // 添加那些没有被合并的点作为单独点，已经合并的点不单独添加
                foreach (var point in points.Where(point => !processed.Contains(point)))
                {
                    // Points that belong to no run are added back in their input order; the
                    // comparer matches them by coordinates, so duplicates of a run point are also
                    // left out.
                    result.Add(new RoutePlanPt(new List<Point> { point }));
                }

                return result;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("单行点合并失败" + ex.ToString());
                throw (new Exception("单行点合并失败"));
            }
        }

        /// <summary>
        /// 对区块进行分区规划
        /// </summary>
        /// <param name="regions">区块列表</param>
        /// <param name="startPt">起始点</param>
        /// <returns></returns>
        public List<Region> SortRegionsByNearestToPoint(List<Region> regions, Point startPt)
        {
            // Orders the non-empty regions as a greedy chain. It starts from the region containing
            // startPt if that region has points, otherwise from startPt itself, then repeatedly
            // takes the region whose average point is nearest to the current one.
            try
            {
                // Uses the first match in list order, so where regions overlap or share edges the
                // earlier one wins.
                Region firstRegion = regions.FirstOrDefault(r => IsPointInsideRegion(r, startPt)); //查看起始点在哪个区域
                Point currentPoint = new Point();
                //起始点所在区域有相机映射点则用区域中心点作为当前点，否则当前点为机器人起始点
                if (firstRegion!=null)
                {
                    // A start region with no points is not placed in the result; it is cleared so
                    // it is treated like a start lying outside every region.
                    if (firstRegion.Points.Count == 0)
                    {
                        currentPoint = startPt;
                        firstRegion = null;
                    }
                    else
                    {
                        currentPoint = firstRegion.CalculateAveragePoint();
                    }
                }
                else
                {
                    currentPoint = startPt;
                }
                // Empty regions are left out here, so they never appear in the result and
                // CalculateAveragePoint is never called on them.
                List<Region> regionsToSort = regions.Where(r => r.Points.Count > 0).ToList(); // 取出所有还未规划且有映射点的区域
                List<Region> result = new List<Region>();
                // The start region, when kept, is always placed first and removed from the
                // candidates so it is not chosen again.
                if (firstRegion != null)
                {
                    result.Add(firstRegion);
                    regionsToSort.Remove(firstRegion);
                }
                // Each step moves from the chosen region's average point, giving a nearest-next
                // order rather than a globally shortest tour; averages are recomputed on every
                // comparison.
                while (regionsToSort.Count > 0)
                {
                    // OrderBy is stable, so when two regions are equally distant the one earlier
                    // in the list is chosen.
                    var closestRegion = regionsToSort.OrderBy(r => Distance(r.CalculateAveragePoint(), currentPoint)).First();
                    result.Add(closestRegion);
                    regionsToSort.Remove(closestRegion);
                    currentPoint = closestRegion.CalculateAveragePoint();
                }
                return result;

            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("区域间规划路径失败" + ex.ToString());
                throw (new Exception("区域间规划路径失败"));
            }
        }

        /// <summary>
        /// Same inclusive rectangle test as Region.IsPointInside, kept as a local helper.
        /// </summary>
        private bool IsPointInsideRegion(Region region, Point point)
        {
            return point.X >= region.Center.X - region.Width / 2 &&
                   point.X <= region.Center.X + region.Width / 2 &&
                   point.Y >= region.Center.Y - region.Height / 2 &&
                   point.Y <= region.Center.Y + region.Height / 2;
        }

        /// <summary>
        /// Scans every point of every unit in the region, not only run ends, and returns the one
        /// nearest startPoint, or null when the region has no points.
        /// </summary>
        public Point FindNearestPointInRegion(Region region, Point startPoint)
        {
            try
            {
                Point closestPoint = null;
                double shortestDistance = double.MaxValue;
                // 遍历区域内的所有RoutePlanPt对象
                foreach (var routePlan in region.Points)
                {
                    // 对于每个RoutePlanPt中的所有点计算距离
                    foreach (var point in routePlan.Points)
                    {
                        // Strict less-than keeps the first point found when distances are equal.
                        double distance = Distance(point, startPoint);
                        if (distance < shortestDistance)
                        {
                            shortestDistance = distance;
                            closestPoint = point;
                        }
                    }
                }
                return closestPoint;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("获取区域规划首点失败" + ex.ToString());
                throw (new Exception("获取区域规划首点失败"));
            }
        }
        /// <summary>
        /// Plain Euclidean distance, used for region ordering and entry-point search.
        /// </summary>
        private double Distance(Point a, Point b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }


        /// <summary>
        /// Greedy nearest-neighbour over units: from the last placed point, picks the nearest
        /// single point or the nearest end of a run, appends the whole unit, and repeats until none
        /// remain.
        /// </summary>
        public List<Point> PlanRoute(List<RoutePlanPt> routePlanPts, Point startingPoint)
        {
            try
            {
                // The start point is placed first only so that sortedPoints.Last() has something
                // to read on the first pass; it is removed again before returning.
                List<Point> sortedPoints = new List<Point> { startingPoint };
                List<RoutePlanPt> remainingGroups = new List<RoutePlanPt>(routePlanPts);

                // Every pass removes exactly one unit, so the loop runs once per unit and the
                // output holds every input point once.
                while (remainingGroups.Count > 0)
                {
                    Point currentPoint = sortedPoints.Last();

                    RoutePlanPt nearestGroup = null;
                    double shortestDistance = double.MaxValue;
                    // Records which end of the chosen run is nearer, and so the direction in which
                    // the run will be traversed.
                    bool nearestGroupPtOrder = true;//true代表find时这个最近组的点顺序是从左到右，false代表是从右到左

                    foreach (var group in remainingGroups)
                    {
                        double distanceLeft = double.MaxValue;
                        double distanceRight = double.MaxValue;

                        // A single point has no right end, so distanceRight stays at MaxValue and
                        // never wins.
                        if (group.IsList)
                        {
                            distanceLeft = CalculateDistance(currentPoint, group.LeftPoint);
                            distanceRight = CalculateDistance(currentPoint, group.RightPoint);
                        }
                        else
                        {
                            distanceLeft = CalculateDistance(currentPoint, group.Points.First());
                        }
                        // Ties between units keep the earlier one, and the left end is tested
                        // before the right one.
                        if (distanceLeft < shortestDistance)
                        {
                            shortestDistance = distanceLeft;
                            nearestGroup = group;
                            nearestGroupPtOrder = true;
                        }
                        // The right end replaces the choice only when strictly closer; e.g. from
                        // (40,10) a run with ends (0,10) and (15,10) scores 40 and 25, so it is
                        // entered from the right.
                        if (distanceRight < shortestDistance)
                        {
                            shortestDistance = distanceRight;
                            nearestGroup = group;
                            nearestGroupPtOrder = false;
                        }
                    }
                    if (nearestGroup != null)
                    {
                        if (nearestGroup.IsList)
                        {
                            // Entering from the right walks the run in reverse, e.g. 15,10,5,0, so
                            // the path flows into the run without jumping to its far end; Reverse
                            // works on a copy, leaving the unit's list unchanged.
                            List<Point> pointList = nearestGroupPtOrder ? nearestGroup.Points : nearestGroup.Points.AsEnumerable().Reverse().ToList();
                            sortedPoints.AddRange(pointList);
                        }
                        else
                        {
                            sortedPoints.Add(nearestGroup.Points.First());
                        }
                        // 移除已添加到路径中的列表
                        remainingGroups.Remove(nearestGroup);
                    }
                }
                // 第一个点为起始点
                sortedPoints.RemoveAt(0);
                // The start point was removed just above, so only the input units' points are
                // returned.
                return sortedPoints;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("最邻近规划失败" + ex.ToString());
                throw (new Exception("最邻近规划失败"));
            }
        }

        /// <summary>
        /// Same Euclidean distance as Distance, written with Math.Pow.
        /// </summary>
        private double CalculateDistance(Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }

        /// <summary>
        /// Returns true with the ordered points when the output has as many points as the input; on
        /// a mismatch it logs and returns false, and any exception is logged and replaced with a
        /// new Exception.
        /// </summary>
        public bool DoRoutePlan(List<Point> points, out List<Point> sortpoints)
        {
            sortpoints = new List<Point>();
            try
            {
                // With zero or one point there is nothing to order.
                if (points.Count > 1)
                {
                    // Planning works on a copy, so the caller's list is not reordered by these
                    // steps.
                    List<Point> points1 = new List<Point>(points);

                    //——接下来是路径规划
                    //class Point不是值类型而是引用类型，直接常见Point仍然是同一个对象
                    Point startpt = new Point(-1, -1);
                    // (-1,-1) serves as the start that both region ordering and the first
                    // PlanRoute measure from; it is placed first in the output only to be removed
                    // at the end.
                    sortpoints.Add(new Point(startpt.X, startpt.Y));
                    //先将连续的点进行合并
                    List<RoutePlanPt> processedPts = ProcessPoints(points1);

                    //实例化为球棒机器人规划的分区器
                    GridPlanner planner = new GridPlanner(processedPts);
                    //按距离由近到远排列分区
                    var regions = SortRegionsByNearestToPoint(planner.GetProcessedRegions(), startpt);
                    // nextstartpt is a separate variable because each region's start is chosen
                    // from the previous region's last point.
                    Point nextstartpt = startpt;
                    //如果一个区域只有一个点，则不会产生子最优路径规划
                    for (int i = 0; i < regions.Count(); i++)
                    {
                        //按区域进行子最优路径规划，实现对区域内点的相机映射后路径规划
                        List<Point> sortedPoints = PlanRoute(regions[i].Points, nextstartpt);
                        //为了安排下一个区域子最优路径规划的起始点，也是保证高速区域间路径规划点的邻近
                        if (i != regions.Count() - 1)
                        {
                            // The next region's entry is its point nearest where this region
                            // ended. That point belongs to the region itself, so PlanRoute picks
                            // it first at distance zero, and since PlanRoute drops its own start
                            // point, it appears only once.
                            nextstartpt = FindNearestPointInRegion(regions[i + 1], sortedPoints.Last());
                        }
                        sortpoints.AddRange(sortedPoints);//将已得到路径规划的点加入路径规划结果
                    }
                    // Drops the (-1,-1) start placed earlier so only real points remain.
                    sortpoints.RemoveAt(0);//路径规划不需要起始点
                }
                else
                {
                    // For short input the result is the caller's own list, not a copy.
                    sortpoints = points;
                }

                // Counting catches points lost along the way, for example units that fell outside
                // every grid cell and so were never placed in a region.
                if (sortpoints.Count != points.Count)
                {
                    ErrorLog.Instance.WriteErrorLog("执行路径规划失败,点数不一致");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("执行路径规划失败" + ex.ToString());
                throw (new Exception("执行路径规划失败"));
            }
        }
    }
}

/*
 * Exercises JM1Manager.SortPoints, the singleton's route planner, with flat x,y arrays that Pts
 * turns into points. Each case asserts success and compares the returned route, flattened back
 * into x,y pairs, with an expected visiting order. Single-point, empty and null inputs are covered
 * as well.
 */
using System.Collections.Generic;
using System.Linq;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    public class RouteTests
    {
        /// <summary>
        /// Pairs consecutive values, so {30, 40, 26, 10} becomes (30,40) and (26,10); the integer
        /// division drops an odd trailing value.
        /// </summary>
        static List<Point> Pts(double[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new Point(xy[2 * i], xy[2 * i + 1])).ToList();

        // 同一行上多于 3 颗的相邻芯片一笔走完，从离上一颗更近的一端进入；
        // 各区域从起点 (-1,-1) 由近到远访问
        [Theory]
        [InlineData(new double[] { 30, 40, 26, 10, 20, 10, 0, 0, 24, 10, 40, 10, 22, 10, 28, 10 },
                    new double[] { 0, 0, 20, 10, 22, 10, 24, 10, 26, 10, 28, 10, 40, 10, 30, 40 })]
        [InlineData(new double[] { 10, 40, 14, 40, 40, 0, 18, 40, 12, 40, 16, 40 },
                    new double[] { 40, 0, 18, 40, 16, 40, 14, 40, 12, 40, 10, 40 })]
        public void SortPoints_PlansRoute(double[] input, double[] expected)
        {
            // In the first case (0,0) lies nearest (-1,-1), the y=10 run is entered at x=20 as the
            // nearer end, and (40,10) and (30,40) follow. In the second case (40,0) comes first,
            // so its row runs from x=18 down to 10.
            Assert.True(JM1Manager.Instance.SortPoints(Pts(input), out List<Point> route));
            Assert.Equal(expected, route.SelectMany(p => new[] { p.X, p.Y }));
        }

        [Fact]
        public void SortPoints_OnePoint_NoPoints_AndNull()
        {
            var jm = JM1Manager.Instance;
            Assert.True(jm.SortPoints(Pts(new double[] { 3, 4 }), out var route));
            Assert.Equal(new double[] { 3, 4 }, route.SelectMany(p => new[] { p.X, p.Y }));
            Assert.True(jm.SortPoints(new List<Point>(), out route));
            Assert.Empty(route);
            Assert.False(jm.SortPoints(null, out route));
            Assert.Empty(route);
        }
    }
}

/*
 * Converts a pad point and a wafer point from real to ruler coordinates through two camera
 * calibrations and returns a wafer-stage target corrected by a table of offsets.
 * CalWaferStageFusionTable builds the table by subtracting a reference grid from one measured grid
 * per fixture X position. It stores its inputs in fields and writes everything to disk through
 * Save, and Load restores the same fields from those files. GetWsPos reads those fields. It picks
 * the fixture position from the pad X and the grid cell from the wafer point, interpolates offsets
 * over the grid and then between neighbouring fixture positions, and adds the result to the wafer
 * point. CalWaferStageFusionTable or Load must succeed before GetWsPos or Save is called, because
 * those read the reference grid and the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SemiconductorVisionAlgorithm.SemiParams;
using System.Globalization;
using System.Text;
using SemiconductorVisionAlgorithm.SemiAlignment;
using SemiconductorVisionAlgorithm.SemiCalib;

namespace GALVAVO.VisionModule
{
    /// <summary>
    /// All methods share the private fields declared at the bottom. The table, grid and spacing
    /// values are assigned only by CalWaferStageFusionTable and Load.
    /// </summary>
    public class WaferStageFusion
    {
        /// <summary>
        /// _waferTable must hold keys 0 to _x11Pos.Count - 1, each a grid at least _wsCalbNums
        /// square, and _initialwsPos must be at least that size too; a missing key or a short grid
        /// throws inside the loop. The method returns true or throws, never false, and the thrown
        /// exception carries only a fixed message while the details go to the error log.
        /// </summary>
        public bool CalWaferStageFusionTable(Dictionary<int, Point[,]> _waferTable, List<double> _x11Pos, Point[,] _initialwsPos, double _x11CalibDis, double _wsCalibDis, int _wsCalbNums)
        {
            try
            {
                // The inputs are stored before the table is built, so if building fails the fields
                // already hold the new grid and positions while waferOffsetTable keeps its
                // previous value.
                initialwsPos = _initialwsPos;
                x11Pos = _x11Pos;
                x11CalibDis = _x11CalibDis;
                wsCalibDis = _wsCalibDis;
                Nums = _wsCalbNums;
                Dictionary<int, Point[,]> table = new Dictionary<int, Point[,]>();
                for (int i = 0; i < _x11Pos.Count; i++)
                {
                    Point[,] point_array = new Point[_wsCalbNums, _wsCalbNums];
                    // Each offset is measured minus reference, cell by cell: a measured (10.5,
                    // 20.2) over a reference (10.0, 20.0) gives (0.5, 0.2).
                    for (int j = 0; j < _wsCalbNums; j++)
                        for (int k = 0; k < _wsCalbNums; k++)
                            point_array[j, k] = new Point() { X = _waferTable[i][j, k].X - _initialwsPos[j, k].X, Y = _waferTable[i][j, k].Y - _initialwsPos[j, k].Y };
                    // Keys are list positions, not X values, so key i pairs with x11Pos[i] in
                    // GetWsPos.
                    table[i] = point_array;
                }
                waferOffsetTable = table;
                // Every successful build is written to a fixed directory; a write failure is
                // logged by Save and rethrown, so this method then throws as well.
                Save(@"D:/algorithm/");
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算融合表失败" + ex.ToString());
                throw new Exception("计算融合表失败");
            }
        }
        /// <summary>
        /// The pad X locates the position along the fixture axis, and the wafer ruler point selects
        /// the grid cell. The output is the wafer ruler point plus an interpolated offset. Any
        /// failure is logged and rethrown with a fixed message, so the method never returns false.
        /// </summary>
        public bool GetWsPos(string ccd_id, string ccd_ws, Point pad_real, Point wafer_real, out Point ws_ruler_pos)
        {
            ws_ruler_pos = null;
            try
            {
                Point padRuler;
                CalibManager.Instance.get_ruler_by_real(ccd_id, ccd_id, pad_real, out padRuler);
                Point waferRuler;
                CalibManager.Instance.get_ruler_by_real(ccd_ws, ccd_ws, wafer_real, out waferRuler);
                // 夹具区域边界检查与补偿
                double minFixtureX = x11Pos[0];  // 夹具区域左边界
                // The first and last entries are treated as the low and high edges, so x11Pos is
                // expected in ascending order; an empty list throws here.
                double maxFixtureX = x11Pos[x11Pos.Count() - 1];  // 夹具区域右边界

                // 计算wsX对应的网格索引（用于边界情况的偏移表取值）
                int gridRow = (int)Math.Floor(Math.Abs((waferRuler.X - initialwsPos[0, 0].X) / wsCalibDis));
                // Both indices count whole grid steps from the reference origin, and the absolute
                // value folds points before the origin onto positive indices. Example: origin X 0
                // and step 5 with wafer X 12 give floor(2.4) = 2, and wafer X -12 also gives 2.
                int gridCol = (int)Math.Floor(Math.Abs((waferRuler.Y - initialwsPos[0, 0].Y) / wsCalibDis));

                // 确保网格索引在initialwsPos的有效范围内
                int maxGridIndex = initialwsPos.GetLength(0) - 1;
                // Both indices are clamped with the row count, so the grid is expected to be
                // square, Nums by Nums. Example: on a 5 by 5 grid an index of 7 becomes 4.
                gridRow = Clamp(gridRow, 0, maxGridIndex);
                gridCol = Clamp(gridCol, 0, maxGridIndex);
                // 情况1：wsX在夹具区域外 → 全局偏置补偿（+offsetTable[0]或+offsetTable[最后一项]）
                if (padRuler.X < minFixtureX || padRuler.X > maxFixtureX)
                {
                    // Outside the fixture range the nearest end table is used without blending,
                    // and the overshoot along the fixture axis is added to X only. Example: low
                    // edge 100 and pad X 97 give a delta of -3, so X is wafer X plus table 0's
                    // offset minus 3.
                    double x11DeltaX = 0;
                    if (padRuler.X < minFixtureX)
                    {
                        // 左侧：wsX比夹具最小值小，偏置 = +offsetTable[0]对应的偏置值
                        x11DeltaX = padRuler.X - minFixtureX;  // 实际偏离的X位移
                        ws_ruler_pos = new Point(waferRuler.X + waferOffsetTable[0][gridRow, gridCol].X + x11DeltaX, waferRuler.Y + waferOffsetTable[0][gridRow, gridCol].Y);
                    }
                    else
                    {
                        // 右侧：wsX比夹具最大值大，偏置 = +offsetTable[最后一项]对应的偏置值
                        x11DeltaX = padRuler.X - maxFixtureX;
                        // On the high side the last key, x11Pos.Count - 1, is used, and the delta
                        // is positive: edge 130 and pad X 134 add 4.
                        ws_ruler_pos = new Point(waferRuler.X + waferOffsetTable[x11Pos.Count - 1][gridRow, gridCol].X + x11DeltaX, waferRuler.Y + waferOffsetTable[x11Pos.Count - 1][gridRow, gridCol].Y);
                    }
                    return true;
                }
                else
                {
                    // 情况2：wsX在夹具区域内
                    int lowerIndex = (int)Math.Floor((padRuler.X - minFixtureX) / x11CalibDis);
                    // lowerIndex counts whole x11CalibDis steps from the low edge instead of
                    // searching x11Pos, so it pairs the right tables only when the positions are
                    // evenly spaced by that step. Example: edge 100, step 10 and pad X 127 give 2,
                    // pairing tables 2 and 3. A pad X exactly on the high edge would reach the
                    // last index, which has no upper neighbour, so it is pulled back to Count - 2.
                    // At least two fixture positions are needed, or key lowerIndex + 1 does not
                    // exist.
                    if (lowerIndex >= x11Pos.Count - 1)
                        lowerIndex = Math.Max(0, x11Pos.Count - 2);
                    Point[,] lowerwsPos = waferOffsetTable[lowerIndex];
                    Point[,] upperwsPos = waferOffsetTable[lowerIndex + 1];
                    Point interpWsPos1 = new Point();
                    Point interpWsPos2 = new Point();

                    // 子逻辑分支：wsX超出initialwsPos的[0,0]~[Nums-1,Nums-1]结构坐标范围 → 直接使用网格偏移表
                    if (waferRuler.X < initialwsPos[0, 0].X || waferRuler.Y < initialwsPos[0, 0].Y ||
                        waferRuler.X > initialwsPos[Nums - 1, Nums - 1].X || waferRuler.Y > initialwsPos[Nums - 1, Nums - 1].Y)
                    {
                        // A wafer point outside the box spanned by the reference grid's first and
                        // last corners takes the clamped cell's offsets from both tables as they
                        // are, with no interpolation across the grid.
                        interpWsPos1 = new Point(lowerwsPos[gridRow, gridCol].X, lowerwsPos[gridRow, gridCol].Y);
                        interpWsPos2 = new Point(upperwsPos[gridRow, gridCol].X, upperwsPos[gridRow, gridCol].Y);
                    }
                    else
                    {
                        // 常规分支：执行双线性插值
                        if (gridRow >= initialwsPos.GetLength(0) - 1)
                            gridRow = initialwsPos.GetLength(0) - 2;
                        // Each index is capped one below its last value so that the +1 neighbours
                        // read by the interpolation exist. Example: on a 5 by 5 grid an index of 4
                        // becomes 3.
                        if (gridCol >= initialwsPos.GetLength(1) - 1)
                            gridCol = initialwsPos.GetLength(1) - 2;
                        // Four grid interpolations run on the same cell: the X and Y offsets of
                        // the lower fixture table, then X and Y of the upper one. The cell corners
                        // come from the reference grid, with the row index moving along X and the
                        // column index along Y.
                        var interpWsPosX1 = BilinearInterpolation(
                            waferRuler.X,
                            waferRuler.Y,
                            initialwsPos[gridRow, gridCol],
                            initialwsPos[gridRow + 1, gridCol],
                            initialwsPos[gridRow, gridCol + 1],
                            initialwsPos[gridRow + 1, gridCol + 1],
                            lowerwsPos[gridRow, gridCol].X,
                            lowerwsPos[gridRow + 1, gridCol].X,
                            lowerwsPos[gridRow, gridCol + 1].X,
                            lowerwsPos[gridRow + 1, gridCol + 1].X
                        );
                        var interpWsPosY1 = BilinearInterpolation(
                            waferRuler.X,
                            waferRuler.Y,
                            initialwsPos[gridRow, gridCol],
                            initialwsPos[gridRow + 1, gridCol],
                            initialwsPos[gridRow, gridCol + 1],
                            initialwsPos[gridRow + 1, gridCol + 1],
                            lowerwsPos[gridRow, gridCol].Y,
                            lowerwsPos[gridRow + 1, gridCol].Y,
                            lowerwsPos[gridRow, gridCol + 1].Y,
                            lowerwsPos[gridRow + 1, gridCol + 1].Y
                        );
                        interpWsPos1 = new Point(interpWsPosX1, interpWsPosY1);
                        var interpWsPosX2 = BilinearInterpolation(
                            waferRuler.X,
                            waferRuler.Y,
                            initialwsPos[gridRow, gridCol],
                            initialwsPos[gridRow + 1, gridCol],
                            initialwsPos[gridRow, gridCol + 1],
                            initialwsPos[gridRow + 1, gridCol + 1],
                            upperwsPos[gridRow, gridCol].X,
                            upperwsPos[gridRow + 1, gridCol].X,
                            upperwsPos[gridRow, gridCol + 1].X,
                            upperwsPos[gridRow + 1, gridCol + 1].X
                        );
                        var interpWsPosY2 = BilinearInterpolation(
                            waferRuler.X,
                            waferRuler.Y,
                            initialwsPos[gridRow, gridCol],
                            initialwsPos[gridRow + 1, gridCol],
                            initialwsPos[gridRow, gridCol + 1],
                            initialwsPos[gridRow + 1, gridCol + 1],
                            upperwsPos[gridRow, gridCol].Y,
                            upperwsPos[gridRow + 1, gridCol].Y,
                            upperwsPos[gridRow, gridCol + 1].Y,
                            upperwsPos[gridRow + 1, gridCol + 1].Y
                        );
                        interpWsPos2 = new Point(interpWsPosX2, interpWsPosY2);
                    }

                    // 根据ccd_id和ccd_ws的X值，线性插值计算中间偏置值
                    var finalWsPos = new Point(
                        LinearInterpolation(padRuler.X,x11Pos[lowerIndex], interpWsPos1.X, x11Pos[lowerIndex + 1], interpWsPos2.X),
                        LinearInterpolation(padRuler.X, x11Pos[lowerIndex], interpWsPos1.Y, x11Pos[lowerIndex + 1], interpWsPos2.Y)
                    );
                    // The two grid results are blended linearly along the fixture axis by pad X
                    // and then added to the wafer point. Example: pad X 127 between positions 120
                    // and 130, with X offsets 0.4 and 0.6, gives 0.4 + 7 × 0.2 / 10 = 0.54.
                    ws_ruler_pos = new Point(waferRuler.X + finalWsPos.X, waferRuler.Y + finalWsPos.Y);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算WS移动位置失败" + ex.ToString());
                throw new Exception("计算WS移动位置失败");
            }
        }
        /// <summary>
        /// Limits value to the range [min, max]; if min is above max the result is min.
        /// </summary>
        private int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(value, max));
        }
        /// <summary>
        /// Interpolates along X between p1 and p2 using PQ1 and PQ2, and between p3 and p4 using
        /// PQ3 and PQ4, then along Y from p1.Y to p3.Y. p1 and p2 are taken to share one Y and p3
        /// to sit at the other; p2.Y and p4.Y are never read.
        /// </summary>
        public double BilinearInterpolation(double x,double y,
                                             Point p1, Point p2,Point p3, Point p4,
                                             double PQ1, double PQ2, double PQ3, double PQ4)
        {
            double y0 = p1.Y;
            double y1 = p3.Y;
            // Example: corners (0,0), (5,0), (0,5) and (5,5) with values 1, 3, 2 and 4 at x 2.5, y
            // 1. The two X passes give 2 and 3, and the Y pass gives 2 + 1 × 1 / 5 = 2.2.
            double interpolatedValue1 = LinearInterpolation(x, p1.X, PQ1, p2.X, PQ2);
            double interpolatedValue2 = LinearInterpolation(x, p3.X, PQ3, p4.X, PQ4);
            return LinearInterpolation(y, y0, interpolatedValue1, y1, interpolatedValue2);
        }

        /// <summary>
        /// Gives the value on the straight line through (x0, y0) and (x1, y1), extrapolating when x
        /// lies outside them. Equal x0 and x1 make the double division return infinity or NaN
        /// rather than throw.
        /// </summary>
        private double LinearInterpolation(double x, double x0, double y0, double x1, double y1)
        {
            return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
        }
        /// <summary>
        /// Writes five text files into the directory, overwriting existing ones. Load reads back
        /// the first four, and the fifth is a spreadsheet-style view. Any failure is logged and
        /// rethrown with a fixed message, so true is the only value returned.
        /// </summary>
        public bool Save(string directory)
        {
            try
            {
                // 保存 initialwsPos（二维数组）
                string initialwsPosFile = Path.Combine(directory, "initialwsPos.txt");
                using (StreamWriter writer = new StreamWriter(initialwsPosFile, false))
                {
                    int rows = initialwsPos.GetLength(0);
                    int cols = initialwsPos.GetLength(1);
                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < cols; j++)
                        {
                            // Cells are X,Y pairs in invariant culture, separated by single
                            // spaces, with rows on separate lines and no line break after the last
                            // row; Load splits on the same characters.
                            writer.Write(FormattableString.Invariant($"{initialwsPos[i, j].X},{initialwsPos[i, j].Y}"));
                            if (j < cols - 1)
                            {
                                writer.Write(" ");
                            }
                        }
                        if (i < rows - 1)
                        {
                            writer.WriteLine();
                        }
                    }
                }

                // 保存 x11Pos（一维数组）
                string x11PosFile = Path.Combine(directory, "x11Pos.txt");
                using (StreamWriter writer = new StreamWriter(x11PosFile, false))
                {
                    foreach (var pos in x11Pos)
                    {
                        // One value per line in list order, which Load relies on to rebuild the
                        // positions that match each key.
                        writer.WriteLine(pos.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // 保存 waferOffsetTable
                string waferOffsetTableFile = Path.Combine(directory, "waferOffsetTable.txt");
                using (StreamWriter writer = new StreamWriter(waferOffsetTableFile, false))
                {
                    foreach (var entry in waferOffsetTable)
                    {
                        int key = entry.Key;
                        Point[,] array = entry.Value;
                        int rows = array.GetLength(0);
                        int cols = array.GetLength(1);
                        // Each key gets one line of the form key:[X,Y;X,Y;...] with cells in
                        // row-major order. Load recovers the side length as the square root of the
                        // cell count, so only square grids round-trip.
                        writer.Write($"{key}:[");  // 使用 ':' 作为键和数组的分隔符
                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < cols; j++)
                            {
                                writer.Write(FormattableString.Invariant($"{array[i, j].X},{array[i, j].Y}"));
                                if (i < rows - 1 || j < cols - 1)
                                    writer.Write(";");  // 使用 ';' 作为元素的分隔符
                            }
                        }
                        writer.WriteLine("]");
                    }
                }

                string waferFusionParamsFile = Path.Combine(directory, "waferFusionParams.txt");
                using (StreamWriter writer = new StreamWriter(waferFusionParamsFile, false))
                {
                    // Three lines in a fixed order: fixture step, grid step and grid size. Load
                    // reads them back in the same order.
                    writer.WriteLine($"{x11CalibDis}");
                    writer.WriteLine($"{wsCalibDis}");
                    writer.WriteLine($"{Nums}");
                }
                // 保存成表格形式的csv文档
                string waferOffsetTableShowFile = Path.Combine(directory, "waferOffsetTableShow.txt");
                SaveDictionaryToCSV(waferOffsetTableShowFile);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("保存融合表及相关参数失败" + ex.ToString());
                throw new Exception("保存融合表及相关参数失败");
            }

        }
        public void SaveDictionaryToCSV(string filePath)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                // 找出最大长度
                int maxLength = 0;
                foreach (var arr in waferOffsetTable.Values)
                {
                    // Tables may differ in size, so the number of data rows follows the largest
                    // one and shorter columns are padded.
                    maxLength = Math.Max(maxLength, arr.GetLength(0) * arr.GetLength(1));
                }

                // 写入 key 头
                foreach (var key in waferOffsetTable.Keys)
                {
                    // Two header columns per key, in dictionary enumeration order; the data rows
                    // enumerate the keys the same way, so the columns line up.
                    sb.Append($"Key_{key}_X,Key_{key}_Y,");
                }
                sb.Length--; // 去掉最后一个逗号
                sb.AppendLine();

                // 写入每行数据
                for (int i = 0; i < maxLength; i++)
                {
                    foreach (var key in waferOffsetTable.Keys)
                    {
                        var arr = waferOffsetTable[key];
                        int totalLength = arr.GetLength(0) * arr.GetLength(1);

                        if (i < totalLength)
                        {
                            // The flat index maps row-major onto the grid. Example: with 3
                            // columns, i = 7 is row 2, column 1.
                            int row = i / arr.GetLength(1);
                            int col = i % arr.GetLength(1);
                            sb.Append($"{arr[row, col].X},{arr[row, col].Y},");
                        }
                        else
                        {
                            sb.Append(",,"); // 缺补空
                        }
                    }
                    sb.Length--; // 去掉最后一个逗号
                    sb.AppendLine();
                }

                // 写入 CSV 文件
                File.WriteAllText(filePath, sb.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads the files written by Save and replaces the fields one file at a time. It logs and
        /// returns false when a file is missing or anything fails to parse, instead of throwing.
        /// Fields loaded before the failing file keep their new values.
        /// </summary>
        public bool Load(string directory)
        {
            try
            {
                // 加载 initialwsPos（二维数组）
                string initialwsPosFile = Path.Combine(directory, "initialwsPos.txt");
                if (!File.Exists(initialwsPosFile))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到initialwsPos文件");
                    return false;
                }
                string[] initialwsPosLines = File.ReadAllLines(initialwsPosFile);
                int numRows = initialwsPosLines.Length;
                // The column count comes from the first line, and an empty file throws here and
                // ends in the catch.
                int numCols = initialwsPosLines[0].Split(' ').Length;
                Point[,] newWsPos = new Point[numRows, numCols];
                for (int i = 0; i < numRows; i++)
                {
                    string[] pts = initialwsPosLines[i].Split(' ');
                    for (int j = 0; j < numCols; j++)
                    {
                        string[] values = pts[j].Split(',');
                        newWsPos[i, j] = new Point { X = double.Parse(values[0], CultureInfo.InvariantCulture), Y = double.Parse(values[1], CultureInfo.InvariantCulture) };
                    }
                }
                initialwsPos = newWsPos;

                // 加载 x11Pos（一维数组）
                string x11PosFile = Path.Combine(directory, "x11Pos.txt");
                if (!File.Exists(x11PosFile))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到x11Pos文件");
                    return false;
                }
                string[] x11PosLines = File.ReadAllLines(x11PosFile);
                x11Pos = new List<double>();  // 重新载入：不在旧列表（可能是调用方传入的列表）上追加
                foreach (string line in x11PosLines)
                {
                    x11Pos.Add(double.Parse(line, CultureInfo.InvariantCulture));
                }

                // 加载 waferOffsetTable
                string waferOffsetTableFile = Path.Combine(directory, "waferOffsetTable.txt");
                if (!File.Exists(waferOffsetTableFile))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到waferOffsetTable文件");
                    return false;
                }
                Dictionary<int, Point[,]> table = new Dictionary<int, Point[,]>();
                string[] lines = File.ReadAllLines(waferOffsetTableFile);
                foreach (string line in lines)
                {
                    // 按冒号、方括号和分号分割出键和各元素
                    string[] parts = line.Split(new char[] { ':', '[', ']', ';' }, StringSplitOptions.RemoveEmptyEntries);

                    int key = int.Parse(parts[0]);
                    List<string> arrayValues = parts.Skip(1).ToList();  // 从第二个部分开始

                    int numPoints = arrayValues.Count;
                    // The side is the whole square root of the cell count, so 9 cells give 3 by 3;
                    // cells are placed row-major, as Save wrote them.
                    int size = (int)Math.Sqrt(numPoints);

                    Point[,] array = new Point[size, size];
                    for (int i = 0; i < numPoints; i++)
                    {
                        string[] values = arrayValues[i].Split(',');
                        array[i / size, i % size] = new Point { X = double.Parse(values[0], CultureInfo.InvariantCulture), Y = double.Parse(values[1], CultureInfo.InvariantCulture) };
                    }

                    table[key] = array;
                }
                waferOffsetTable = table;
                // 加载 waferFusionParams（x11CalibDis、wsCalibDis 和 Nums）
                string waferFusionParamsFile = Path.Combine(directory, "waferFusionParams.txt");
                if (!File.Exists(waferFusionParamsFile))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到waferFusionParams文件");
                    return false;
                }
                using (StreamReader reader = new StreamReader(waferFusionParamsFile, false))
                {
                    // Values are read in the order Save wrote them; a missing line yields null,
                    // which Convert turns into 0.
                    x11CalibDis = Convert.ToDouble(reader.ReadLine());
                    wsCalibDis = Convert.ToDouble(reader.ReadLine());
                    Nums = Convert.ToInt32(reader.ReadLine());
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("加载融合表失败" + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// 双线性插值计算方法
        /// 在四个已知网格点范围内，根据目标坐标通过双线性插值法计算出对应的偏差值
        /// </summary>
        /// <param name="x">目标点 X 坐标</param>
        /// <param name="y">目标点 Y 坐标</param>
        /// <param name="x0">网格左边界 X 坐标</param>
        /// <param name="y0">网格下边界 Y 坐标</param>
        /// <param name="x1">网格右边界 X 坐标</param>
        /// <param name="y1">网格上边界 Y 坐标</param>
        /// <param name="Q11">左下角网格点的偏差值</param>
        /// <param name="Q21">右下角网格点的偏差值</param>
        /// <param name="Q12">左上角网格点的偏差值</param>
        /// <param name="Q22">右上角网格点的偏差值</param>
        /// <returns>目标点的插值偏差值</returns>
        public double BilinearInterpolation(double x, double y, double x0, double y0, double x1, double y1, double Q11, double Q21, double Q12, double Q22)
        {
            // 计算网格区域的尺寸（宽度和高度）
            double width = x1 - x0;
            // The weights below give each corner the area of the sub-rectangle opposite it,
            // divided by the cell area. Zero width or height makes the division return infinity or
            // NaN.
            double height = y1 - y0;

            // 计算目标点到各边界的水平和垂直距离（权重系数）
            double x_left_weight = x1 - x;   // 目标点到右边界的水平距离
            double y_bottom_weight = y1 - y; // 目标点到上边界的垂直距离
            double x_right_weight = x - x0;  // 目标点到左边界的水平距离
            double y_top_weight = y - y0;    // 目标点到下边界的垂直距离

            // 计算左下角和右上角的面积权重
            double weight_bottom_left = x_left_weight * y_bottom_weight;  // 左下角权重
            // Example: a cell from 0 to 5 on both axes, point (2.5, 1), values 1, 3, 2 and 4. The
            // terms are 1×10 + 3×10 + 2×2.5 + 4×2.5 = 55, over 25, giving 2.2, the same as the
            // Point overload.
            double weight_top_right = x_right_weight * y_top_weight;    // 右上角权重

            // 按照双线性插值公式计算加权平均值并返回
            return (Q11 * weight_bottom_left + Q21 * y_bottom_weight * x_right_weight +
                    Q12 * x_left_weight * y_top_weight + Q22 * weight_top_right) / (width * height);
        }


        /// <summary>
        /// Entry i is the fixture position that belongs to offset table key i.
        /// </summary>
        private System.Collections.Generic.List<double> x11Pos = new System.Collections.Generic.List<double>();  // 主夹具区域的X轴位置值
        private double x11CalibDis = 0;  // 主夹具X轴的校准步进间距 用于X位置表的线性插值
        /// <summary>
        /// Keys run from 0 to x11Pos.Count - 1, and GetWsPos reads them by index, so a gap makes
        /// the lookup throw.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, Point[,]> waferOffsetTable = new System.Collections.Generic.Dictionary<int, Point[,]>();  // 核心映射字典：键=主夹具X索引，值=对应位置的偏差表
        /// <summary>
        /// Null until CalWaferStageFusionTable or Load assigns it; GetWsPos and Save both
        /// dereference it.
        /// </summary>
        private Point[,] initialwsPos;//wafer stage的标定结构坐标
        /// <summary>
        /// Starts at 0 and is set only by CalWaferStageFusionTable or Load, and GetWsPos divides by
        /// it to get the grid cell index.
        /// </summary>
        private double wsCalibDis = 0; // wafer stage的校准步进间距 用于initialwsPos的索引计算
        /// <summary>
        /// GetWsPos uses Nums - 1 to read the far corner of the reference grid, so it must match
        /// that grid's size.
        /// </summary>
        private int Nums = 0; // wafer stage校准时每行的数量
    }
}

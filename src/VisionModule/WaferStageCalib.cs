/*
 * Links real coordinates to wafer stage positions through a fitted 2D affine transform and a
 * row-by-column grid of calibrated node pairs. GenTruthTable or LoadWaferStageCalib must run first
 * to fill the matrices, the grid pitch and the grid. GetWaferByReal and GetRealByWafer then snap a
 * point to the nearest grid node, clamped to the grid edges, and add the affine's linear part
 * applied to the remaining offset. CalibVerify feeds known real points through GetWaferByReal,
 * writes the residuals to a tab-separated file and summarizes each axis with CalibAnalyse.
 * SaveWaferStageCalib and LoadWaferStageCalib persist the same state as two text files whose
 * layouts must stay in step.
 */
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.HRTools;
using SemiconductorVisionAlgorithm.HTools;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiParams;
using MvkDotNet.Common.Params;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using SemiconductorVisionAlgorithm.HOpenCV;
using MathNet.Numerics.Statistics;
using Point = SemiconductorVisionAlgorithm.SemiParams.Point;

namespace GALVAVO.VisionModule
{
    public class WaferStageCalib
    {
        /// <summary>
        /// Grid pitch along Y (rows) and X (columns); both conversions divide by these to find a
        /// node index, and they stay zero until GenTruthTable or LoadWaferStageCalib assigns them.
        /// </summary>
        double _rowDistance = 0.0;
        double _colDistance = 0.0;
        /// <summary>
        /// Both matrices hold a 2×3 affine in row order [a, b, tx, c, d, ty], as the conversions
        /// read them, and are identity until calibrated; only a, b, c and d enter the conversions,
        /// while tx and ty are only saved and loaded.
        /// </summary>
        double[] _camRealToWafer = new double[6] { 1, 0, 0, 0, 1, 0 };//实际位置到wafer真值的仿射变换
        double[] _waferToCamReal = new double[6] { 1, 0, 0, 0, 1, 0 };//wafer真值到的实际位置仿射变换
        /// <summary>
        /// Keyed first by row index, then by column index, each entry holding the stage position
        /// (Ruler) and real position (Real) of one calibrated node; every row is built with the
        /// same column count, which the column clamping in the conversions relies on.
        /// </summary>
        Dictionary<int, Dictionary<int, TruthTableItem>> _truthTableItemDir = new Dictionary<int, Dictionary<int, TruthTableItem>>();//wafer真值交点集

        #region Construct
        public WaferStageCalib() { }

        /// <summary>
        /// Keeps the caller's arrays and dictionary by reference rather than copying them, so later
        /// changes the caller makes to them are seen here; both grid distances stay at zero.
        /// </summary>
        public WaferStageCalib(double[] _camRealToWafer, double[] _waferToCamReal, Dictionary<int, Dictionary<int, TruthTableItem>> _truthTableItemDir)
        {
            this._camRealToWafer = _camRealToWafer;
            this._waferToCamReal = _waferToCamReal;
            this._truthTableItemDir = _truthTableItemDir;
        }
        #endregion

        /// <summary>
        /// 以真值为起点，跑Wafer的行列次数，将从旋转系（放料系）映射至传统系（上料系）存在字典中
        /// </summary>
        /// <param name="camRealPt">真值坐标列表</param>
        /// <param name="waferStagePos">wafer坐标列表</param>
        /// <param name="rowNumber">行数</param>
        /// <param name="colNumber">列数</param>
        /// <param name="rowDistance">行距</param>
        /// <param name="colDistance">列距</param>
        /// <returns></returns>
        internal bool GenTruthTable(List<Point> camRealPt, List<Point> waferStagePos, int rowNumber, int colNumber, double rowDistance, double colDistance)
        {
            try
            {
                double[] x_1 = camRealPt.Select(p => p.X).ToArray();
                double[] y_1 = camRealPt.Select(p => p.Y).ToArray();
                double[] x_2 = waferStagePos.Select(p => p.X).ToArray();
                double[] y_2 = waferStagePos.Select(p => p.Y).ToArray();

                MvpHomMat homMat = new MvpHomMat();
                // Fits a homogeneous 2D matrix from the paired point sets; its first six entries
                // are stored as the real-to-stage affine, and those of its inverse as the
                // stage-to-real affine.
                homMat = homMat.MvpVectorToHomMat2d(x_1, y_1, x_2, y_2);
                _camRealToWafer = homMat.mat.Take(6).ToArray();
                homMat = homMat.MvpHomMat2dInvert();
                _waferToCamReal = homMat.mat.Take(6).ToArray();

                _rowDistance = rowDistance;
                _colDistance = colDistance;

                // A fresh table replaces any earlier one, and every row and column key is created
                // with a zero placeholder first so the fill loop below can assign by index.
                _truthTableItemDir = new Dictionary<int, Dictionary<int, TruthTableItem>>();

                Enumerable.Range(0, rowNumber).ToList().ForEach(i =>
                {
                    _truthTableItemDir.Add(i, new Dictionary<int, TruthTableItem>());
                    Enumerable.Range(0, colNumber).ToList().ForEach(j =>
                    {
                        _truthTableItemDir[i].Add(j, new TruthTableItem(0, 0, 0, 0));
                    });
                });

                for (int i = 0; i < rowNumber; i++)
                {
                    for (int j = 0; j < colNumber; j++)
                    {
                        // Both point lists are read in row-major order, point i*colNumber+j being
                        // node (i, j); e.g. with colNumber 4, node (2, 1) uses point 9. Lists
                        // shorter than rowNumber*colNumber throw here and surface as the
                        // ApplicationException below.
                        _truthTableItemDir[i][j] = new TruthTableItem(x_2[i * colNumber + j], y_2[i * colNumber + j]//龙门轴位置
                            , x_1[i * colNumber + j], y_1[i * colNumber + j]);//真值坐标
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Every failure, including a failed matrix fit or short lists, is rethrown with
                // the original exception's text appended, so this method never returns false.
                throw new ApplicationException("真值表计算失败" + e.ToString());
            }
        }

        /// <summary>
        /// 通过对应点的真值计算对应的Wafer龙门的位置
        /// </summary>
        /// <param name="real">传统坐标系下的真值</param>
        /// <param name="waferStageRuler">wafer坐标系下的坐标值</param>
        /// <returns></returns>
        internal bool GetWaferByReal(Point real, out Point waferStageRuler)
        {
            waferStageRuler = new Point(0, 0);
            try
            {
                TruthTableItem rowZeroColZero = new TruthTableItem(_truthTableItemDir[0][0].RulerX, _truthTableItemDir[0][0].RulerY
                    , _truthTableItemDir[0][0].RealX, _truthTableItemDir[0][0].RealY);//第0行第0列的Wafer位置、真值位置
                // Indexes come from the offset to node (0,0) divided by the pitch and rounded;
                // e.g. real (10.4, 20.6) with node (0,0) at real (0,0) and pitch 5 gives row
                // round(4.12)=4 and column round(2.08)=2. Math.Round sends halves to the even
                // integer, so 2.5 pitches selects index 2 and 3.5 selects 4.
                int rowIndex = (int)Math.Round((real.Y - rowZeroColZero.RealY) / _rowDistance);//计算该真值点所在的行数，四舍五入
                int colIndex = (int)Math.Round((real.X - rowZeroColZero.RealX) / _colDistance);//计算该真值点所在的列数，四舍五入
                // Points beyond the grid are clamped to the nearest edge node, so a far-off point
                // still gets a result, extrapolated linearly from that edge node.
                if (rowIndex >= _truthTableItemDir.Count)
                {
                    rowIndex = _truthTableItemDir.Count - 1;
                }
                else if (rowIndex < 0)
                {
                    rowIndex = 0;
                }
                // Column bounds are read from row 0, which is valid because every row holds the
                // same number of columns.
                if (colIndex >= _truthTableItemDir[0].Count)
                {
                    colIndex = _truthTableItemDir[0].Count - 1;
                }
                else if (colIndex < 0)
                {
                    colIndex = 0;
                }
                TruthTableItem LeftUp = new TruthTableItem(_truthTableItemDir[rowIndex][colIndex].RulerX, _truthTableItemDir[rowIndex][colIndex].RulerY
                    , _truthTableItemDir[rowIndex][colIndex].RealX, _truthTableItemDir[rowIndex][colIndex].RealY);//左上集合点作为计算的参考点
                // Only the linear part of the affine is applied to the difference from the chosen
                // node, and the node's stored stage position supplies the absolute part, so tx and
                // ty are not needed; e.g. dx 0.4, dy 0.6 with a=1, b=0, c=0, d=1 moves the node's
                // stage position by (0.4, 0.6).
                double dx = real.X - LeftUp.RealX;
                double dy = real.Y - LeftUp.RealY;
                double offsetX = _camRealToWafer[0] * dx + _camRealToWafer[1] * dy;
                double offsetY = _camRealToWafer[3] * dx + _camRealToWafer[4] * dy;
                waferStageRuler = new Point(LeftUp.RulerX + offsetX, LeftUp.RulerY + offsetY);
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("获取对应轴位置失败" + e.ToString());
            }
        }

        /// <summary>
        /// 验证Wafer龙门标定的准确性
        /// </summary>
        /// <param name="realpt">原始标定当前点位对应的真值坐标</param>
        /// <param name="ruler">验证点集</param>
        /// <returns></returns>
        internal bool CalibVerify(List<Point> realpt, List<Point> ruler, string file_dirctory
            , out double x_mean_offset, out double x_deviation ,out double x_max_offset
            , out double y_mean_offset, out double y_deviation, out double y_max_offset)
        {
            try
            {
                List<Point> offsetlist = new List<Point>();
                List<double> x_offsetlist = new List<double>();
                List<double> y_offsetlist = new List<double>();
                // Real and measured lists are paired by index, so they must have equal length;
                // otherwise all six statistics are zeroed and false is returned without writing a
                // file.
                if (ruler.Count == realpt.Count)
                {
                    // 生成偏差值数据文件
                    for (int i = 0; i < ruler.Count; i++)
                    {
                        Point wafer;
                        GetWaferByReal(realpt[i], out wafer);
                        // Each residual is measured minus predicted: a ruler X of 100.05 against a
                        // predicted 100.00 gives +0.05.
                        double offsetx = ruler[i].X - wafer.X;
                        double offsety = ruler[i].Y - wafer.Y;
                        offsetlist.Add(new Point(offsetx, offsety));
                        x_offsetlist.Add(offsetx);
                        y_offsetlist.Add(offsety);
                    }

                    //保存verify数据
                    string sfile;
                    sfile = System.IO.Path.Combine(file_dirctory, "AffineError.txt");

                    // Any earlier AffineError.txt is removed first; the new file gets a header and
                    // then one tab-separated row per point in input order, written with the system
                    // default encoding.
                    if (File.Exists(sfile))
                    {
                        File.Delete(sfile);
                    }

                    StreamWriter sw;
                    sw = new StreamWriter(sfile, false, Encoding.Default);
                    sw.WriteLine("RealX\tRealY\tRulerX\tRulerY\t计算偏差X\t计算偏差Y");
                    sw.Flush();
                    for (int i = 0; i < offsetlist.Count; i++)
                    {
                        sw.WriteLine(realpt[i].X.ToString() + "\t" + realpt[i].Y.ToString() + "\t" + ruler[i].X.ToString()
                            + "\t" + ruler[i].Y.ToString() + "\t" + offsetlist[i].X.ToString() + "\t" + offsetlist[i].Y.ToString() + "\t");
                        sw.Flush();
                    }
                    sw.Flush();
                    sw.Close();

                    //Calib analyse
                    CalibAnalyse(x_offsetlist, out x_max_offset,out x_mean_offset, out x_deviation);
                    CalibAnalyse(y_offsetlist, out y_max_offset,out y_mean_offset, out y_deviation);

                    return true;
                }
                else
                {
                    x_mean_offset = 0;
                    x_deviation = 0;
                    x_max_offset = 0;
                    y_mean_offset = 0;
                    y_deviation = 0;
                    y_max_offset = 0;
                    return false;
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("【验证九点标定失败】" + e.ToString());
            }
        }

        /// <summary>
        /// 验证点统计分析
        /// </summary>
        /// <param name="Offset"></param>
        /// <param name="max_offset"></param>
        /// <param name="mean"></param>
        /// <param name="deviation"></param>
        /// <returns></returns>
        private bool CalibAnalyse(List<double> Offset, out double max_offset, out double mean, out double deviation)
        {
            try
            {
                // Example with offsets {1, -3}: mean -1, max_offset 3 (the largest absolute value,
                // sign dropped), deviation ((1+1)² + (-3+1)²)/2 = 4.
                mean = MathNet.Numerics.Statistics.Statistics.Mean(Offset);
                max_offset = Offset.Max(o => Math.Abs(o));// 最大偏差取绝对值最大者
                // The value returned as deviation is the population variance, dividing by N, in
                // squared units rather than a standard deviation.
                deviation = MathNet.Numerics.Statistics.Statistics.PopulationVariance(Offset);

                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("【方差均值计算失败】" + e.ToString());
            }
        }

        /// <summary>
        /// 通过wafer运动轴的位置计算得到对应的真值
        /// </summary>
        /// <param name="waferStageRuler">wafer坐标系下的坐标</param>
        /// <param name="real">传统坐标系下真值</param>
        /// <returns></returns>
        internal bool GetRealByWafer(Point waferStageRuler, out Point real)
        {
            real = new Point(0, 0);
            try
            {
                TruthTableItem rowZeroColZero = new TruthTableItem(_truthTableItemDir[0][0].RulerX, _truthTableItemDir[0][0].RulerY,
                    _truthTableItemDir[0][0].RealX, _truthTableItemDir[0][0].RealY);//第0行第0列的Wafer位置、真值位置
                // Indexes here come from stage offsets to node (0,0) divided by the same pitch
                // values, with edges clamped as in GetWaferByReal.
                int rowIndex = (int)Math.Round((waferStageRuler.Y - rowZeroColZero.RulerY) / _rowDistance);//计算该wafer龙门位置在第几行，四舍五入
                int colIndex = (int)Math.Round((waferStageRuler.X - rowZeroColZero.RulerX) / _colDistance);//计算该wafer龙门位置在第几列，四舍五入
                if (rowIndex >= _truthTableItemDir.Count)
                {
                    rowIndex = _truthTableItemDir.Count - 1;
                }
                else if (rowIndex < 0)
                {
                    rowIndex = 0;
                }
                if (colIndex >= _truthTableItemDir[0].Count)
                {
                    colIndex = _truthTableItemDir[0].Count - 1;
                }
                else if (colIndex < 0)
                {
                    colIndex = 0;
                }
                TruthTableItem LeftUp = new TruthTableItem(_truthTableItemDir[rowIndex][colIndex].RulerX, _truthTableItemDir[rowIndex][colIndex].RulerY,
                    _truthTableItemDir[rowIndex][colIndex].RealX, _truthTableItemDir[rowIndex][colIndex].RealY);//左上集合点作为计算的参考点
                double dx = waferStageRuler.X - LeftUp.RulerX;
                double dy = waferStageRuler.Y - LeftUp.RulerY;
                // The inverse matrix's linear part turns the stage offset from the node into a
                // real offset, added to the node's stored real position, mirroring GetWaferByReal.
                double offsetX = _waferToCamReal[0] * dx + _waferToCamReal[1] * dy;
                double offsetY = _waferToCamReal[3] * dx + _waferToCamReal[4] * dy;
                real = new Point(LeftUp.RealX + offsetX, LeftUp.RealY + offsetY);
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("获取对应真值失败" + e.ToString());
            }
        }

        /// <summary>
        /// 保存wafer机台的标定参数
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        internal bool SaveWaferStageCalib(string directory)
        {
            try
            {
                // An empty table writes nothing and returns false; a non-empty table always has
                // row 0, whose width sizes the loops below.
                if (_truthTableItemDir.Count() == 0)
                    return false;
                string affineFile = System.IO.Path.Combine(directory, "WaferStageCalibParams.txt");
                // Creating and closing the file first leaves it empty, so the appending writer
                // below starts from a blank file and previous contents are overwritten.
                File.Create(affineFile).Close();
                StreamWriter outfile;
                using (outfile = new StreamWriter(affineFile, true))//参数写入文件
                {
                    // Each line is a label, a tab, then values; LoadWaferStageCalib splits on tabs
                    // and takes fields 1 to 6, or field 1, so labels must contain no tab. Numbers
                    // are written and later parsed in the current culture's format.
                    outfile.WriteLine("真值到Wafer龙门仿射矩阵:" + "\t" + _camRealToWafer[0] + "\t" + _camRealToWafer[1] + "\t" + _camRealToWafer[2] + "\t"
                        + _camRealToWafer[3] + "\t" + _camRealToWafer[4] + "\t" + _camRealToWafer[5]);
                    outfile.WriteLine("Wafer龙门到真值仿射矩阵:" + "\t" + _waferToCamReal[0] + "\t" + _waferToCamReal[1] + "\t" + _waferToCamReal[2] + "\t"
                        + _waferToCamReal[3] + "\t" + _waferToCamReal[4] + "\t" + _waferToCamReal[5]);
                    outfile.WriteLine("标定RowDistance:" + "\t" + _rowDistance);
                    outfile.WriteLine("标定ColDistance:" + "\t" + _colDistance);
                }

                // This file name, including its space, must match the one LoadWaferStageCalib
                // opens.
                affineFile = System.IO.Path.Combine(directory, "WaferStageCalib#Motion .txt");
                File.Create(affineFile).Close();
                using (outfile = new StreamWriter(affineFile, true))//参数写入文件
                {
                    // The header line holds the row count and column count; then comes one line
                    // per node in row-major order with RulerX, RulerY, RealX and RealY, each
                    // followed by a tab.
                    outfile.WriteLine(_truthTableItemDir.Count().ToString() + "\t" + _truthTableItemDir[0].Count().ToString() + "\t");
                    for (int i = 0; i < _truthTableItemDir.Count(); i++)
                    {
                        for (int j = 0; j < _truthTableItemDir[0].Count(); j++)
                        {
                            outfile.WriteLine(_truthTableItemDir[i][j].RulerX.ToString() + "\t" + _truthTableItemDir[i][j].RulerY.ToString() 
                                + "\t" + _truthTableItemDir[i][j].RealX.ToString() + "\t" + _truthTableItemDir[i][j].RealY.ToString() + "\t");
                        }
                    }

                }
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("保存Wafer龙门运动系失败" + e.ToString());
            }
        }

        /// <summary>
        /// 加载wafer机台的标定参数
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        internal bool LoadWaferStageCalib(string directory)
        {
            try
            {
                string paraFile = Path.Combine(directory, "WaferStageCalibParams.txt");
                // A missing or empty file is logged and reported as false instead of thrown,
                // unlike the other methods here.
                if (!File.Exists(paraFile))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到WaferStageCalibParams文件");
                    return false;
                }
                string[] paras = File.ReadAllLines(paraFile);
                if (paras.Count() == 0)
                {
                    ErrorLog.Instance.WriteErrorLog("未找到WaferStageCalib相关参数");
                    return false;
                }
                // Lines are read by position: 0 the real-to-stage affine, 1 the stage-to-real
                // affine, 2 the row pitch, 3 the column pitch, matching SaveWaferStageCalib's
                // write order.
                string[] camRealToWaferline = paras[0].Split('\t');
                _camRealToWafer = new double[6] { double.Parse(camRealToWaferline[1]), double.Parse(camRealToWaferline[2]), double.Parse(camRealToWaferline[3]),
                    double.Parse(camRealToWaferline[4]), double.Parse(camRealToWaferline[5]), double.Parse(camRealToWaferline[6]) };

                string[] waferToCamRealline = paras[1].Split('\t');
                _waferToCamReal = new double[6] { double.Parse(waferToCamRealline[1]), double.Parse(waferToCamRealline[2]), double.Parse(waferToCamRealline[3]),
                    double.Parse(waferToCamRealline[4]), double.Parse(waferToCamRealline[5]), double.Parse(waferToCamRealline[6]) };

                string[] rowdistanceline = paras[2].Split('\t');
                _rowDistance = double.Parse(rowdistanceline[1]);

                string[] coldistanceline = paras[3].Split('\t');
                _colDistance = double.Parse(coldistanceline[1]);

                string motionFile = Path.Combine(directory, "WaferStageCalib#Motion .txt");
                if (!File.Exists(motionFile))
                {
                    ErrorLog.Instance.WriteErrorLog("未找到WaferStageCalib#Motion文件");
                    return false;
                }
                string[] motions = File.ReadAllLines(motionFile);
                if (motions.Count() == 0)
                {
                    ErrorLog.Instance.WriteErrorLog("未找到WaferStageCalib#Motion相关参数");
                    return false;
                }
                string[] counts = motions[0].Split('\t');
                // Row and column counts from the header size the rebuilt table; the old table is
                // discarded before any node line is parsed.
                int row = int.Parse(counts[0]);
                int col = int.Parse(counts[1]);
                _truthTableItemDir = new Dictionary<int, Dictionary<int, TruthTableItem>>();

                Enumerable.Range(0, row).ToList().ForEach(i =>
                {
                    _truthTableItemDir.Add(i, new Dictionary<int, TruthTableItem>());
                    Enumerable.Range(0, col).ToList().ForEach(j =>
                    {
                        _truthTableItemDir[i].Add(j, new TruthTableItem(0, 0, 0, 0));
                    });
                });

                for (int i = 0; i < row; i++)
                {
                    for (int j = 0; j < col; j++)
                    {
                        string[] truthTableItem = motions[i * col + j + 1].Split('\t');
                        _truthTableItemDir[i][j] = new TruthTableItem(double.Parse(truthTableItem[0]), double.Parse(truthTableItem[1])
                            , double.Parse(truthTableItem[2]), double.Parse(truthTableItem[3]));
                    }
                }
                ErrorLog.Instance.WriteErrorLog("加载Wafer龙门运动系成功");
                return true;
            }
            catch (Exception)
            {
                // Any parse or index error is logged and turned into false; fields assigned before
                // the failure, such as the matrices or a partly filled table, keep their new
                // values.
                ErrorLog.Instance.WriteErrorLog("加载Wafer龙门运动系失败");
                return false;
            }

        }
    }
}

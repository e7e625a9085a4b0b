/*
 * Builds row-and-column die maps from detected die positions. Points are first split by measured
 * angle into map candidates and patch points, then deduplicated. The candidates are rotated about
 * a centre read from RotateCentre.ini so the die rows line up with the axes. A pitch-sized search
 * window then walks that frame cell by cell over a Grid, and each match is taken out so it fills
 * only one cell. Matched or predicted cells are rotated back into UpMap, and whatever the walk
 * leaves becomes PatchPos. HeadDirectionParams.txt and WorkAreaSizeParams.txt, written by
 * SetDirection and SetWorkArea in the format their readers parse, must exist in file_dirctory
 * before any map or dedup method runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALVAVO.JM1Params;
using SemiconductorVisionAlgorithm.SemiParams;
using System.IO;
using SemiconductorVisionAlgorithm.SemiComAlgorithm;
using IniFileHelper;
using System.Diagnostics;
using SemiconductorVisionAlgorithm.IMAL2LAB;
using MvkDotNet64;

namespace GALVAVO
{
    /// <summary>
    /// One instance carries results between calls: every GenWaferMap* call and GenWaferTotal
    /// replace UpMap and PatchPos, so read them before the next call.
    /// </summary>
    public class GenCroodMap
    {
        /// <summary>
        /// Keyed by row index, then column index. GenWaferMapBy* use keys 0..N-1, while
        /// GenWaferTotal uses keys centred on zero, including negative ones.
        /// </summary>
        private Dictionary<int, Dictionary<int, RecheckDiePoint>> _upmap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();

        private Dictionary<int, Dictionary<int, WaferPoint>> _downmap = new Dictionary<int, Dictionary<int, WaferPoint>>();

        /// <summary>
        /// Points that did not become map cells: angle outliers appended by the Extract methods, or
        /// grid leftovers after a map walk. Map methods replace the list rather than appending to
        /// it.
        /// </summary>
        private List<RecheckDiePoint> _patchpos = new List<RecheckDiePoint>();

        /// <summary>
        /// Patch points whose angle deviation exceeded the tolerance in RemovePatchExcepetPt. This
        /// class only ever appends to it.
        /// </summary>
        private List<RecheckDiePoint> _exceptpos = new List<RecheckDiePoint>();

        public Dictionary<int, Dictionary<int, RecheckDiePoint>> UpMap
        {
            get { return _upmap; }
            set { _upmap = value; }
        }


        public Dictionary<int, Dictionary<int, WaferPoint>> DownMap
        {
            get { return _downmap; }
            set { _downmap = value; }
        }

        public List<RecheckDiePoint> PatchPos
        {
            get { return _patchpos; }
            set { _patchpos = value; }
        }
        public List<RecheckDiePoint> ExceptPos
        {
            get { return _exceptpos; }
            set { _exceptpos = value; }
        }

        /// <summary>
        /// 坐标系旋转变换
        /// </summary>
        private bool RotatePointsNew(string file_dirctory,List<RecheckDiePoint> points, double FirstposRow, double FirstposCol, double angle, out double rotatefirstrow, out double rotatefirstcol, out List<RecheckDiePoint> rotatedPoints, out Point rotateCenter)
        {
            // Both outs are assigned before the try so the method compiles; on failure the catch
            // rethrows, so callers never see partial results.
            rotatedPoints = new List<RecheckDiePoint>();
            // Parallel.ForEach adds from several threads, so this collector is locked. The output
            // order is therefore not the input order, and nothing downstream may rely on index
            // correspondence with points.
            List<RecheckDiePoint> rotatedPoints1 = new List<RecheckDiePoint>();
            rotatefirstrow = 0;
            rotatefirstcol = 0;

            try
            {
                Point _rotateCenter = new Point();
                // Only the first section of RotateCentre.ini is read. Its third and fourth values
                // are taken as the centre X and Y, so that section needs at least four keys or the
                // indexing throws.
                List<string> Sections = IniHelper.GetAllSectionNames(file_dirctory + "\\RotateCentre.ini");
                IniHelper.GetAllKeyValues(Sections[0], out string[] keys, out string[] values, file_dirctory + "\\RotateCentre.ini");
                _rotateCenter = new Point(Convert.ToDouble(values[2]), Convert.ToDouble(values[3]));
                rotateCenter = _rotateCenter;
                // Degrees to radians. Example: angle 90 gives cos 0 and sin 1, so a point 10 units
                // right of the centre maps to 10 units above it on +Y (rotatedX = cx, rotatedY =
                // cy + 10).
                double angleRadians = (Math.PI * angle) / 180.0;
                double Cos1 = Math.Cos(angleRadians);
                double Sin1 = Math.Sin(angleRadians);
                Parallel.ForEach(points, point =>
                {
                    // Standard 2-D rotation about the centre. The new point always gets State true
                    // whatever the input State was, and it keeps the input Angle.
                    double rotatedX = (point.X - _rotateCenter.X) * Cos1 - (point.Y - _rotateCenter.Y) * Sin1 + _rotateCenter.X;
                    double rotatedY = ((point.Y - _rotateCenter.Y) * Cos1) + ((point.X - _rotateCenter.X) * Sin1) + _rotateCenter.Y;
                    lock (rotatedPoints1)
                    {
                        rotatedPoints1.Add(new RecheckDiePoint(rotatedX, rotatedY, true, point.Angle));
                    }
                });

                rotatedPoints = new List<RecheckDiePoint>(rotatedPoints1);
                Point rotatefirstpoint = new Point();

                // The first position is passed as X = column, Y = row and rotated with the same
                // centre and angle. This keeps the walk's starting cell in the same frame as the
                // rotated points.
                ComAlgorithm.Instance.CalculateCentreRotation(new Point(FirstposCol, FirstposRow), new Point(_rotateCenter.X, _rotateCenter.Y), angle, ref rotatefirstpoint);
                rotatefirstrow = rotatefirstpoint.Y;
                rotatefirstcol = rotatefirstpoint.X;
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a missing ini file, too few values or a non-numeric
                // value, is rethrown wrapped with the inner exception text.
                throw new ApplicationException("计算旋转点失败" + e.ToString());

            }
        }


        /// <summary>
        /// Same rotation as RotatePointsNew, without the first position. Map methods call it with
        /// -angle to bring leftover grid points back from the de-skewed frame into the original
        /// frame.
        /// </summary>
        internal bool RotatePoints(string file_dirctory, List<RecheckDiePoint> points, double angle, out List<RecheckDiePoint> rotatedPoints, out Point rotateCenter)
        {
            rotatedPoints = new List<RecheckDiePoint>();
            rotateCenter = new Point();
            List<RecheckDiePoint> rotatedPoints1 = new List<RecheckDiePoint>();
            try
            {
                Point _rotateCenter = new Point();
                List<string> Sections = IniHelper.GetAllSectionNames(file_dirctory + "\\RotateCentre.ini");
                IniHelper.GetAllKeyValues(Sections[0], out string[] keys, out string[] values, file_dirctory + "\\RotateCentre.ini");
                _rotateCenter = new Point(Convert.ToDouble(values[2]), Convert.ToDouble(values[3]));
                rotateCenter = _rotateCenter;
                double angleRadians = (Math.PI * angle) / 180.0;
                double Cos1 = Math.Cos(angleRadians);
                double Sin1 = Math.Sin(angleRadians);
                Parallel.ForEach(points, point =>
                {
                    double rotatedX = (point.X - _rotateCenter.X) * Cos1 - (point.Y - _rotateCenter.Y) * Sin1 + _rotateCenter.X;
                    double rotatedY = ((point.Y - _rotateCenter.Y) * Cos1) + ((point.X - _rotateCenter.X) * Sin1) + _rotateCenter.Y;
                    lock (rotatedPoints1)
                    {
                        rotatedPoints1.Add(new RecheckDiePoint(rotatedX, rotatedY, true, point.Angle));
                    }
                });

                rotatedPoints = new List<RecheckDiePoint>(rotatedPoints1);

                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("计算旋转点失败" + e.ToString());

            }
        }


        /// <summary>
        /// Deduplicates points within threshold using a Grid bounded by the rectangular work area
        /// that GetWorkArea derives from the first position and head direction. Flag is set only on
        /// success; on failure an ApplicationException is thrown instead of returning false.
        /// </summary>
        private bool RemoveSamePtByGrid(string file_dirctory,List<RecheckDiePoint> points, double threshold, double firstposrow, double firstposcol, out bool Flag, out List<RecheckDiePoint> expt)
        {
            Flag = false;
            expt = new List<RecheckDiePoint>();
            try
            {
                GetDirection(file_dirctory, out int Xdir, out int Ydir);
                GetWorkArea(file_dirctory, Xdir, Ydir, firstposrow, firstposcol, out Rectangle1 rect);
                // The Grid is built over the work-area rectangle. Points outside it depend on how
                // Grid treats them, so the work-area size must cover every input point.
                Grid PatchGrid = new Grid(rect.Start_X, rect.Start_Y, rect.End_X, rect.End_Y, 50, 50, points);
                Debug.WriteLine(DateTime.Now.ToString() + ":读取配方参数以及生产坐标网格成功");
                // The deduplicated result is copied into a new list, so later edits to expt do not
                // touch the Grid's storage.
                expt = new List<RecheckDiePoint>(PatchGrid.RemoveDuplicatePoints(threshold));
                Debug.WriteLine(DateTime.Now.ToString() + ":网格去重成功");
                Flag = true;
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("去重失败:" + e.ToString());
            }
        }

        /// <summary>
        /// Like RemoveSamePtByGrid, but the grid bounds come from the wafer size around the
        /// rotation centre instead of the first position and head direction.
        /// </summary>
        private bool RemoveSamePtByGridCircle(string file_dirctory,List<RecheckDiePoint> points, double threshold,double waferSizeX,double waferSizeY, out bool Flag, out List<RecheckDiePoint> expt)
        {
            Flag = false;
            expt = new List<RecheckDiePoint>();
            try
            {
                GetWorkAreaCircle(file_dirctory, waferSizeX, waferSizeY, out Rectangle1 rect);
                Grid PatchGrid = new Grid(rect.Start_X, rect.Start_Y, rect.End_X, rect.End_Y, 50, 50, points);
                Debug.WriteLine(DateTime.Now.ToString() + ":读取配方参数以及生产坐标网格成功");
                expt = new List<RecheckDiePoint>(PatchGrid.RemoveDuplicatePoints(threshold));
                Debug.WriteLine(DateTime.Now.ToString() + ":网格去重成功");
                Flag = true;
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("去重失败:" + e.ToString());
            }
        }

        /// <summary>
        /// Merges PatchPos points closer than threshold (as judged by JgEqual) pairwise, in place,
        /// then drops the merged-away entries.
        /// </summary>
        private bool RemoveSamePtPatch(double threshold, out bool Flag)
        {
            Flag = false;
            try
            {
                // With zero or one point there is nothing to merge, but the filter below still
                // runs and drops any inactive point.
                if (PatchPos.Count > 1)
                {
                    for (int i = 0; i < PatchPos.Count; i++)
                    {
                        // A point already merged into a later one is inactive and is skipped as
                        // the left-hand side of a merge.
                        if (PatchPos[i].State)
                        {
                            for (int j = i + 1; j < PatchPos.Count; j++)
                            {
                                if (JgEqual(threshold, PatchPos[i], PatchPos[j]))
                                {
                                    // The merged point is the midpoint and is stored at j, so it
                                    // can absorb further neighbours when the outer loop reaches j.
                                    // Example: (100,100) and (101,100) with threshold 2 give
                                    // JgEqual value 0.5, so j becomes (100.5,100).
                                    PatchPos[j] = new RecheckDiePoint((PatchPos[i].X + PatchPos[j].X) / 2, (PatchPos[i].Y + PatchPos[j].Y) / 2, true, PatchPos[j].Angle);
                                    // Position i is blanked to (0,0) with State false instead of
                                    // being removed, so indices stay valid while both loops run.
                                    PatchPos[i] = new RecheckDiePoint(0, 0, false, 0);
                                }
                            }
                        }
                    }
                }
                // Compacts the list; only points with State true survive, which includes every
                // midpoint produced above.
                PatchPos = PatchPos.Where(p => p.State).ToList();
                Flag = true;
                return true;
            }
            catch (SystemException ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Reads the X and Y head direction signs that GetWorkArea and every walk use to decide
        /// which way successive columns and rows lie.
        /// </summary>
        private void GetDirection(string file_dirctory, out int Xdir, out int Ydir)
        {
            string filePath = System.IO.Path.Combine(file_dirctory, "HeadDirectionParams.txt");

            // A missing file is an error rather than a fallback; only an existing but empty file
            // yields defaults.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                throw new ArgumentException("HeadDirectionParams File path is null, empty, or the file does not exist.");
            }

            string[] ParamsLines = File.ReadAllLines(filePath);

            // An empty file yields the defaults Xdir 1 and Ydir -1.
            if (ParamsLines.Count() == 0)
            {
                Xdir = 1;
                Ydir = -1;
            }
            else
            {
                // Matches SetDirection's layout "label<TAB>value<TAB>", so splitting on tab puts
                // the value at index 1. A non-empty file needs at least two lines.
                string[] line1 = ParamsLines[0].Split('\t');
                string[] line2 = ParamsLines[1].Split('\t');
                Xdir = int.Parse(line1[1]);
                Ydir = int.Parse(line2[1]);
            }
        }


        /// <summary>
        /// Builds the search rectangle from the first die position. It extends size_col along X and
        /// size_row along Y in the head direction, with a fixed 15-unit margin behind the first
        /// position.
        /// </summary>
        private void GetWorkArea(string file_dirctory, int Xdir, int Ydir, double FirstposRow, double FirstposCol, out Rectangle1 rect)
        {
            string filePath = System.IO.Path.Combine(file_dirctory, "WorkAreaSizeParams.txt");

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                throw new ArgumentException("WorkAreaSizeParams File path is null, empty, or the file does not exist.");
            }

            double size_row = 0;
            double size_col = 0;

            string[] ParamsLines = File.ReadAllLines(filePath);

            size_row = Double.Parse(ParamsLines[0]);
            size_col = Double.Parse(ParamsLines[1]);

            rect = new Rectangle1(0, 0, 0, 0);

            // Only -1 counts as negative; any other value takes the positive branch. Example: Xdir
            // 1, Ydir -1, first row 100, column 50, size_row 200, size_col 300 gives X 35..350 and
            // Y -100..115.
            if (Xdir == -1 )
            {
                if(Ydir == -1)
                {
                    rect = new Rectangle1(FirstposCol - size_col, FirstposRow - size_row, FirstposCol + 15, FirstposRow + 15);
                }
                else
                {
                    rect = new Rectangle1(FirstposCol - size_col, FirstposRow - 15, FirstposCol + 15, FirstposRow + size_row);
                }
            }
            else 
            {
                if (Ydir == -1)
                {
                    rect = new Rectangle1(FirstposCol - 15, FirstposRow - size_row, FirstposCol + size_col, FirstposRow + 15);
                }
                else
                {
                    rect = new Rectangle1(FirstposCol - 15, FirstposRow - 15, FirstposCol + size_col, FirstposRow + size_row);
                }
            }
        }

        /// <summary>
        /// Builds a rectangle centred on the rotation centre from RotateCentre.ini, spanning the
        /// wafer size plus a 20-unit margin on every side. It still requires WorkAreaSizeParams.txt
        /// to exist and parse.
        /// </summary>
        private void GetWorkAreaCircle(string file_dirctory, double waferSizeX, double waferSizeY, out Rectangle1 rect)
        {
            string filePath = System.IO.Path.Combine(file_dirctory, "WorkAreaSizeParams.txt");

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                throw new ArgumentException("WorkAreaSizeParams File path is null, empty, or the file does not exist.");
            }

            double size_row = 0;
            double size_col = 0;

            string[] ParamsLines = File.ReadAllLines(filePath);

            size_row = Double.Parse(ParamsLines[0]);
            size_col = Double.Parse(ParamsLines[1]);
            Point _rotateCenter = new Point();
            List<string> Sections = IniHelper.GetAllSectionNames(file_dirctory + "\\RotateCentre.ini");
            IniHelper.GetAllKeyValues(Sections[0], out string[] keys, out string[] values, file_dirctory + "\\RotateCentre.ini");
            _rotateCenter = new Point(Convert.ToDouble(values[2]), Convert.ToDouble(values[3]));

            // Example: centre (500,500) and a 300 x 300 wafer give X and Y both 330..670.
            rect = new Rectangle1(_rotateCenter.X - waferSizeX / 2 - 20, _rotateCenter.Y - waferSizeY / 2 - 20, _rotateCenter.X + waferSizeX / 2 + 20, _rotateCenter.Y + waferSizeY / 2 + 20);
        }

        /// <summary>
        /// Writes the file that GetDirection parses back: two tab-separated lines holding the X and
        /// Y signs.
        /// </summary>
        internal void SetDirection(string file_dirctory, int Xdir, int Ydir)
        {
            string filePath = System.IO.Path.Combine(file_dirctory, "HeadDirectionParams.txt");
            // Truncates or creates the file first, so the append-mode writer below leaves exactly
            // these two lines.
            File.Create(filePath).Close();
            //将某个字符串写入到文件中
            using (StreamWriter sw = new StreamWriter(filePath, true))
            {
                sw.WriteLine("XHeadDirection:" + "\t" + Xdir.ToString() + "\t");
                sw.WriteLine("YHeadDirection:" + "\t" + Ydir.ToString() + "\t");
            }
        }

        internal void SetWorkArea(string file_dirctory, double heightY, double widthX)
        {
            try
            {
                string filePath = System.IO.Path.Combine(file_dirctory, "WorkAreaSizeParams.txt");
                // FileMode.Create overwrites any previous content, so the file always holds just
                // these two values.
                using (var stream = new StreamWriter(File.Open(filePath, System.IO.FileMode.Create)))
                {
                    stream.WriteLine(heightY);
                    stream.WriteLine(widthX);
                }
            }
            catch (Exception e1)
            {
                throw new Exception("发生错误：" + e1.Message);
            }
        }

        /// <summary>
        /// Builds UpRowNumber x UpColNumber UpMap column by column. Inside each column it walks
        /// rows one pitch at a time in the de-skewed frame. Leftover points become PatchPos.
        /// </summary>
        internal bool GenWaferMapByY(string file_dirctory,List<RecheckDiePoint> EXP, double angle, double UpRowDistance, double UpColDistance, int UpRowNumber, int UpColNumber, double FirstposRow, double FirstposCol)
        {
            try
            {
                GetDirection(file_dirctory, out int Xdir, out int Ydir);
                // EXP and the first position are rotated by angle so that die rows and columns
                // line up with the X and Y axes for the pitch stepping below.
                RotatePointsNew(file_dirctory,EXP, FirstposRow, FirstposCol,angle,out double FirstPosRow_Rotation,out double FirstPosCol_Rotation,out List<RecheckDiePoint> rotatedPoints,out Point rotateCenter);
                Dictionary<int, Dictionary<int, RecheckDiePoint>> UpMaprotate = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                // UpMap is replaced and pre-filled with default points so every row and column key
                // exists before indexed assignment. UpMaprotate holds the same cells in the
                // rotated frame.
                UpMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                Enumerable.Range(0, UpRowNumber).ToList().ForEach(i =>
                {
                    UpMap.Add(i, new Dictionary<int, RecheckDiePoint>());
                    UpMaprotate.Add(i, new Dictionary<int, RecheckDiePoint>());
                    Enumerable.Range(0, UpColNumber).ToList().ForEach(j =>
                    {
                        UpMap[i].Add(j, new RecheckDiePoint());
                        UpMaprotate[i].Add(j, new RecheckDiePoint());
                    });
                });

                Point rotatedFirstPos = new Point(FirstPosCol_Rotation, FirstPosRow_Rotation);
                GetWorkArea(file_dirctory,Xdir, Ydir, FirstPosRow_Rotation, FirstPosCol_Rotation, out Rectangle1 rect);
                RecheckDiePoint startpt = new RecheckDiePoint();
                // The search half-window is pitch / 2.5, so the window spans 0.8 of a pitch.
                // Example: a column pitch of 10 gives ±4 along X.
                double x0 = UpColDistance / 2.5;
                double y0 = UpRowDistance / 2.5;
                // The negated angle lets the inline formulas below undo the earlier rotation and
                // return each cell to the original frame about the same centre.
                double angleRadians = (Math.PI * -angle) / 180.0;
                double Cos1 = Math.Cos(angleRadians);
                double Sin1 = Math.Sin(angleRadians);

                // The Grid holds every rotated point; each cell match removes one, so what remains
                // at the end are points no cell claimed.
                Grid PatchGridRotation = new Grid(rect.Start_X, rect.Start_Y, rect.End_X, rect.End_Y, 50, 50, rotatedPoints);

                for (int Coln = 0; Coln < UpColNumber; Coln++)
                {
                    // Only column 0 starts at the rotated first position; later columns use the
                    // startpt computed at the end of the previous column.
                    if (Coln == 0) startpt = new RecheckDiePoint(rotatedFirstPos.X, rotatedFirstPos.Y, true,0);
                    RecheckDiePoint currert_step_start_point = new RecheckDiePoint(startpt.X, startpt.Y, true,0);
                    for (int Rown = 0; Rown < UpRowNumber; Rown++)
                    {
                        // Returns the first grid point inside the window, with State false if
                        // there is none, and takes it out of the grid so it cannot fill a second
                        // cell.
                        RecheckDiePoint rotate_point = PatchGridRotation.GetPointsInRegionFirstAndDelete(currert_step_start_point.X - x0, currert_step_start_point.Y - y0, currert_step_start_point.X + x0, currert_step_start_point.Y + y0);
                        if (rotate_point.State)
                        {
                            // A found cell stores the actual die position. Stepping from it in the
                            // next line lets small pitch errors correct themselves instead of
                            // accumulating.
                            UpMaprotate[Rown][Coln] = new RecheckDiePoint(rotate_point.X, rotate_point.Y, rotate_point.State, rotate_point.Angle);

                            double rotatedX_0 = ((rotate_point.X - rotateCenter.X)) * Cos1 - ((rotate_point.Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY_0 = ((rotate_point.Y - rotateCenter.Y)) * Cos1 + ((rotate_point.X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            UpMap[Rown][Coln] = new RecheckDiePoint(rotatedX_0, rotatedY_0, true, rotate_point.Angle);
                        }
                        else
                        {
                            // With no die in the window, the predicted position is kept with State
                            // false so the grid stays regular and stepping continues from the
                            // prediction.
                            UpMaprotate[Rown][Coln] = new RecheckDiePoint(currert_step_start_point.X, currert_step_start_point.Y, false, currert_step_start_point.Angle);
                            double rotatedX_0 = ((currert_step_start_point.X - rotateCenter.X)) * Cos1 - ((currert_step_start_point.Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY_0 = ((currert_step_start_point.Y - rotateCenter.Y)) * Cos1 + ((currert_step_start_point.X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            UpMap[Rown][Coln] = new RecheckDiePoint(rotatedX_0, rotatedY_0, false, 0);
                        }
                        // The next row is expected one row pitch further along Y in the head
                        // direction, measured from this cell's stored position.
                        currert_step_start_point = new RecheckDiePoint(UpMaprotate[Rown][Coln].X, UpMaprotate[Rown][Coln].Y + Ydir * UpRowDistance, false, 0);
                    }
                    // By default the next column starts one column pitch beyond row 0 of this
                    // column. The loop below may replace that with a better anchor.
                    startpt = new RecheckDiePoint(UpMaprotate[0][Coln].X + Xdir * UpColDistance, UpMaprotate[0][Coln].Y, false, 0);
                    // Only the first third of the rows is searched for an anchor. Example: 10 rows
                    // gives rows 0..2.
                    int UpRownumFind = (int)Math.Floor(UpRowNumber / 3.0);
                    for (int findRow = 0; findRow < UpRownumFind; findRow++)
                    {

                        if (UpMaprotate[findRow][Coln].State)
                        {
                            // The first found die in that range is stepped one column over and
                            // projected back to row 0. Example: Ydir 1, pitch 10 and a die found
                            // at row 1 with Y 120 give a start Y of 110.
                            startpt = new RecheckDiePoint(UpMaprotate[findRow][Coln].X + Xdir * UpColDistance, UpMaprotate[findRow][Coln].Y - findRow * Ydir * UpRowDistance, false, 0);
                            break;
                        }

                    }

                }
                // Points never matched to a cell are rotated back by -angle and replace PatchPos.
                List<RecheckDiePoint> rotatepatch = new List<RecheckDiePoint>(PatchGridRotation.GetAllPoints());
                RotatePoints(file_dirctory,rotatepatch ,-angle, out List<RecheckDiePoint> patchPoints, out _);
                PatchPos = new List<RecheckDiePoint>(patchPoints);
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("保存Map图失败" + e.ToString());
            }
        }

        /// <summary>
        /// Row-major counterpart of GenWaferMapByY: each row walks across columns, and the next
        /// row's start is derived from the first third of this row's columns.
        /// </summary>
        public bool GenWaferMapByX(string file_dirctory,List<RecheckDiePoint> EXP, double angle, double UpRowDistance, double UpColDistance, int UpRowNumber, int UpColNumber, double FirstposRow, double FirstposCol)
        {
            try
            {
                GetDirection(file_dirctory, out int Xdir, out int Ydir);
                RotatePointsNew(file_dirctory,EXP, FirstposRow, FirstposCol, angle, out double FirstPosRow_Rotation, out double FirstPosCol_Rotation, out List<RecheckDiePoint> rotatedPoints, out Point rotateCenter);

                Dictionary<int, Dictionary<int, RecheckDiePoint>> UpMaprotate = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                UpMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                Enumerable.Range(0, UpRowNumber).ToList().ForEach(i =>
                {
                    UpMap.Add(i, new Dictionary<int, RecheckDiePoint>());
                    UpMaprotate.Add(i, new Dictionary<int, RecheckDiePoint>());
                    Enumerable.Range(0, UpColNumber).ToList().ForEach(j =>
                    {
                        UpMap[i].Add(j, new RecheckDiePoint());
                        UpMaprotate[i].Add(j, new RecheckDiePoint());
                    });
                });
    
                Point rotatedFirstPos = new Point(FirstPosCol_Rotation, FirstPosRow_Rotation);
                GetWorkArea(file_dirctory,Xdir, Ydir, FirstPosRow_Rotation, FirstPosCol_Rotation, out Rectangle1 rect);
                RecheckDiePoint startpt = new RecheckDiePoint();
                double x0 = UpColDistance / 2.5;
                double y0 = UpRowDistance / 2.5;
                double angleRadians = (Math.PI * -angle) / 180.0;
                double Cos1 = Math.Cos(angleRadians);
                double Sin1 = Math.Sin(angleRadians);

                Grid PatchGridRotation = new Grid(rect.Start_X, rect.Start_Y, rect.End_X, rect.End_Y, 50, 50, rotatedPoints);

                // Only row 0 starts at the rotated first position; later rows use the startpt
                // computed after the previous row.
                for (int Rown = 0; Rown < UpRowNumber; Rown++)
                {
                    if (Rown == 0)
                       startpt = new RecheckDiePoint(rotatedFirstPos.X, rotatedFirstPos.Y, true,0);
                    RecheckDiePoint currert_step_start_point = new RecheckDiePoint(startpt.X, startpt.Y, true,0);
                    for (int Coln = 0; Coln < UpColNumber; Coln++)
                    {
                        RecheckDiePoint rotate_point = PatchGridRotation.GetPointsInRegionFirstAndDelete(currert_step_start_point.X - x0, currert_step_start_point.Y - y0, currert_step_start_point.X + x0, currert_step_start_point.Y + y0);
                        if (rotate_point.State)
                        {
                            UpMaprotate[Rown][Coln] = new RecheckDiePoint(rotate_point.X, rotate_point.Y, rotate_point.State, rotate_point.Angle);

                            double rotatedX_0 = ((rotate_point.X - rotateCenter.X)) * Cos1 - ((rotate_point.Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY_0 = ((rotate_point.Y - rotateCenter.Y)) * Cos1 + ((rotate_point.X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            UpMap[Rown][Coln] = new RecheckDiePoint(rotatedX_0, rotatedY_0, true, rotate_point.Angle);
                        }
                        else
                        {
                            UpMaprotate[Rown][Coln] = new RecheckDiePoint(currert_step_start_point.X, currert_step_start_point.Y, false, currert_step_start_point.Angle);
                            double rotatedX_0 = ((currert_step_start_point.X - rotateCenter.X)) * Cos1 - ((currert_step_start_point.Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY_0 = ((currert_step_start_point.Y - rotateCenter.Y)) * Cos1 + ((currert_step_start_point.X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            UpMap[Rown][Coln] = new RecheckDiePoint(rotatedX_0, rotatedY_0, false, 0);
                        }
                        // The next column is one column pitch along X in the head direction from
                        // this cell's stored position.
                        currert_step_start_point = new RecheckDiePoint(UpMaprotate[Rown][Coln].X + Xdir * UpColDistance, UpMaprotate[Rown][Coln].Y, false, 0);
                    }
                    // Default start of the next row is column 0 of this row, moved one row pitch
                    // along Y.
                    startpt = new RecheckDiePoint(UpMaprotate[Rown][0].X, UpMaprotate[Rown][0].Y + Ydir * UpRowDistance, false, 0);
                    // Only the first floor(UpColNumber / 3) columns are searched for an anchor;
                    // fewer than three columns means none are searched and the default stands.
                    int UpColnumFind  = (int)Math.Floor(UpColNumber / 3.0);
                    for (int findCol = 0; findCol < UpColnumFind; findCol++)
                    {

                        if (UpMaprotate[Rown][findCol].State)
                        {
                            // The first found die is moved one row pitch along Y and projected
                            // back findCol column pitches along X to column 0.
                            startpt = new RecheckDiePoint(UpMaprotate[Rown][findCol].X - findCol * Xdir * UpColDistance, UpMaprotate[Rown][findCol].Y + Ydir * UpRowDistance, false, 0);
                            break;
                        }

                    }

                }
                // Unclaimed grid points are rotated back and become PatchPos, as in the other
                // walks.
                List<RecheckDiePoint> rotatepatch = new List<RecheckDiePoint>(PatchGridRotation.GetAllPoints());
                RotatePoints(file_dirctory, rotatepatch, -angle, out List<RecheckDiePoint> patchPoints, out _);
                PatchPos = new List<RecheckDiePoint>(patchPoints);
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("保存Map图失败" + e.ToString());
            }
        }

        /// <summary>
        /// Row-major map built outward from a middle column. Each row walks backward from a start
        /// column (list1) and forward from the next column (list2), then stores both halves in
        /// UpMap around Position.
        /// </summary>
        public bool GenWaferMapByXMid(string file_dirctory,List<RecheckDiePoint> EXP, double angle, double UpRowDistance, double UpColDistance, int UpRowNumber, int UpColNumber, double FirstposRow, double FirstposCol)
        {
            try
            {
                GetDirection(file_dirctory, out int Xdir, out int Ydir);
                RotatePointsNew(file_dirctory,EXP, FirstposRow, FirstposCol, angle, out double FirstPosRow_Rotation, out double FirstPosCol_Rotation, out List<RecheckDiePoint> rotatedPoints, out Point rotateCenter);

                Dictionary<int, Dictionary<int, RecheckDiePoint>> UpMaprotate = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                UpMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                Enumerable.Range(0, UpRowNumber).ToList().ForEach(i =>
                {
                    UpMap.Add(i, new Dictionary<int, RecheckDiePoint>());
                    UpMaprotate.Add(i, new Dictionary<int, RecheckDiePoint>());
                    Enumerable.Range(0, UpColNumber).ToList().ForEach(j =>
                    {
                        UpMap[i].Add(j, new RecheckDiePoint());
                        UpMaprotate[i].Add(j, new RecheckDiePoint());
                    });
                });

                Point rotatedFirstPos = new Point(FirstPosCol_Rotation, FirstPosRow_Rotation);
                GetWorkArea(file_dirctory,Xdir, Ydir, FirstPosRow_Rotation, FirstPosCol_Rotation, out Rectangle1 rect);
                RecheckDiePoint startpt = new RecheckDiePoint();
                double x0 = UpColDistance / 2.5;
                double y0 = UpRowDistance / 2.5;
                double angleRadians = (Math.PI * -angle) / 180.0;
                double Cos1 = Math.Cos(angleRadians);
                double Sin1 = Math.Sin(angleRadians);

                Grid PatchGridRotation = new Grid(rect.Start_X, rect.Start_Y, rect.End_X, rect.End_Y, 50, 50, rotatedPoints);
                // Number of cells walked backward from startpt, including startpt itself.
                int Rownnum = 1;
                // Number of cells walked forward starting one pitch past startpt. The two counts
                // always add up to UpColNumber.
                int Columnnum = UpColNumber - 1;
                bool Changedir = false;
                int Position = 0;
                // The first pass treats the first position as column 0, so nearly the whole first
                // row is scanned forward to locate a middle anchor.
                startpt = new RecheckDiePoint(rotatedFirstPos.X, rotatedFirstPos.Y, true,0);
                for (int Rown = 0; Rown < UpRowNumber; Rown++)
                {
                    List<RecheckDiePoint> list1 = new List<RecheckDiePoint>();
                    // The same start feeds both walks: list1 begins at startpt itself and list2
                    // one column pitch beyond it.
                    RecheckDiePoint currert_step_start_point = new RecheckDiePoint(startpt.X, startpt.Y, false,0);
                    for (int Col = 0; Col < Rownnum; Col++)
                    {
                        RecheckDiePoint rotate_point = PatchGridRotation.GetPointsInRegionFirstAndDelete(currert_step_start_point.X - x0, currert_step_start_point.Y - y0, currert_step_start_point.X + x0, currert_step_start_point.Y + y0);
                        if (rotate_point.State)
                        {
                            list1.Add(new RecheckDiePoint(rotate_point.X, rotate_point.Y, rotate_point.State, rotate_point.Angle));
                        }
                        else
                        {
                            list1.Add(new RecheckDiePoint(currert_step_start_point.X, currert_step_start_point.Y, false, currert_step_start_point.Angle));
                        }
                        // The backward walk steps against the head direction from each stored
                        // cell, found or predicted.
                        currert_step_start_point = new RecheckDiePoint(list1[Col].X - Xdir * UpColDistance, list1[Col].Y, false, 0);
                    }
                    List<RecheckDiePoint> list2 = new List<RecheckDiePoint>();
                    // The forward walk begins one pitch past startpt so the start column belongs
                    // only to list1.
                    RecheckDiePoint currert_step_start_point1 = new RecheckDiePoint(startpt.X + Xdir * UpColDistance, startpt.Y, false, 0);
                    for (int Col = 0; Col < Columnnum; Col++)
                    {
                        RecheckDiePoint rotate_point = PatchGridRotation.GetPointsInRegionFirstAndDelete(currert_step_start_point1.X - x0, currert_step_start_point1.Y - y0, currert_step_start_point1.X + x0, currert_step_start_point1.Y + y0);
                        if (rotate_point.State)
                        {
                            list2.Add(new RecheckDiePoint(rotate_point.X, rotate_point.Y, rotate_point.State, rotate_point.Angle));
                        }
                        else
                        {
                            list2.Add(new RecheckDiePoint(currert_step_start_point1.X, currert_step_start_point1.Y, false, 0));
                        }
                        currert_step_start_point1 = new RecheckDiePoint(list2[Col].X + Xdir * UpColDistance, list2[Col].Y, false, 0);
                    }
                    // The first pass (Changedir false) only picks the anchor column. It writes
                    // nothing to UpMap and is then repeated from row 0.
                    if (!Changedir)
                    {
                        List<RecheckDiePoint> list3 = new List<RecheckDiePoint>();
                        //获取此单列上的图像点进行旋转
                        list3 = list2.Concat(list1).Where(p => p.State).OrderBy(p=>p.X).ToList();

                        // The search removed these points from the grid; adding them back lets the
                        // real pass find them again.
                        for (int i = 0; i < list3.Count; i++)
                        {
                            PatchGridRotation.AddPoint(list3[i]);
                        }
                        // With three or fewer dies found, Position stays 0 and the real pass keeps
                        // the original start and split.
                        if (list3.Count > 3)
                        {
                            // The search starts at the middle column. Example: 9 columns give
                            // Position 4, and list2[3] is column 4 because list2[k] is column k+1.
                            Position = (int)Math.Floor(UpColNumber / 2.0);
                            // If no found die is at or before the middle, this predicted cell
                            // becomes the start and Position stays unchanged.
                            RecheckDiePoint dievision = list2[Position - 1];
                            // Scans back from the middle for the nearest found die. Found at
                            // offset j, the start moves to column Position - j.
                            for (int j = 0; j < Position; j++)
                            {
                                if (list2[Position - 1 - j].State)
                                {
                                    dievision = list2[Position - j - 1];
                                    Position = Position - j;
                                    break;
                                }
                            }
                            // Example: 9 columns with column 4 found give Rownnum 5 (columns 4
                            // down to 0) and Columnnum 4 (columns 5 to 8).
                            startpt = dievision;
                            Rownnum = Position + 1;
                            Columnnum = UpColNumber - Position - 1;
                        }
                        //无论首行找到几颗，都从第 0 行开始写 Map
                        Rown = -1;
                        // From now on each row pass writes UpMap; the index reset just above makes
                        // the loop restart at row 0.
                        Changedir = true;
                    }
                    else
                    {
                        // The next row starts one row pitch along Y from this row's start-column
                        // cell, whether that cell was found or predicted.
                        startpt =new RecheckDiePoint( list1[0].X,list1[0].Y + Ydir * UpRowDistance,list1[0].State, list1[0].Angle);
                        for (int i = 0; i < list1.Count(); i++)
                        {
                            double rotatedX = ((list1[i].X - rotateCenter.X)) * Cos1 - ((list1[i].Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY = ((list1[i].Y - rotateCenter.Y)) * Cos1 + ((list1[i].X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            // list1[i] lies i columns before the start, so it fills key Position -
                            // i and reaches column 0 at the end.
                            UpMap[Rown][Position - i] = new RecheckDiePoint(rotatedX, rotatedY, list1[i].State, list1[i].Angle);
                        }
                        for (int i = 0; i < list2.Count(); i++)
                        {
                            double rotatedX = ((list2[i].X - rotateCenter.X)) * Cos1 - ((list2[i].Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY = ((list2[i].Y - rotateCenter.Y)) * Cos1 + ((list2[i].X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            // list2[i] fills key Position + 1 + i, so the last entry lands on
                            // column UpColNumber - 1.
                            UpMap[Rown][Position + 1 + i] = new RecheckDiePoint(rotatedX, rotatedY, list2[i].State, list2[i].Angle);
                        }
                    }
                }
                // Points no cell claimed, including any not re-found in the real pass, are rotated
                // back and replace PatchPos.
                List<RecheckDiePoint> rotatepatch = new List<RecheckDiePoint>(PatchGridRotation.GetAllPoints());
                RotatePoints(file_dirctory,rotatepatch, -angle, out List<RecheckDiePoint> patchPoints, out _);
                PatchPos = new List<RecheckDiePoint>(patchPoints); 
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("保存Map图失败" + e.ToString());
            }
        }

        /// <summary>
        /// Same two-pass walk as GenWaferMapByXMid, except the anchor search starts at the caller's
        /// startIndex instead of the middle column.
        /// </summary>
        public bool GenWaferMapByXInPut(string file_dirctory,List<RecheckDiePoint> EXP, double angle, double UpRowDistance, double UpColDistance, int UpRowNumber, int UpColNumber, double FirstposRow, double FirstposCol, int startIndex)
        {
            try
            {
                // This exception is thrown inside the try, so callers receive it wrapped with the
                // map-save failure prefix.
                if (startIndex<0 || startIndex >= UpColNumber)
                {
                    throw new ApplicationException("坐标搜索Index超范围" );
                }
                GetDirection(file_dirctory, out int Xdir, out int Ydir);
                RotatePointsNew(file_dirctory,EXP, FirstposRow, FirstposCol, angle, out double FirstPosRow_Rotation, out double FirstPosCol_Rotation, out List<RecheckDiePoint> rotatedPoints, out Point rotateCenter);
                Debug.WriteLine(DateTime.Now.ToString()+":区域坐标旋转刷新成功");
                Dictionary<int, Dictionary<int, RecheckDiePoint>> UpMaprotate = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                UpMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                Enumerable.Range(0, UpRowNumber).ToList().ForEach(i =>
                {
                    UpMap.Add(i, new Dictionary<int, RecheckDiePoint>());
                    UpMaprotate.Add(i, new Dictionary<int, RecheckDiePoint>());
                    Enumerable.Range(0, UpColNumber).ToList().ForEach(j =>
                    {
                        UpMap[i].Add(j, new RecheckDiePoint());
                        UpMaprotate[i].Add(j, new RecheckDiePoint());
                    });
                });

                Point rotatedFirstPos = new Point(FirstPosCol_Rotation, FirstPosRow_Rotation);
                GetWorkArea(file_dirctory,Xdir, Ydir, FirstPosRow_Rotation, FirstPosCol_Rotation, out Rectangle1 rect);
                RecheckDiePoint startpt = new RecheckDiePoint();
                double x0 = UpColDistance / 2.5;
                double y0 = UpRowDistance / 2.5;
                double angleRadians = (Math.PI * -angle) / 180.0;
                double Cos1 = Math.Cos(angleRadians);
                double Sin1 = Math.Sin(angleRadians);

                Grid PatchGridRotation = new Grid(rect.Start_X, rect.Start_Y, rect.End_X, rect.End_Y, 50, 50, rotatedPoints);

                int Rownnum = 1;
                int Columnnum = UpColNumber - 1;
                bool Changedir = false;
                int Position = 0;
                startpt = new RecheckDiePoint(rotatedFirstPos.X, rotatedFirstPos.Y, true,0);
                for (int Rown = 0; Rown < UpRowNumber; Rown++)
                {
                    List<RecheckDiePoint> list1 = new List<RecheckDiePoint>();
                    RecheckDiePoint currert_step_start_point = new RecheckDiePoint(startpt.X, startpt.Y, false,0);
                    for (int Col = 0; Col < Rownnum; Col++)
                    {
                        RecheckDiePoint rotate_point = PatchGridRotation.GetPointsInRegionFirstAndDelete(currert_step_start_point.X - x0, currert_step_start_point.Y - y0, currert_step_start_point.X + x0, currert_step_start_point.Y + y0);
                        if (rotate_point.State)
                        {
                            list1.Add(new RecheckDiePoint(rotate_point.X, rotate_point.Y, rotate_point.State, rotate_point.Angle));
                        }
                        else
                        {
                            list1.Add(new RecheckDiePoint(currert_step_start_point.X, currert_step_start_point.Y, false, currert_step_start_point.Angle));
                        }
                        currert_step_start_point = new RecheckDiePoint(list1[Col].X - Xdir * UpColDistance, list1[Col].Y, false, 0);
                    }
                    List<RecheckDiePoint> list2 = new List<RecheckDiePoint>();
                    RecheckDiePoint currert_step_start_point1 = new RecheckDiePoint(startpt.X + Xdir * UpColDistance, startpt.Y, false, 0);
                    for (int Col = 0; Col < Columnnum; Col++)
                    {
                        RecheckDiePoint rotate_point = PatchGridRotation.GetPointsInRegionFirstAndDelete(currert_step_start_point1.X - x0, currert_step_start_point1.Y - y0, currert_step_start_point1.X + x0, currert_step_start_point1.Y + y0);
                        if (rotate_point.State)
                        {
                            list2.Add(new RecheckDiePoint(rotate_point.X, rotate_point.Y, rotate_point.State, rotate_point.Angle));
                        }
                        else
                        {
                            list2.Add(new RecheckDiePoint(currert_step_start_point1.X, currert_step_start_point1.Y, false, 0));
                        }
                        currert_step_start_point1 = new RecheckDiePoint(list2[Col].X + Xdir * UpColDistance, list2[Col].Y, false, 0);
                    }
                    if (!Changedir)
                    {
                        List<RecheckDiePoint> list3 = new List<RecheckDiePoint>();
                        //获取此单列上的图像点进行旋转
                        list3 = list2.Concat(list1).Where(p => p.State).OrderBy(p=>p.X).ToList();

                        for (int i = 0; i < list3.Count; i++)
                        {
                            PatchGridRotation.AddPoint(list3[i]);
                        }
                        if (list3.Count > 3)
                        {
                            // The anchor search begins at startIndex and moves back toward column
                            // 0 until it finds a die.
                            Position = startIndex;
                            // With startIndex 0 the loop below does not run, the first die itself
                            // is the start, and the split is 1 backward plus UpColNumber - 1
                            // forward.
                            RecheckDiePoint dievision = Position > 0 ? list2[Position - 1] : list1[0];
                            for (int j = 0; j < Position; j++)
                            {
                                if (list2[Position - 1 - j].State)
                                {
                                    dievision = list2[Position - j - 1];
                                    Position = Position - j;
                                    break;
                                }
                            }
                            startpt = dievision;
                            Rownnum = Position + 1;
                            Columnnum = UpColNumber - Position - 1;
                        }
                        //无论首行找到几颗，都从第 0 行开始写 Map
                        Rown = -1;
                        Changedir = true;
                    }
                    else
                    {
                        // Each following row starts one row pitch along Y from this row's
                        // start-column cell.
                        startpt = new RecheckDiePoint(list1[0].X, list1[0].Y + Ydir * UpRowDistance, list1[0].State, list1[0].Angle);
                        for (int i = 0; i < list1.Count(); i++)
                        {
                            double rotatedX = ((list1[i].X - rotateCenter.X)) * Cos1 - ((list1[i].Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY = ((list1[i].Y - rotateCenter.Y)) * Cos1 + ((list1[i].X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            // Backward cells fill keys Position down to 0, and forward cells fill
                            // Position + 1 upward, as in GenWaferMapByXMid.
                            UpMap[Rown][Position - i] = new RecheckDiePoint(rotatedX, rotatedY, list1[i].State, list1[i].Angle);
                        }
                        for (int i = 0; i < list2.Count(); i++)
                        {
                            double rotatedX = ((list2[i].X - rotateCenter.X)) * Cos1 - ((list2[i].Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY = ((list2[i].Y - rotateCenter.Y)) * Cos1 + ((list2[i].X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            UpMap[Rown][Position + 1 + i] = new RecheckDiePoint(rotatedX, rotatedY, list2[i].State, list2[i].Angle);
                        }
                    }
                }
                Debug.WriteLine(DateTime.Now.ToString() + ":按X方向排序搜索成功");
                List<RecheckDiePoint> rotatepatch = new List<RecheckDiePoint>(PatchGridRotation.GetAllPoints());
                RotatePoints(file_dirctory,rotatepatch, -angle, out List<RecheckDiePoint> patchPoints, out _);
                PatchPos = new List<RecheckDiePoint>(patchPoints);
                Debug.WriteLine(DateTime.Now.ToString() + ":多余补打点保存成功");
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("保存Map图失败" + e.ToString());
            }
        }

        /// <summary>
        /// Splits inner and edge points by angle. Points within tolerance are kept as map
        /// candidates (EXP); the rest are appended to PatchPos. Edge points and PatchPos are
        /// deduplicated, and angle outliers are then moved to ExceptPos.
        /// </summary>
        internal void ExtractUniqueCoordinates(string file_dirctory,double[] EdgeptRow, double[] EdgeptCol, double[] EdgeptAngle, double[] InptRow, double[] InptCol, double[] InptAngle, double UpthreAngle, 
            double dis_threshold, double angle_threshold, double firstposrow, double firstposcol, out List<RecheckDiePoint> EXP)
        {
            EXP = null;
            try
            {
                List<RecheckDiePoint> list0 = new List<RecheckDiePoint>();
                double rad2deg = (180.0 / Math.PI);

                //区域内图像全保留
                for (int j = 0; j < InptRow.Length; j++)
                {
                    // Angles arrive in radians and are converted to degrees rounded to 4 places.
                    // Example: 0.0175 rad is 1.0027°, so with UpthreAngle 1 and a threshold of 0.5
                    // it is kept.
                    if (Math.Abs(Math.Round(InptAngle[j] * rad2deg, 4) - UpthreAngle) < angle_threshold)
                    {
                        // Column values become X and row values become Y, the convention every
                        // other method here uses.
                        list0.Add(new RecheckDiePoint(InptCol[j], InptRow[j], true,InptAngle[j]));
                    }
                    else
                    {
                        // Appended, not replaced, so PatchPos content from earlier calls is kept
                        // and deduplicated together with these points.
                        PatchPos.Add(new RecheckDiePoint(InptCol[j], InptRow[j], true, InptAngle[j]));
                    }
                }
                //区域边缘点获取
                List<RecheckDiePoint> list1 = new List<RecheckDiePoint>();
                for (int i = 0; i < EdgeptRow.Length; i++)
                {
                    if (Math.Abs(Math.Round(EdgeptAngle[i]* rad2deg, 4)- UpthreAngle)< angle_threshold)
                    {
                        list1.Add(new RecheckDiePoint(EdgeptCol[i], EdgeptRow[i], true,EdgeptAngle[i]));
                    }
                    else
                    {
                        PatchPos.Add(new RecheckDiePoint(EdgeptCol[i], EdgeptRow[i], true,EdgeptAngle[i]));
                    }
                }
                // PatchPos is replaced by its deduplicated version. The returned Flag is not
                // checked because failure throws instead.
                RemoveSamePtByGrid(file_dirctory,PatchPos, dis_threshold, firstposrow, firstposcol, out bool Flag, out List<RecheckDiePoint> uniquePatch);
                PatchPos = uniquePatch;
                // Only edge points are deduplicated; inner points all pass through, as the
                // inner-point comment above states.
                RemoveSamePtByGrid(file_dirctory,list1, dis_threshold, firstposrow, firstposcol, out bool Flag1, out List<RecheckDiePoint> uniqueEdge);
                Debug.WriteLine(DateTime.Now.ToString() + ":区域内坐标点去重成功");

                // Runs after dedup, so the angle check sees merged points and works on the fresh
                // PatchPos list.
                RemovePatchExcepetPt(UpthreAngle, angle_threshold);
                Debug.WriteLine(DateTime.Now.ToString() + ":移除补打点中的角度异常点成功");
                 // EXP lists the inner points first and then the unique edge points; the map walks
                 // rotate this list as their input.
                 EXP = new List<RecheckDiePoint>(list0);
                EXP.AddRange(new List<RecheckDiePoint>(uniqueEdge));
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Circle variant of ExtractUniqueCoordinates. PatchPos is merged pairwise in place, and
        /// edge dedup uses a grid sized from the wafer dimensions around the rotation centre.
        /// </summary>
        internal void ExtractUniqueCoordinatesCircle(string file_dirctory,double[] EdgeptRow, double[] EdgeptCol, double[] EdgeptAngle, double[] InptRow, double[] InptCol, double[] InptAngle, double UpthreAngle,
            double dis_threshold, double angle_threshold,double wafersizeX, double wafersizeY, out List<RecheckDiePoint> EXP)
        {
            EXP = null;
            try
            {
                List<RecheckDiePoint> list0 = new List<RecheckDiePoint>();
                double rad2deg = (180.0 / Math.PI);

                //区域内图像全保留
                for (int j = 0; j < InptRow.Length; j++)
                {
                    if (Math.Abs(Math.Round(InptAngle[j] * rad2deg, 4) - UpthreAngle) < angle_threshold)
                    {
                        list0.Add(new RecheckDiePoint(InptCol[j], InptRow[j], true, InptAngle[j]));
                    }
                    else
                    {
                        PatchPos.Add(new RecheckDiePoint(InptCol[j], InptRow[j], true, InptAngle[j]));
                    }
                }
                //区域边缘点获取
                List<RecheckDiePoint> list1 = new List<RecheckDiePoint>();
                for (int i = 0; i < EdgeptRow.Length; i++)
                {
                    if (Math.Abs(Math.Round(EdgeptAngle[i] * rad2deg, 4) - UpthreAngle) < angle_threshold)
                    {
                        list1.Add(new RecheckDiePoint(EdgeptCol[i], EdgeptRow[i], true, EdgeptAngle[i]));
                    }
                    else
                    {
                        PatchPos.Add(new RecheckDiePoint(EdgeptCol[i], EdgeptRow[i], true, EdgeptAngle[i]));
                    }
                }
                // Pairwise O(n²) merge over PatchPos, averaging each close pair instead of using
                // the grid dedup.
                RemoveSamePtPatch(dis_threshold, out bool Flag);
                // The edge grid spans the wafer size plus margin around the rotation centre, not
                // the first-position work area.
                RemoveSamePtByGridCircle(file_dirctory, list1, dis_threshold, wafersizeX, wafersizeY, out bool Flag1, out List<RecheckDiePoint> uniqueEdge);
                Debug.WriteLine(DateTime.Now.ToString() + ":区域内坐标点去重成功");
                RemovePatchExcepetPt(UpthreAngle, angle_threshold);
                Debug.WriteLine(DateTime.Now.ToString() + ":移除补打点中的角度异常点成功");

                EXP = new List<RecheckDiePoint>(list0);
                EXP.AddRange(new List<RecheckDiePoint>(uniqueEdge));
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// 坐标相等比较
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="x1"></param>
        /// <param name="x2"></param>
        /// <returns></returns>
        private bool JgEqual(double threshold, RecheckDiePoint x1, RecheckDiePoint x2)
        {
            // The distance is the mean of |dx| and |dy|, compared strictly. Example: dx 3 and dy 1
            // give 2, which is not equal under threshold 2.
            double value = (Math.Abs(x1.X - x2.X) + Math.Abs(x1.Y - x2.Y)) / 2;
            return value < threshold;
        }

        /// <summary>
        /// Moves each PatchPos point whose angle deviates from UpAngle by more than anglethre
        /// degrees into ExceptPos, then rebuilds PatchPos from the rest.
        /// </summary>
        internal bool RemovePatchExcepetPt(double UpAngle, double anglethre)
        {
            try
            {
                double rad2deg = (180.0 / Math.PI);
                PatchPos.ForEach(obj =>
                {
                    // Unlike the Extract filters, the degrees are not rounded and the comparison
                    // is strictly greater than.
                    if (Math.Abs(obj.Angle * rad2deg - UpAngle) > anglethre)
                    {
                        ExceptPos.Add(new RecheckDiePoint(obj.X, obj.Y, true, obj.Angle));
                        obj.State = false;
                    }
                });
                // PatchPos is rebuilt from points whose State is true, so the points cleared above
                // are dropped.
                PatchPos = PatchPos.Where(p => p.State).ToList();
                return true;
            }

            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Chooses a column index to start a mid-anchored walk. Each column's dies are counted,
        /// columns near the maximum count are kept, runs of kept columns are merged, and the index
        /// comes from the centre of the longest run. Returns false when no column qualifies.
        /// </summary>
        internal bool SearchMaxDieColIndex(string file_dirctory,List<RecheckDiePoint> EXP, double angle, double UpRowDistance, double UpColDistance, int UpRowNumber, int UpColNumber, double FirstposRow, double FirstposCol, out int index)
        {
            index = -1;
            // Integer division: a column walk stops after more than a quarter of the rows miss in
            // a row. Example: 10 rows give 2, so the third consecutive miss ends it.
            int thrFalseMaxNum = UpRowNumber / 4;
            double minTrueRatio = 0.80; // 阈值 行数量不足的列百分比超过阈值则被舍弃
            int maxGap = 3; // 阈值 当连续值非常接近时，将它们视为同一连续区间
            try
            {
                GetDirection(file_dirctory,out int Xdir, out int Ydir);
                RotatePointsNew(file_dirctory,EXP, FirstposRow, FirstposCol, angle, out double FirstPosRow_Rotation, out double FirstPosCol_Rotation, out List<RecheckDiePoint> rotatedPoints, out Point rotateCenter);
                Point rotatedFirstPos = new Point(FirstPosCol_Rotation, FirstPosRow_Rotation);
                GetWorkArea(file_dirctory,Xdir, Ydir, FirstPosRow_Rotation, FirstPosCol_Rotation, out Rectangle1 rect);
                RecheckDiePoint startpt = new RecheckDiePoint();
                double x0 = UpColDistance / 2.5;
                double y0 = UpRowDistance / 2.5;
                double angleRadians = (Math.PI * -angle) / 180.0;
                double Cos1 = Math.Cos(angleRadians);
                double Sin1 = Math.Sin(angleRadians);
                Grid PatchGridRotation = new Grid(rect.Start_X, rect.Start_Y, rect.End_X, rect.End_Y, 50, 50, rotatedPoints);

                startpt = new RecheckDiePoint(rotatedFirstPos.X, rotatedFirstPos.Y, true, 0);

                List<RecheckDiePoint> startpts = new List<RecheckDiePoint>();

                // Walks the first row to find each column's start, stepping from the previous
                // result so found dies correct the pitch drift.
                for (int Coln = 0; Coln < UpColNumber; Coln++)
                {
                    // This lookup does not take points out of the grid, so the dies found here can
                    // still be counted by the column walks below.
                    RecheckDiePoint rotate_point0 = PatchGridRotation.GetPointsInRegionFirstPt(startpt.X - x0, startpt.Y - y0, startpt.X + x0, startpt.Y + y0);
                    if (rotate_point0.State)
                    {
                        startpts.Add(new RecheckDiePoint(rotate_point0.X, rotate_point0.Y, rotate_point0.State, rotate_point0.Angle));
                    }
                    else
                    {
                        startpts.Add(new RecheckDiePoint(startpt.X, startpt.Y, false, startpt.Angle));
                    }
                    // The next column start is one column pitch along X in the head direction from
                    // this stored start.
                    startpt = new RecheckDiePoint(startpts[Coln].X + Xdir * UpColDistance, startpts[Coln].Y, false, 0);
                }

                // 计算列表中每个子列表的真值数量
                List<int> trueCounts = new List<int>();

                // Counts the found dies per column. Matches are taken out of the grid, so a die
                // counted in one column cannot count again in another.
                for (int Coln = 0; Coln < UpColNumber; Coln++)
                {
                    List<RecheckDiePoint> list1 = new List<RecheckDiePoint>();

                    RecheckDiePoint currert_step_start_point = new RecheckDiePoint(startpts[Coln].X, startpts[Coln].Y, startpts[Coln].State, startpts[Coln].Angle);
                    int trueNum = 0;
                    int falseCount = 0;
                    for (int Rown = 0; Rown < UpRowNumber; Rown++)
                    {
                        // A found die resets the miss streak and moves the next expected position
                        // one row pitch along Y from the die itself.
                        RecheckDiePoint rotate_point = PatchGridRotation.GetPointsInRegionFirstAndDelete(currert_step_start_point.X - x0, currert_step_start_point.Y - y0, currert_step_start_point.X + x0, currert_step_start_point.Y + y0);
                        if (rotate_point.State)
                        {
                            currert_step_start_point = new RecheckDiePoint(rotate_point.X, rotate_point.Y + Ydir * UpRowDistance, rotate_point.State, rotate_point.Angle);
                            trueNum += 1;
                            falseCount = 0;
                        }
                        else
                        {
                            // The streak is incremented before the test, so the walk ends on miss
                            // number thrFalseMaxNum + 1.
                            if ((++falseCount) > thrFalseMaxNum) break;
                            currert_step_start_point = new RecheckDiePoint(currert_step_start_point.X, currert_step_start_point.Y + Ydir * UpRowDistance, false, startpt.Angle);
                        }
                    }
                    trueCounts.Add(trueNum);
                }

                // If every count is 0, no column passes the strict ratio test below and the method
                // returns false.
                int maxNumInCol = trueCounts.Max();
                // A column qualifies only with more than 80% of the best column's count. Example:
                // a maximum of 10 needs at least 9.
                List<bool> LogicBools1 = trueCounts.Select(e => e > maxNumInCol * minTrueRatio).ToList();

                List<List<int>> LogicBoolLists = new List<List<int>>();
                // indexx marks the start of the current run; each run is stored as {start,
                // length}.
                int indexx = -1;
                bool start = true;
                // 遍历布尔列表 a 
                for (int i = 0; i < LogicBools1.Count; i++)
                {
                    if (start)
                    {
                        if (LogicBools1[i])
                        {
                            indexx = i;
                            start = false;
                        }
                    }
                    else
                    {
                        if (!LogicBools1[i])
                        {
                            // 存储当前连续区间的起始索引和长度
                            LogicBoolLists.Add(new List<int> { indexx, i - indexx });
                            // 重置起始标志
                            start = true;
                        }
                    }
                }

                // 如果最后一个区间未结束，则也存储
                if (!start)
                    LogicBoolLists.Add(new List<int> { indexx, LogicBools1.Count - indexx });
                // Runs separated by at most maxGap non-qualifying columns are merged. Example:
                // runs {1,3} and {6,2} have gap 6 - 4 = 2, giving {1,7}.
                List<List<int>> TrueRegion = new List<List<int>>();
                // 遍历连续区间列表
                for (int i = 0; i < LogicBoolLists.Count; i++)
                {
                    // 如果当前区间与前一个区间接近，则合并
                    if (i > 0 && LogicBoolLists[i][0] - (LogicBoolLists[i - 1][0] + LogicBoolLists[i - 1][1]) <= maxGap)
                        TrueRegion.Last()[1] = LogicBoolLists[i][1] + LogicBoolLists[i][0] - TrueRegion.Last()[0];
                    else
                        TrueRegion.Add(new List<int>(LogicBoolLists[i]));
                }
                // Reached only when no column qualified; index stays -1.
                if (TrueRegion.Count== 0)
                    return false;

                // The longest merged run wins, and among equal lengths the earliest, because the
                // sort is stable. Its centre is start + length / 2, so {1,7} gives 4.5.
                double centerIndex = TrueRegion.OrderByDescending(e=>e[1]).Select(e => e[0] + e[1] / 2.0).First();
                // Returns the qualifying column nearest that centre, the earliest on a tie.
                // Example: qualifying columns 1,2,3,6,7 around 4.5 give 3.
                index = LogicBools1.Select((value, i) => new { Value = value, Index = i })
                               .Where(x => x.Value == true)
                               .OrderBy(x => Math.Abs(x.Index - centerIndex))
                               .FirstOrDefault().Index;
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("寻找列索引失败 " + e.ToString());
            }
        }

        /// <summary>
        /// Regroups leftover patch points into rows. It walks along X from seed points in the
        /// de-skewed frame. Runs with more than thrTrueNum dies become ReMap rows, rotated back to
        /// the original frame; dies in shorter runs become PatchPt.
        /// </summary>
        internal bool PatchPtRemap(string file_dirctory, List<RecheckDiePoint> oriPatchPt,double angle, double UpRowDistance, double UpColDistance,
            double FirstposRow, double FirstposCol, int thrContinuousFalseNum, int thrTrueNum, out List<List<RecheckDiePoint>> ReMap, out List<RecheckDiePoint> PatchPt)
        {
            try
            {
                GetDirection(file_dirctory, out int Xdir, out int Ydir);
                RotatePointsNew(file_dirctory,oriPatchPt, FirstposRow, FirstposCol, angle, out double FirstPosRow_Rotation, out double FirstPosCol_Rotation, out List<RecheckDiePoint> rotatedPoints, out Point rotateCenter);
                GetWorkArea(file_dirctory, Xdir, Ydir, FirstPosRow_Rotation, FirstPosCol_Rotation, out Rectangle1 rect);
                RecheckDiePoint startpt = new RecheckDiePoint();
                double x0 = UpColDistance / 2.5;
                double y0 = UpRowDistance / 2.5;
                double angleRadians = (Math.PI * -angle) / 180.0;
                double Cos1 = Math.Cos(angleRadians);
                double Sin1 = Math.Sin(angleRadians);
                Grid PatchGridRotation = new Grid(rect.Start_X, rect.Start_Y, rect.End_X, rect.End_Y, 50, 50, rotatedPoints);

                // Seeds are ordered to start from the end the walk moves away from: ascending X
                // when stepping +X, descending otherwise.
                if (Xdir==1)
                    rotatedPoints = rotatedPoints.OrderBy(e=>e.X).ToList();
                else
                    rotatedPoints = rotatedPoints.OrderByDescending(e => e.X).ToList();

                // The set tracks points not yet consumed. Removal relies on RecheckPtComparer
                // treating a newly built point with the same values as equal; otherwise the outer
                // loop would not shrink it.
                HashSet<RecheckDiePoint> pointsSet = new HashSet<RecheckDiePoint>(new RecheckPtComparer());
                foreach (var point in rotatedPoints)
                {
                    pointsSet.Add(point);
                }


                ReMap = new List<List<RecheckDiePoint>>();
                PatchPt = new List<RecheckDiePoint>();

                // Each pass seeds a run from the set and consumes every die it finds. The loop
                // ends once every rotated point has been claimed by some run.
                while (pointsSet.Count > 0)
                {
                    // 创建和初始化列表以及相关变量
                    int falseCount = 0;
                    int trueNum = 0;
                    List<RecheckDiePoint> consecutivePoints = new List<RecheckDiePoint>();
                    // The seed is a copy of the set's first remaining point, which is then
                    // searched for in the grid like any other cell.
                    RecheckDiePoint tempstart = new RecheckDiePoint(pointsSet.First().X, pointsSet. First().Y, pointsSet.First().State, pointsSet.First().Angle);

                    // 遍历过程
                    while (falseCount < thrContinuousFalseNum)
                    {
                        // Only points still in the grid can match, so a run never reuses a die
                        // taken by an earlier run.
                        RecheckDiePoint rotatepoint = PatchGridRotation.GetPointsInRegionFirstAndDelete(tempstart.X - x0, tempstart.Y - y0, tempstart.X + x0, tempstart.Y + y0);
                        if (rotatepoint.State)
                        {
                            consecutivePoints.Add(new RecheckDiePoint(rotatepoint.X, rotatepoint.Y, rotatepoint.State, rotatepoint.Angle));
                            // Keeps the set in step with the grid so that an already consumed die
                            // is never picked as a new seed.
                            pointsSet.Remove(consecutivePoints.Last());
                            falseCount = 0;
                            trueNum++;
                        }
                        else
                        {
                            // 如果连续找不到，增加计数并继续搜索下一个可能的点
                            consecutivePoints.Add(new RecheckDiePoint(tempstart.X, tempstart.Y, false, tempstart.Angle));
                            // The run ends when thrContinuousFalseNum misses occur in a row, so
                            // that threshold must be positive for any walk to take place.
                            falseCount++;
                        }
                        // The next cell is one column pitch along X from the last entry, whether
                        // it was found or predicted.
                        tempstart = new RecheckDiePoint(consecutivePoints.Last().X + Xdir * UpColDistance, consecutivePoints.Last().Y, consecutivePoints.Last().State, consecutivePoints.Last().Angle);
                    }
                    // The loop exits right after thrContinuousFalseNum consecutive misses, so
                    // those trailing entries are dropped. Example: with 3,
                    // found-found-miss-found-miss-miss-miss keeps the first four entries.
                    consecutivePoints.RemoveRange(consecutivePoints.Count - thrContinuousFalseNum, thrContinuousFalseNum);
                    // A run needs strictly more than thrTrueNum found dies to become a row;
                    // interior misses stay in the row as placeholders.
                    if (trueNum > thrTrueNum)
                    {
                        List<RecheckDiePoint> orireMap1 = new List<RecheckDiePoint>();
                        foreach (var point in consecutivePoints)
                        {
                            double rotatedX = ((point.X - rotateCenter.X)) * Cos1 - ((point.Y - rotateCenter.Y)) * Sin1 + rotateCenter.X;
                            double rotatedY = ((point.Y - rotateCenter.Y)) * Cos1 + ((point.X - rotateCenter.X)) * Sin1 + rotateCenter.Y;
                            orireMap1.Add(new RecheckDiePoint(rotatedX, rotatedY, point.State, point.Angle));
                        }
                        ReMap.Add(new List<RecheckDiePoint>(orireMap1));
                    }
                    else
                    {
                        // Dies in short runs become patch points; predicted placeholders are
                        // discarded.
                        PatchPt.AddRange(consecutivePoints.Where(e => e.State).ToList());
                    }
                }
                // Rows are ordered by the Y of their first entry, which is in the original frame
                // after back-rotation, following the head's Y direction.
                if (Ydir == 1)
                    ReMap = ReMap.OrderBy(e => e[0].Y).ToList();
                else
                    ReMap = ReMap.OrderByDescending(e => e[0].Y).ToList();

                // PatchPt is still in the rotated frame at this point, so it is rotated back by
                // -angle. RotatePoints also gives each point State true.
                RotatePoints(file_dirctory, PatchPt, -angle, out List<RecheckDiePoint> patchPoints, out _);
                PatchPt = new List<RecheckDiePoint>(patchPoints);

                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("补打点二次规划失败" + e.ToString());
            }
        }

        /// <summary>
        /// Builds a full-wafer UpMap centred on Center. Two tasks walk outward, one for rows above
        /// and one for rows below, each covering left and right of the centre column. Grid
        /// leftovers become PatchPos.
        /// </summary>
        internal void GenWaferTotal(List<RecheckDiePoint> EXP, double UpRowDistance, double UpColDistance, double wafersizeX, double wafersizeY, Point Center)
        {
            try
            {
                double CenterX = Center.X;
                double CenterY = Center.Y;

                // The grid spans the wafer size plus a 10-unit margin around Center, built
                // directly from EXP with no rotation.
                Grid UpMapGrid = new Grid(CenterX - wafersizeX / 2 - 10.0, CenterY - wafersizeY / 2 - 10.0, CenterX + wafersizeX / 2 + 10.0, CenterY + wafersizeY / 2 + 10.0, 40, 40, EXP);
                // The number of cells on each side of the centre is truncated. Example: a 300-wide
                // wafer with pitch 10 gives (150 + 10) / 10 = 16.
                int leftSearchNum = (int)((wafersizeX / 2 + 10.0) / UpColDistance);
                int rightSearchNum = (int)((wafersizeX / 2 + 10.0) / UpColDistance);
                int upSearchNum = (int)((wafersizeY / 2 + 10.0) / UpRowDistance);
                int downSearchNum = (int)((wafersizeY / 2 + 10.0) / UpRowDistance);
                double _searchx = UpColDistance / 2.5;
                double _searchy = UpRowDistance / 2.5;

                UpMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                // Row keys run from -downSearchNum through upSearchNum - 1, because both counts
                // are computed the same way; column keys work the same. All rows are created up
                // front, so the two tasks only read the outer dictionary.
                Enumerable.Range(-downSearchNum, upSearchNum * 2).ToList().ForEach(i =>
                {
                    UpMap.Add(i, new Dictionary<int, RecheckDiePoint>());
                    Enumerable.Range(-leftSearchNum, rightSearchNum * 2).ToList().ForEach(j =>
                    {
                        UpMap[i].Add(j, new RecheckDiePoint());
                    });
                });
                // The centre die is searched with a full-pitch half-window, wider than the pitch /
                // 2.5 window used for every other cell.
                RecheckDiePoint startpt = UpMapGrid.GetPointsInRegionFirstAndDelete(CenterX - UpColDistance, CenterY - UpRowDistance, CenterX + UpColDistance, CenterY + UpRowDistance);
                if (!startpt.State)
                {
                    startpt = new RecheckDiePoint(CenterX,CenterY,false,0);
                }
                else
                {
                    // The found centre die goes back into the grid so the upward task can claim it
                    // again as cell (0,0).
                    UpMapGrid.AddPoint(startpt);
                }
                // The upward task fills rows 0 through upSearchNum - 1, stepping +Y from the
                // centre row.
                var task1 = Task.Run(() =>
                {
                    RecheckDiePoint currert_us_start_point = new RecheckDiePoint(startpt.X, startpt.Y, false, 0);
                    for (int m = 0; m < upSearchNum; m++)
                    {
                        RecheckDiePoint tempstart0 = new RecheckDiePoint(currert_us_start_point.X, currert_us_start_point.Y, false, 0);
                        // Column keys 0, -1, -2 and so on are filled stepping -X, each step taken
                        // from the previous stored cell.
                        for (int a = 0; a < leftSearchNum; a++)
                        {
                            RecheckDiePoint rotatepoint = UpMapGrid.GetPointsInRegionFirstAndDelete(tempstart0.X - _searchx, tempstart0.Y - _searchy, tempstart0.X + _searchx, tempstart0.Y + _searchy);
                            if (rotatepoint.State)
                            {
                                UpMap[m][-a] = new RecheckDiePoint(rotatepoint.X, rotatepoint.Y, true, rotatepoint.Angle);
                            }
                            else
                            {
                                UpMap[m][-a] = new RecheckDiePoint(tempstart0.X, tempstart0.Y, false, 0);
                            }
                            // The outermost key, -leftSearchNum, exists but is never reached by
                            // this loop and keeps its default point.
                            tempstart0 = new RecheckDiePoint(UpMap[m][-a].X - UpColDistance, UpMap[m][-a].Y, false, 0);
                        }
                        RecheckDiePoint tempstart1 = new RecheckDiePoint(currert_us_start_point.X + UpColDistance, currert_us_start_point.Y, false, 0);
                        // Rightward starts at key 1 because key 0 was filled by the leftward loop
                        // above.
                        for (int b = 1; b < rightSearchNum; b++)
                        {
                            RecheckDiePoint rotatepoint = UpMapGrid.GetPointsInRegionFirstAndDelete(tempstart1.X - _searchx, tempstart1.Y - _searchy, tempstart1.X + _searchx, tempstart1.Y + _searchy);
                            if (rotatepoint.State)
                            {
                                UpMap[m][b] = new RecheckDiePoint(rotatepoint.X, rotatepoint.Y, true, rotatepoint.Angle);
                            }
                            else
                            {
                                UpMap[m][b] = new RecheckDiePoint(tempstart1.X, tempstart1.Y, false, 0);
                            }
                            tempstart1 = new RecheckDiePoint(UpMap[m][b].X + UpColDistance, UpMap[m][b].Y, false, 0);
                        }
                        // The next row starts one row pitch along +Y from this row's column-0
                        // cell.
                        currert_us_start_point = new RecheckDiePoint(UpMap[m][0].X, UpMap[m][0].Y + UpRowDistance, false, 0);
                    }
                });
                // The downward task fills rows -1 through -(downSearchNum - 1), so row 0 belongs
                // only to the upward task. Both tasks take points from the same grid.
                var task2 = Task.Run(() =>
                {
                    // The downward task starts one row pitch below the centre die, or below Center
                    // when no centre die was found.
                    RecheckDiePoint current_down_start_point = new RecheckDiePoint(startpt.X, startpt.Y - UpRowDistance, false, 0);
                    for (int n = 1; n < downSearchNum; n++)
                    {
                        RecheckDiePoint tempstart0 = new RecheckDiePoint(current_down_start_point.X, current_down_start_point.Y, false, 0);
                        for (int a = 0; a < leftSearchNum; a++)
                        {
                            RecheckDiePoint rotatepoint = UpMapGrid.GetPointsInRegionFirstAndDelete(tempstart0.X - _searchx, tempstart0.Y - _searchy, tempstart0.X + _searchx, tempstart0.Y + _searchy);
                            if (rotatepoint.State)
                            {
                                UpMap[-n][-a] = new RecheckDiePoint(rotatepoint.X, rotatepoint.Y, true, rotatepoint.Angle);
                            }
                            else
                            {
                                UpMap[-n][-a] = new RecheckDiePoint(tempstart0.X, tempstart0.Y, false, 0);
                            }
                            tempstart0 = new RecheckDiePoint(UpMap[-n][-a].X - UpColDistance, UpMap[-n][-a].Y, false, 0);
                        }
                        RecheckDiePoint tempstart1 = new RecheckDiePoint(current_down_start_point.X + UpColDistance, current_down_start_point.Y, false, 0);

                        for (int p = 1; p < rightSearchNum; p++)
                        {
                            RecheckDiePoint rotatepoint = UpMapGrid.GetPointsInRegionFirstAndDelete(tempstart1.X - _searchx, tempstart1.Y - _searchy, tempstart1.X + _searchx, tempstart1.Y + _searchy);
                            if (rotatepoint.State)
                            {
                                UpMap[-n][p] = new RecheckDiePoint(rotatepoint.X, rotatepoint.Y, true, rotatepoint.Angle);
                            }
                            else
                            {
                                UpMap[-n][p] = new RecheckDiePoint(tempstart1.X, tempstart1.Y, false, 0);

                            }
                            tempstart1 = new RecheckDiePoint(UpMap[-n][p].X + UpColDistance, UpMap[-n][p].Y, false, 0);
                        }
                        current_down_start_point = new RecheckDiePoint(UpMap[-n][0].X, UpMap[-n][0].Y - UpRowDistance, false, 0);
                    }
                }
                );
                // Both tasks must finish before leftovers are read, or PatchPos could include dies
                // that a task was still about to claim.
                Task.WaitAll(task1, task2);
                // Dies neither task claimed become PatchPos.
                PatchPos = new List<RecheckDiePoint>(UpMapGrid.GetAllPoints());
            }
            catch (Exception e)
            {
                // The full exception is logged, but the rethrown exception carries only a fixed
                // message.
                ErrorLog.Instance.WriteErrorLog("圆片排序失败" + e.ToString());
                throw new Exception("圆片排序失败");
            }
        }

        /// <summary>
        /// 保存Map图坐标文件
        /// </summary>
        public bool SaveMapFile(Dictionary<int, Dictionary<int, RecheckDiePoint>> Map, double RowNumber, double ColINumber, string file_dirctory)
        {
            try
            {
                // A single-element Path.Combine returns its argument unchanged, so "#WaferMap.txt"
                // is appended directly to file_dirctory with no separator added.
                string configMapPath1 = Path.Combine(new string[] { file_dirctory+ "#WaferMap.txt" });
                if (File.Exists(configMapPath1))
                {
                    File.Delete(configMapPath1);
                }
                //文件流，创建文件
                using FileStream fsMap1 = new FileStream(configMapPath1, FileMode.Create);
                //文件写入
                using StreamWriter swMap1 = new StreamWriter(fsMap1, System.Text.Encoding.UTF8);
                //添加标题
                swMap1.WriteLine("行坐标" + "\t" + "列坐标" + "\t" + "前状态");
                swMap1.Flush();
                // Output is column-major: every row of column 0 first, then column 1. Map must
                // hold keys 0..RowNumber-1 and 0..ColINumber-1, or indexing throws and the error
                // is wrapped.
                for (int j = 0; j < ColINumber; j++)
                {
                    for (int i = 0; i < RowNumber; i++)
                    {
                        // Each line holds Y (row coordinate), then X (column coordinate), then the
                        // state.
                        if (Map[i][j].State)
                        {
                            swMap1.WriteLine(Map[i][j].Y.ToString()+ "\t" + Map[i][j].X.ToString() + "\t" + Map[i][j].State.ToString() + "\t");
                            swMap1.Flush();
                        }
                        else
                        {
                            // Cells without a die are still written, at their predicted position,
                            // with the literal state "false". Found cells write State.ToString(),
                            // which is "True".
                            swMap1.WriteLine(Map[i][j].Y.ToString()+"\t"+Map[i][j].X.ToString() + "\tfalse\t");
                            swMap1.Flush();
                        }
                    }
                }
                swMap1.Close();
                swMap1.Dispose();
                fsMap1.Close();
                swMap1.Dispose();
            
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("【保存基板坐标失败】"+e.ToString());
            }
           
        }
    }
}

/*
 * Turns die centers detected in a recheck pass into a row/column table aligned to expected pad
 * positions. The save methods first deduplicate the edge detections through a Grid and append them
 * to the inner detections. Then, for each grid cell, they take the first remaining detection
 * within a radius of that cell's pad, write it into CurDownDiePos and leave unmatched detections
 * in ExceptDie. The other public members are settable holders for pad, needle, die and delta
 * tables, exception lists and template data, which this code only stores. Two list-based duplicate
 * removers and a distance helper work on the same point type.
 */
using GALVAVO.JM1Params;
using MvkDotNet64;
using MvkDotNet64.MvkUnion;
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.SemiParams;
using System;
using System.Collections.Generic;
using System.Linq;
using static MvkDotNet64.MvkUnion.MvkHrApi;

namespace GALVAVO.Recheck
{
    public class VisionRecheck
    {
        /// <summary>
        /// 定位后Pad中心坐标，km
        /// </summary>
        public Dictionary<int, Dictionary<int, WaferPoint>> CurDownPadPos
        {
            get { return _curdownpadpos; }
            set { _curdownpadpos = value; }
        }
        /// <summary>
        /// 探针的理论位置，km
        /// </summary>
        public Dictionary<int, Dictionary<int, WaferPoint>> NeedlePos
        {
            get { return _needlepos; }
            set { _needlepos = value; }
        }
        /// <summary>
        /// 定位后Die中心坐标km
        /// </summary>
        public Dictionary<int, Dictionary<int, RecheckDiePoint>> CurDownDiePos
        {
            get { return _curdowndiepos; }
            set { _curdowndiepos = value; }
        }
        public Dictionary<int, Dictionary<int, RecheckDiePoint>> Delta
        {
            get { return _delta; }
            set { _delta = value; }
        }
        public List<RecheckDiePoint> ExceptDie
        {
            get { return _exceptdie; }
            set { _exceptdie = value; }
        }
        public List<WaferPoint> ExceptPad
        {
            get { return _exceptpad; }
            set { _exceptpad = value; }
        }

        public List<WaferPoint> ExceptNeedle
        {
            get { return _exceptneedle; }
            set { _exceptneedle = value; }
        }
        public Camera ModelImage
        {
            get { return _model_image; }
            set { _model_image = value; }
        }
        public Template OriTempalte
        {
            get { return _ori_template; }
            set { _ori_template = value; }
        }
        /// <summary>
        /// The nested tables start empty, and the save methods key CurDownDiePos by row and then by
        /// column; the list, camera, template and rectangle fields stay null until assigned.
        /// </summary>
        private Dictionary<int, Dictionary<int, WaferPoint>> _curdownpadpos = new Dictionary<int, Dictionary<int, WaferPoint>>();
        private Dictionary<int, Dictionary<int, WaferPoint>> _needlepos = new Dictionary<int, Dictionary<int, WaferPoint>>();
        private Dictionary<int, Dictionary<int, RecheckDiePoint>> _curdowndiepos = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
        private Dictionary<int, Dictionary<int, RecheckDiePoint>> _delta = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
        private List<RecheckDiePoint> _exceptdie;
        private List<WaferPoint> _exceptpad;
        private List<WaferPoint> _exceptneedle;
        private Camera _model_image;
        private Template _ori_template;
        private List<Rectangle1> _model_rect;
        private List<Rectangle1> _model_mask;
        public List<Rectangle1> ModelRect
        {
            get { return _model_rect; }
            set { _model_rect = value; }
        }
        public List<Rectangle1> ModelMask
        {
            get { return _model_mask; }
            set { _model_mask = value; }         
        }
        /// <summary>
        /// 保存定位后的die坐标
        /// </summary>
        internal bool SaveRecheckPos(List<RecheckDiePoint> edgediepoints, List<RecheckDiePoint> indiepoints, double threshold,Dictionary<int, Dictionary<int, RecheckDiePoint>> PadPos,double RowDistance,double ColDistance,int RowNumber,int ColNumber)
        {


            // PadPos must hold every row 0..RowNumber-1 and every column 0..ColNumber-1, and
            // CurDownDiePos must not already contain those rows; a missing pad key or a duplicate
            // row key throws, gets logged and surfaces as ApplicationException, so the method
            // never returns false.
            try
            {
                //移除两个集合里面的相同点
                RemoveSamePtByGrid(edgediepoints, threshold, out var Flag, out List<RecheckDiePoint> pts);
                // AddRange changes the caller's indiepoints list in place, so the deduplicated
                // edge points remain appended after the call returns.
                indiepoints.AddRange(new List<RecheckDiePoint>(pts));
                // Sorting into a new list detaches it from the caller's list, so the removals
                // below leave the caller's collection alone; ascending Y decides which candidate
                // wins when several lie in range.
                indiepoints = indiepoints.OrderBy(p => p.Y).ToList();
                // Every cell is pre-filled with a default point (State false, zero coordinates) so
                // that cells without a match can still be read by index.
                for (int row = 0; row < RowNumber; row++)
                {
                    var colDict = new Dictionary<int, RecheckDiePoint>();
                    for (int col = 0; col < ColNumber; col++)
                    {
                        colDict.Add(col, new RecheckDiePoint());
                    }
                    CurDownDiePos.Add(row, colDict);
                }

                for (int row = 0; row < RowNumber; row++)
                {
                    for (int col = 0; col < ColNumber; col++)
                    {
                        RecheckDiePoint padpt = new RecheckDiePoint(PadPos[row][col].X, PadPos[row][col].Y, true, 0);
                        // The match radius is one third of the pitch diagonal: RowDistance 3 and
                        // ColDistance 4 give 5/3 ≈ 1.67. The first point in Y order inside that
                        // radius is taken, which need not be the closest one.
                        var point = indiepoints.FirstOrDefault(p => (p.DistanceTo(padpt) < Math.Sqrt(RowDistance * RowDistance + ColDistance * ColDistance)/3));
                        if (point != null)
                        {
                            CurDownDiePos[row][col] = new RecheckDiePoint(point.X, point.Y, true, point.Angle);
                            // Removing the claimed point keeps one detection from filling two
                            // cells.
                            indiepoints.Remove(point);

                        }
                    }
                }
                // Detections that no cell claimed become ExceptDie.
                ExceptDie = indiepoints;

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("SaveRecheckPos保存复检die失败" + ex.ToString());
                throw new ApplicationException("保存复检die失败");
            }
        }

        /// <summary>
        /// Same flow as SaveRecheckPos with two differences: detections near the points in existpt
        /// are dropped first, and the match radius comes from a single die pitch.
        /// </summary>
        internal bool SaveRecheckPosRGB(List<RecheckDiePoint> edgediepoints, List<RecheckDiePoint> indiepoints, double threshold, List<RecheckDiePoint> existpt, Dictionary<int, Dictionary<int, RecheckDiePoint>> PadPos, double diepitch, int RowNumber, int ColNumber)
        {
            try
            {
                //移除两个集合里面的相同点
                RemoveSamePtByGrid(edgediepoints, threshold, out var Flag, out List<RecheckDiePoint> pts);
                indiepoints.AddRange(new List<RecheckDiePoint>(pts));
                // Keeps only detections at least threshold away from every point in existpt; with
                // threshold 0.5, a detection 0.3 from an existing point is dropped and one 0.6
                // away is kept. An empty existpt makes All true, so everything is kept.
                List<RecheckDiePoint> listall = new List<RecheckDiePoint>(indiepoints.Where(p1 => existpt.All(p2 => Distance(p1, p2) >= threshold)).ToList());
                listall = listall.OrderBy(p => p.Y).ToList();

                for (int row = 0; row < RowNumber; row++)
                {
                    var colDict = new Dictionary<int, RecheckDiePoint>();
                    for (int col = 0; col < ColNumber; col++)
                    {
                        colDict.Add(col, new RecheckDiePoint());
                    }
                    CurDownDiePos.Add(row, colDict);
                }

                for (int row = 0; row < RowNumber; row++)
                {
                    for (int col = 0; col < ColNumber; col++)
                    {
                        RecheckDiePoint padpt = new RecheckDiePoint(PadPos[row][col].X, PadPos[row][col].Y, true, 0);
                        // The radius here is half the die pitch, so diepitch 2 accepts detections
                        // less than 1 away from the pad.
                        var point = listall.FirstOrDefault(p => (p.DistanceTo(padpt) < diepitch/2));
                        if (point != null)
                        {
                            CurDownDiePos[row][col] = new RecheckDiePoint(point.X, point.Y, true, point.Angle);
                            listall.Remove(point);

                        }
                    }
                }
                // The leftovers are only the detections that passed the existpt filter and matched
                // no cell.
                ExceptDie = listall;



                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("SaveRecheckPosRGB三色保存复检die失败" + ex.ToString());
                throw new ApplicationException("三色保存复检die失败");
            }
        }



        /// <summary>
        /// Keeps the first point of each cluster and copies the kept points into a new list; points
        /// is sorted in place by X, so the caller sees its order changed.
        /// </summary>
        internal bool RemoveSamePtOld(List<RecheckDiePoint> points,double threshold,out bool Flag,out List<RecheckDiePoint> expt)
        {
            Flag = false;
            expt = new List<RecheckDiePoint>();
            try
            {
                points.Sort((a, b) => (int)(a.X - b.X));
                List<RecheckDiePoint> pointlist = new List<RecheckDiePoint>();
                foreach (var p in points)
                {
                    bool flag = true;
                    ////计算移除同点的范围
                    double mincha = p.X - 1;
                    double maxcha = p.X + 1;
                    foreach (RecheckDiePoint ptPair in pointlist)
                    {
                        if (ptPair.X >= mincha && ptPair.X <= maxcha)
                        {
                            if (p.DistanceTo(ptPair) < threshold)
                            {
                                flag = false;
                                break;
                            }
                        }

                    }

                    if (flag)
                    {
                        pointlist.Add(new RecheckDiePoint(p.X, p.Y, p.State, p.Angle));
                    }

                }

                expt = new List<RecheckDiePoint>(pointlist);
                Flag = true;
                return true; ;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("去重失败" + ex.ToString());
            }
        }
        /// <summary>
        /// Hands points to a Grid built with fixed constants and returns a copy of what its
        /// RemoveDuplicatePoints yields for threshold; any failure is rethrown as
        /// ApplicationException carrying the original text, so a normal return is always true.
        /// </summary>
        bool RemoveSamePtByGrid(List<RecheckDiePoint> points, double threshold, out bool Flag, out List<RecheckDiePoint> expt)
        {
            Flag = false;
            expt = new List<RecheckDiePoint>();
            try
            {
                Grid grid = new Grid(-200, -200, 400, 400, 100, 100, points);
                expt = new List<RecheckDiePoint>(grid.RemoveDuplicatePoints(threshold));
                Flag = true;
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("复检去重失败:" + ex.ToString());
            }
        }



        /// <summary>
        /// Uses the same X-window scan as RemoveSamePtOld, but a duplicate replaces the kept point
        /// it matched with the midpoint of the two instead of being discarded.
        /// </summary>
        internal bool RemoveSamePtNew(List<RecheckDiePoint> points, double threshold, out bool Flag, out List<RecheckDiePoint> expt)
        {
            Flag = false;
            expt = new List<RecheckDiePoint>();
            try
            {           
                points.Sort((a,b) => (int)(a.X - b.X));
                List<RecheckDiePoint> pointlist = new List<RecheckDiePoint>();
                foreach(var p in points)
                {
                    bool flag = true;
                    ////计算移除同点的范围
                    double mincha = p.X - 1;
                    double maxcha = p.X + 1;
                    RecheckDiePoint matchedPt = null;
                    foreach (RecheckDiePoint ptPair in pointlist)
                    {
                        if (ptPair.X >= mincha && ptPair.X <= maxcha)
                        {
                            if (p.DistanceTo(ptPair) < threshold)
                            {
                                flag = false;
                                matchedPt = ptPair;
                                break;
                            }
                        }

                    }

                    if(flag)
                    {
                        pointlist.Add(new RecheckDiePoint(p.X, p.Y, p.State, p.Angle));
                    }
                    else
                    {
                        //添加记录方式，将原来的两个点丢弃，添加一个原来两个点的平均位置的点
                        if(matchedPt !=null)
                        {
                            // The merged point is appended at the end and can merge again. With
                            // threshold 0.5, kept (0,0) and p (0.2,0) give (0.1,0), and a later
                            // (0.4,0) then gives (0.25,0), so each later point weighs half. Merged
                            // points get State true and the mean angle.
                            pointlist.Remove(matchedPt);
                            double newX = (p.X+matchedPt.X)/2;
                            double newY = (p.Y + matchedPt.Y) / 2;
                            double newAngle = (p.Angle+matchedPt.Angle)/2;
                            pointlist.Add(new RecheckDiePoint(newX,newY,true, newAngle));
                        }
                    }

                }
                
                expt = new List<RecheckDiePoint>(pointlist);
                Flag = true;
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("去重失败" + ex.ToString());
            }
        }


     /// <summary>
     /// Same Euclidean distance as RecheckDiePoint.DistanceTo; the RGB existpt filter uses it.
     /// </summary>
     public double Distance(RecheckDiePoint a,RecheckDiePoint b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx*dx+dy*dy);
        }





    }
}

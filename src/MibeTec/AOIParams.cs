/*
 * Holds the tuning values for four AOI inspection items (solder, pad, stamp and wafer mark) as
 * plain property bags. Each class is filled once through its constructor. The constructor copies
 * entries from positional lists by fixed index, so the order of values in the caller's lists is
 * what gives each property its meaning. None of the constructors check lengths or ranges. A list
 * shorter than the highest index read makes the List indexer throw ArgumentOutOfRangeException,
 * and extra entries are ignored.
 */
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.SemiParams;
using System.Collections.Generic;

namespace MibeTec
{
    /// <summary>
    /// 焊点AOI项目参数
    /// </summary>
    class JM1SolderAOIParams
    {
        /// <summary>
        /// 焊点AOI项目参数：焊点工艺区域最小面积
        /// </summary>
        public double solderMinArea { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点工艺区域最大面积
        /// </summary>
        public double solderMaxArea { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点工艺区域最小半径
        /// </summary>
        public double solderMinRadius { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点工艺区域最大半径
        /// </summary>
        public double solderMaxRadius { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点工艺区域最小圆度
        /// </summary>
        public double solderMinCircularity { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点工艺区域平滑核
        /// </summary>
        public double grayProcessSize { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点工艺区域闭运算核
        /// </summary>
        public double grayClosingSize { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点工艺区域开运算核
        /// </summary>
        public double grayOpeningSize { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点距离阈值
        /// </summary>
        public double solderDisThre { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点模板图像路径
        /// </summary>
        public string modelPicPath { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点预处理第一步图像路径
        /// </summary>
        public string proImage1Path { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：焊点预处理第二步图像路径
        /// </summary>
        public string proImage2Path { get; set; }

        /// <summary>
        /// 焊点AOI项目参数：搜索背景焊点区域
        /// </summary>
        public Rectangle1 searchBackground { get; set; }

        /// <summary>
        /// Expects at least nine numbers in AOIparams, three paths in modelPic and one rectangle in
        /// searchRect; only the first rectangle is kept, so any further ones are dropped.
        /// </summary>
        public JM1SolderAOIParams(List<double> AOIparams, List<string> modelPic, List<Rectangle1> searchRect)
        {
            // Indices 0 to 8 map in declaration order: area bounds, radius bounds, minimum
            // circularity, the three kernel sizes, then the distance threshold; for example, a
            // list of ten values leaves the tenth unread.
            solderMinArea = AOIparams[0];
            solderMaxArea = AOIparams[1];
            solderMinRadius = AOIparams[2];
            solderMaxRadius = AOIparams[3];
            solderMinCircularity = AOIparams[4];
            grayProcessSize = AOIparams[5];
            grayClosingSize = AOIparams[6];
            grayOpeningSize = AOIparams[7];
            solderDisThre = AOIparams[8];
            // Path order is model image first, then the first and second preprocessing images;
            // swapping entries in the caller's list silently swaps which property each path lands
            // in.
            modelPicPath = modelPic[0];
            proImage1Path = modelPic[1];
            proImage2Path = modelPic[2];
            searchBackground = searchRect[0];
        }
    }

    /// <summary>
    /// 焊盘AOI项目参数
    /// </summary>
    class JM1PadAOIParams
    {
        /// <summary>
        /// 焊盘AOI项目参数：焊盘前景根据宽度筛选的界定值
        /// </summary>
        public double padThreWidth { get; set; }

        /// <summary>
        /// 焊盘AOI项目参数：焊盘前景根据高度筛选的界定值
        /// </summary>
        public double padThreHeight { get; set; }

        /// <summary>
        /// 焊盘AOI项目参数：焊盘前景根据面积筛选的界定值
        /// </summary>
        public double padThreArea { get; set; }

        /// <summary>
        /// 焊盘AOI项目参数：焊盘聚类误差范围
        /// </summary>
        public double padThreErrorRange { get; set; }

        /// <summary>
        /// 焊盘AOI项目参数：焊盘距离阈值
        /// </summary>
        public double padDisThre { get; set; }

        /// <summary>
        /// 焊盘AOI项目参数：焊盘检测ROI区域
        /// </summary>
        public Rectangle1 searchROI { get; set; }

        /// <summary>
        /// Reads indices 0 to 4 only and leaves searchROI unassigned, so it keeps its type's
        /// default value; use the two-argument overload when a detection region is needed.
        /// </summary>
        public JM1PadAOIParams(List<double> AOIparams)
        {
            padThreWidth = AOIparams[0];
            padThreHeight = AOIparams[1];
            padThreArea = AOIparams[2];
            padThreErrorRange = AOIparams[3];
            padDisThre = AOIparams[4];
        }

        /// <summary>
        /// Same five-value mapping as the one-argument overload, plus the given region stored as
        /// passed.
        /// </summary>
        public JM1PadAOIParams(List<double> AOIparams, Rectangle1 searchRoi)
        {
            padThreWidth = AOIparams[0];
            padThreHeight = AOIparams[1];
            padThreArea = AOIparams[2];
            padThreErrorRange = AOIparams[3];
            padDisThre = AOIparams[4];
            searchROI = searchRoi;
        }
    }

    /// <summary>
    /// 印章AOI项目参数
    /// </summary>
    class JM1StampAOIParams
    {
        /// <summary>
        /// 印章AOI项目参数：印章大界定
        /// </summary>
        public double stampThreRadius { get; set; }

        /// <summary>
        /// 印章AOI项目参数：印章绝对界定
        /// </summary>
        public double stampThreErrorRange { get; set; }

        /// <summary>
        /// 印章AOI项目参数：印章最小圆度
        /// </summary>
        public double stampMinCircularity { get; set; }

        public double stampPolarity { get; set; }

        /// <summary>
        /// Needs at least four values in this order: radius bound, error range, minimum circularity
        /// and polarity; polarity is kept as a double like the others.
        /// </summary>
        public JM1StampAOIParams(List<double> AOIparams)
        {
            stampThreRadius = AOIparams[0];
            stampThreErrorRange = AOIparams[1];
            stampMinCircularity = AOIparams[2];
            stampPolarity = AOIparams[3];
        }
    }

    /// <summary>
    /// Wafer Mark AOI项目参数
    /// </summary>
    class JM1WaferMarkAOIParams
    {
        /// <summary>
        /// MarkerAOI：wafer大图X轴上有多少个mark图像
        /// </summary>
        public int waferXNum { get; set; }

        /// <summary>
        /// MarkerAOI：wafer大图Y轴上有多少个mark图像
        /// </summary>
        public int waferYNum { get; set; }

        /// <summary>
        /// MarkerAOI：Gray的阈值大小
        /// </summary>
        public int waferMarkGrayNumThre { get; set; } = 0;

        /// <summary>
        /// MarkerAOI：x轴距离
        /// </summary>
        public double waferXDistance { get; set; }

        /// <summary>
        /// MarkerAOI：y轴距离
        /// </summary>
        public double waferYDistance { get; set; }

        /// <summary>
        /// MarkerAOI：得分参数
        /// </summary>
        public double waferMarkMinScore { get; set; }

        /// <summary>
        /// MarkerAOI：二值化参数
        /// </summary>
        public int[] waferMarkGrayMat { get; set; } = new int[25];

        /// <summary>
        /// Integer settings and double settings come from separate lists, three from each, so both
        /// lists must hold at least three entries.
        /// </summary>
        public JM1WaferMarkAOIParams(List<int> AOIparams, List<double> AOIparams1, int[] Mat)
        {
            waferXNum = AOIparams[0];
            waferYNum = AOIparams[1];
            // The initializer's 0 is always replaced here, since this is the only constructor.
            waferMarkGrayNumThre = AOIparams[2];
            // The two distances and the minimum score come from the double list, while the mark
            // counts and gray threshold above come from the integer list.
            waferXDistance = AOIparams1[0];
            waferYDistance = AOIparams1[1];
            waferMarkMinScore = AOIparams1[2];
            // The 25-element array from the initializer is discarded and the caller's array is
            // stored by reference, so later changes to Mat show up here; its length is not checked
            // against 25, and a null Mat leaves the property null.
            waferMarkGrayMat = Mat;
        }
    }
}

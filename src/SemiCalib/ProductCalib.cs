/*
 * Holds one six-term affine transform for product calibration. CalibManager computes it from
 * matched point lists, and it is exposed both as an array and as six numbered properties that XML
 * serialization saves and loads.
 */
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiParams;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GALVAVO.SemiCalib
{
    public class ProductCalib
    {
        /// <summary>
        /// Excluded from XML, so the transform is saved only through m0..m5; replacing the array
        /// through this setter also changes what m0..m5 read and write.
        /// </summary>
        [XmlIgnore]
        public double[] LowSemi2Block
        {
            get { return _lowsemi_block_affine; }
            set { _lowsemi_block_affine = value; }
        }
        /// <summary>
        /// Defaults to the identity transform, which a new or XML-created instance holds until
        /// m0..m5 are loaded into it.
        /// </summary>
        private double[] _lowsemi_block_affine = new double[] { 1, 0, 0, 0, 1, 0 };

        // m0~m5 即仿射矩阵的六项（供 XML 保存/载入），与 LowSemi2Block 共用同一数组
        public double m0 { get { return _lowsemi_block_affine[0]; } set { _lowsemi_block_affine[0] = value; } }
        public double m1 { get { return _lowsemi_block_affine[1]; } set { _lowsemi_block_affine[1] = value; } }
        public double m2 { get { return _lowsemi_block_affine[2]; } set { _lowsemi_block_affine[2] = value; } }
        public double m3 { get { return _lowsemi_block_affine[3]; } set { _lowsemi_block_affine[3] = value; } }
        public double m4 { get { return _lowsemi_block_affine[4]; } set { _lowsemi_block_affine[4] = value; } }
        public double m5 { get { return _lowsemi_block_affine[5]; } set { _lowsemi_block_affine[5] = value; } }
        public ProductCalib()
        { }
        /// <summary>
        /// Stores the caller's array reference without copying it, so later writes through m0..m5
        /// change that array too; it needs at least six elements, or the m properties throw.
        /// </summary>
        public ProductCalib(double[] lowsemi_block_affine)
        {
            _lowsemi_block_affine = lowsemi_block_affine;
        }
        /// <summary>
        /// Takes whatever array calculate_sensor_affine returns. Any failure there, or a result
        /// shorter than six elements, is reported only as an ApplicationException without the
        /// cause, so the method never returns false.
        /// </summary>
        internal bool calculate_affine(List<Point> src_pts, List<Point> dst_pts)
        {
            try
            {
                double[] affine;
                CalibManager.Instance.calculate_sensor_affine(src_pts, dst_pts, out affine);
                _lowsemi_block_affine = affine;
                m0 = affine[0];
                m1 = affine[1];
                m2 = affine[2];
                m3 = affine[3];
                m4 = affine[4];
                m5 = affine[5];
                return true;
            }
            catch
            {
                throw new ApplicationException("【仿射变换计算失败！】");
            }
        }
    }
}

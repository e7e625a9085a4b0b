using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiParams;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GALVAVO.SemiCalib
{
    public class ProductCalib
    {
        [XmlIgnore]
        public double[] LowSemi2Block
        {
            get { return _lowsemi_block_affine; }
            set { _lowsemi_block_affine = value; }
        }
        private double[] _lowsemi_block_affine = new double[] { 1, 0, 0, 0, 1, 0 };

        public double m0 = 0;
        public double m1 = 0;
        public double m2 = 0;
        public double m3 = 0;
        public double m4 = 0;
        public double m5 = 0;
        public ProductCalib()
        { }
        public ProductCalib(double[] lowsemi_block_affine)
        {
            _lowsemi_block_affine = lowsemi_block_affine;
        }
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

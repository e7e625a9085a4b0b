/*
 * Enumerates the result codes of AOI inspection: Normal = 0 means the check passed, and every
 * other member names one failure, either loading parameters or a measurement outside limits for
 * solder paste, pads, needle stamps, dies or the wafer mark. Each member carries a Description
 * attribute holding its Chinese message. The values run 0 to 24 without gaps, so a stored number
 * maps back to exactly one member and message.
 */
using System.ComponentModel;

namespace GALVAVO
{
    /// <summary>
    /// 相关报错类型
    /// </summary>
    public enum AOIErrorType
    {
        /// <summary>
        /// Normal is the only non-error member, so a failure test can compare the code against 0.
        /// </summary>
        [Description("正常.")]
        Normal = 0,
        [Description("加载检测参数异常.")]
        LoadParamsError = 1,
        [Description("锡膏面积识别结果异常.")]
        solderAreaError = 2,
        [Description("锡膏半径识别结果异常.")]
        solderRadiusError = 3,
        [Description("锡膏圆度识别结果异常.")]
        solderCircularityError = 4,
        [Description("锡膏定位数量异常.")]
        solderNumsError = 5,
        [Description("锡膏检测位置距离异常.")]
        solderDisError = 6,
        [Description("焊盘识别位置超出设定范围，面积异常.")]
        padRegionOutError = 7,
        [Description("焊盘模版匹配位置端点有效面积异常.")]
        padModelAreaError = 8,
        [Description("焊盘宽度异常.")]
        padWidthError = 9,
        [Description("焊盘高度异常.")]
        padHeightError = 10,
        [Description("焊盘边缘提取点数不足错误异常.")]
        padEdgeExtractError = 11,
        [Description("焊盘粗定位匹配异常.")]
        padMatchError = 12,
        [Description("焊盘面积异常.")]
        padAreaError = 13,
        [Description("焊盘定位结果偏移过大异常.")]
        padDisError = 14,
        [Description("针印半径识别结果异常.")]
        stampRadiusError = 15,
        [Description("针印面积识别结果异常.")]
        stampAreaError = 16,
        [Description("针印圆度识别结果异常.")]
        stampCircularityError = 17,
        [Description("针印匹配失败.")]
        stampMatchError = 18,
        [Description("芯片匹配失败.")]
        dieMatchError = 19,
        [Description("芯片数量失败.")]
        dieNumError = 20,
        [Description("WaferMark匹配失败.")]
        WaferMarkMatchError = 21,
        [Description("WaferMark得分小于阈值.")]
        WaferMarkScoreError = 22,
        [Description("WaferMark灰度特征不匹配.")]
        WaferMarkGrayMatError = 23,
        [Description("焊盘blob提取数量异常.")]
        padNumError = 24,
    }
}

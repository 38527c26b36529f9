using System;
using System.Collections.Generic;

namespace Solbera.Common.Data
{
    /// <summary>
    /// 光谱数据类
    /// </summary>
    public class SpectrumData
    {
        /// <summary>
        /// 光谱帧的索引
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 包号
        /// </summary>
        public ushort Number { get; set; }
        /// <summary>
        /// 光谱采样时间
        /// </summary>
        public int IntegrationTime { get; set; }

        /// <summary>
        /// 采样模式
        /// </summary>
        public int TriggerMode { get; set; }
        /// <summary>
        /// 平均次数
        /// </summary>
        public int Average { get; set; }
        /// <summary>
        /// 平滑
        /// </summary>
        public Byte SmoothBoxWidth { get; set; }
        /// <summary>
        /// TEC温度
        /// </summary>
        public double TECTemp { get; set; }
        /// <summary>
        /// No default is set, so Spectrum is null until assigned. Its length is not checked against
        /// any pixel count.
        /// </summary>
        public List<double> Spectrum { get; set; }
        /// <summary>
        /// 当前光谱是否是频闪
        /// </summary>
        public bool StrobeOn { get; set; }
    }
}

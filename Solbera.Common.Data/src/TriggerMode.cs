/*
 * Holds a trigger setting as an acquisition mode with a frame count N, gives a short text form
 * joining the two, and lists the modes the older interface accepts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Solbera.Common.Data
{
    /// <summary>
    /// (旧版)接口为
    /// </summary>
    [Serializable]
    public class TriggerMode
    {
        /// <summary>
        /// 采集模式
        /// </summary>
        public AcquisitionMode Mode { get; set; }
        /// <summary>
        /// 帧数
        /// </summary>
        public ushort N { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ToAliasString()
        {
            string result = this.Mode.ToString();
            // When N is 0, only the mode name is returned; for example,
            // RisingEdgeTriggerMultiFrame with N = 3 gives "RisingEdgeTriggerMultiFrame+3".
            if (this.N >= 1)
            {
                result += "+" + this.N.ToString();
            }
            return result;
        }

        /// <summary>
        /// 获取(就版)支持的触发模式
        /// </summary>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static List<AcquisitionMode> GetOldTriggerMode()
        {
            // A new list is built on each call, so callers can change it without affecting later
            // calls.
            return new List<AcquisitionMode>()
            {
                AcquisitionMode.FreeRun,
                AcquisitionMode.RisingEdgeTriggerSingleFrame,
                AcquisitionMode.DoubleEdgeTriggerSingleFrame,
                AcquisitionMode.HighLevelTriggerMultiFrame,
            };
        }
    }
}

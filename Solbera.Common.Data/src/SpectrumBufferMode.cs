namespace Solbera.Common.Data
{
    /// <summary>
    /// No rule ties the two counts together. CurrentBufferFrameNum is not checked against
    /// TotalBufferFrameNum here.
    /// </summary>
    public class SpectrumBufferMode
    {
        /// <summary>
        /// 是否使用缓冲模式
        /// </summary>
        public bool BufferEnabled { get; set; }
        /// <summary>
        /// 支持的触发模式
        /// </summary>
        public BufferTriggerMode SupportedTriggerMode { get; set; }
        /// <summary>
        /// 当前的缓冲帧数
        /// </summary>
        public int CurrentBufferFrameNum { get; set; }
        /// <summary>
        /// 支持最大的缓冲帧数
        /// </summary>
        public int TotalBufferFrameNum { get; set; }
    }
}

namespace Solbera.Common.Data
{
    /// <summary>
    /// Plain settable holder with no validation. Each property keeps whatever value the caller
    /// assigns.
    /// </summary>
    public class SpectrometerStatus
    {
        /// <summary>
        /// AD采样精度(使用uint而不是ushort可以兼容旧版本软件)
        /// </summary>
        public uint ADCResolution { get; set; }

        /// <summary>
        ///平滑算法索引
        /// </summary>
        public uint AlgorithmIndex { get; set; }

        /// <summary>
        /// 界面协议
        /// </summary>
        public SpectrometerProtocol Protocol { get; set; }

        /// <summary>
        /// UDP分包模式
        /// </summary>
        public UDPSplitPackageMode PackageSplit { get; set; }

        /// <summary>
        /// 光学附件标示
        /// </summary>
        public byte OpticalComponentInfo { get; set; }

        /// <summary>
        /// 机械附件标示
        /// </summary>
        public byte MechanicalComponentInfo { get; set; }
        /// <summary>
        /// PCB当前温度
        /// </summary>
        public double PCBTemperature { get; set; }
        /// <summary>
        /// 外触发使能
        /// </summary>
        public bool TriggerEnable { get; set; }
        /// <summary>
        /// 敏感度等级
        /// </summary>
        public SensitivityLevel Sensitivity { get; set; }

        /// <summary>
        /// 协议头字节数
        /// </summary>
        public uint ProtocolHeaderBytes { get; set; }

        /// <summary>
        /// 协议版本
        /// </summary>
        public uint ProtocolVersion { get; set; }
    }
}

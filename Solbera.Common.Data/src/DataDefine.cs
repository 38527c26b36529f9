using System;
using System.ComponentModel;

namespace Solbera.Common.Data
{
    /// <summary>
    /// 光谱仪种类
    /// </summary>
    public enum SpectrometerType
    {
        /// <summary>
        /// ZSM2第一代
        /// </summary>
        [Description("ZURO-SM")]
        ZSM2_V1 = 0,
        /// <summary>
        /// ZSM2第二代
        /// </summary>
        [Description("ZURO-SM")]
        ZSM2_V2,
        /// <summary>
        /// ZND1
        /// </summary>
        [Description("ZURO-ND")]
        ZND1 = 2,
        /// <summary>
        /// ZSE1
        /// </summary>
        [Description("ZURO-SE")]
                ZSE1 = 3,

        /// <summary>
        /// Blaze20
        /// </summary>
        [Description("Blaze")]
                BZ20 = 4,

        /// <summary>
        /// Blaze40
        /// </summary>
        [Description("Blaze")]
                BZ40 = 5,

        /// <summary>
        /// Blaze36
        /// </summary>
        [Description("Blaze")]
                BZ36 = 6,

        /// <summary>
        /// GO80
        /// </summary>
        [Description("gora800")]
                GO80 = 7,

        /// <summary>
        /// SP3-1
        /// </summary>
        [Description("SP3")]
                SP31 = 8,

        /// <summary>
        /// SP3-2
        /// </summary>
        [Description("SP3")]
                SP32 = 9,

        /// <summary>
        /// SP3-3
        /// </summary>
        [Description("SP3")]
                SP33 = 10,

        /// <summary>
        /// NOVA-EVO
        /// </summary>
        [Description("NOVA-EVO")]
                NVE1 = 11,

        /// <summary>
        /// NOVA-EVO
        /// </summary>
        [Description("NOVA-EVO")]
                NVE2 = 12,

        /// <summary>
        /// NOVA-EVO
        /// </summary>
        [Description("NOVA-EVO")]
                NVNP = 13,

        /// <summary>
        /// FX2000V1
        /// </summary>
        [Description("FX2000")]
        FX2KV1 = 50000,

        /// <summary>
        /// FX2000V2
        /// </summary>
        [Description("FX2000")]
        FX2KV2 = 50001,

        /// <summary>
        /// FX4000V1
        /// </summary>
        [Description("FX4000")]
        FX4KV1 = 50002,

        /// <summary>
        /// FX4000V2
        /// </summary>
        [Description("FX4000")]
        FX4KV2 = 50003,

        /// <summary>
        /// PG2000V1
        /// </summary>
        [Description("PG2000")]
        PG2KV1 = 50004,

        /// <summary>
        /// PG2000V2
        /// </summary>
        [Description("PG2000")]
        PG2KV2 = 50005,

        /// <summary>
        /// PG4000
        /// </summary>
        [Description("PG4000")]
        PG4K = 50006,

        /// <summary>
        /// PG2000-Pro
        /// </summary>
        [Description("PG2000-Pro")]
        PG2K_PRO = 50007,

        /// <summary>
        /// PG2000-Pro
        /// </summary>
        [Description("PG2000-Pro")]
        PG2K_PRO_V3_3 = 50008,

        /// <summary>
        /// PG2000-Pro+eS
        /// </summary>
        [Description("PG2000_Pro+eS")]
        PG2K_PRO_ES = 50009,

        /// <summary>
        /// PG2K_EVO
        /// </summary>
        [Description("PG2000-EVO")]
        PG2K_EVO = 50010,

        /// <summary>
        /// NOVAV1
        /// </summary>
        [Description("NOVA")]
        NOVAV1 = 50011,

        /// <summary>
        /// NOVAV30
        /// </summary>
        [Description("NOVA")]
        NOVAV3_0 = 50012,

        /// <summary>
        /// NOVAV31
        /// </summary>
        [Description("NOVA")]
        NOVAV3_1 = 50013,

        /// <summary>
        /// NOVAV32
        /// </summary>
        [Description("NOVA")]
        NOVAV3_2 = 50014,

        /// <summary>
        /// NOVA2S
        /// </summary>
        [Description("NOVA2S")]
        NOVA2S = 50015,

        /// <summary>
        /// NOVAV34
        /// </summary>
        [Description("NOVA2S")]
        NOVAV3_4 = 50016,

        /// <summary>
        /// NOVA2S+Px
        /// </summary>
        [Description("NOVA2S+Px")]
        NOVA2S_PX = 50017,

        /// <summary>
        /// NIR1700
        /// </summary>
        [Description("NIR1700")]
        NIR1700V1 = 50018,

        /// <summary>
        /// NIR1700-V2
        /// </summary>
        [Description("NIR1700")]
        NIR1700V2 = 50019,

        /// <summary>
        /// NIR17S
        /// </summary>
        [Description("NIR17S")]
        NIR1700V2S = 50020,

        /// <summary>
        /// NIR17-Px
        /// </summary>
        [Description("NIR17+Px")]
        NIR17_PX = 50021,

        /// <summary>
        /// NIR19S
        /// </summary>
        [Description("NIR19S")]
        NIR1900 = 50022,

        /// <summary>
        /// NIR20S
        /// </summary>
        [Description("NIR20S")]
        NIR2150 = 50023,

        /// <summary>
        /// NIR22S
        /// </summary>
        [Description("NIR22S")]
        NIR2200 = 50024,

        /// <summary>
        /// NIR22-Px
        /// </summary>
        [Description("NIR22+Px")]
        NIR22_PX = 50025,

        /// <summary>
        /// NIR2500V1
        /// </summary>
        [Description("NIR2500")]
        NIR2500V1 = 50026,

        /// <summary>
        /// NIR2500V2
        /// </summary>
        [Description("NIR2500")]
        NIR2500V2 = 50027,

        /// <summary>
        /// NIR25S
        /// </summary>
        [Description("NIR25S")]
        NIR2500V2S = 50028,

        /// <summary>
        /// NIR25-Px
        /// </summary>
        [Description("NIR25+Px")]
        NIR25_PX = 50029,

        /// <summary>
        /// SN20
        /// </summary>
        [Description("SN20")]
        Sino2020 = 50030,

        /// <summary>
        /// SN40
        /// </summary>
        [Description("SN40")]
        Sino2040 = 50031,

        /// <summary>
        /// SN36
        /// </summary>
        [Description("SN36")]
        Sino2036 = 50032,

        /// <summary>
        /// QE-Pro
        /// </summary>
        [Description("QE-Pro")]
        _3rdO_QEPro = 70000,

        /// <summary>
        /// QE65000
        /// </summary>
        [Description("QE65000")]
        _3rdO_QE65Pro = 70001,

        /// <summary>
        /// A-BZ-EVO
        /// </summary>
        [Description("A-BZ-EVO")]
        _3rdA_BZ_EVO = 71000,

        /// <summary>
        /// Unknown sits far above every real model value and is hidden from IntelliSense. Each
        /// member has an explicit number, so reordering members does not renumber them. Several
        /// members share one Description text (for example "ZURO-SM", "Blaze", "NOVA"), so a
        /// Description cannot be mapped back to a single member.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        Unknown = 90000,
    }

    /// <summary>
    /// 采集模式
    /// </summary>
    public enum AcquisitionMode
    {
        /// <summary>
        /// 自由采样
        /// </summary>
        [Description("FreeRun")]
        FreeRun = 0,
        /// <summary>
        /// 软触发单帧
        /// </summary>
        [Description("SoftwareTriggerSingleFrame")]
        SoftwareTriggerSingleFrame,
        /// <summary>
        /// 软触发多帧
        /// </summary>
        [Description("SoftwareTriggerMultiFrame")]
        SoftwareTriggerMultiFrame,
        /// <summary>
        /// 上升沿触发单帧
        /// </summary>
        [Description("RisingEdgeTriggerSingleFrame")]
        RisingEdgeTriggerSingleFrame,
        /// <summary>
        /// 上升沿触发多帧
        /// </summary>
        [Description("RisingEdgeTriggerMultiFrame")]
        RisingEdgeTriggerMultiFrame,
        /// <summary>
        /// 双边沿触发单帧
        /// </summary>
        [Description("DoubleEdgeTriggerSingleFrame")]
        DoubleEdgeTriggerSingleFrame,
        /// <summary>
        /// 双边沿触发多帧
        /// </summary>
        [Description("DoubleEdgeTriggerMultiFrame")]
        DoubleEdgeTriggerMultiFrame,
        /// <summary>
        /// 高电平触发单帧
        /// </summary>
        [Description("HighLevelTriggerSingleFrame")]
        HighLevelTriggerSingleFrame,
        /// <summary>
        /// 高电平触发多帧
        /// </summary>
        [Description("HighLevelTriggerMultiFrame")]
        HighLevelTriggerMultiFrame,
        /// <summary>
        /// 带停止计数的高电平触发多帧
        /// </summary>
        [Description("HighLevelTriggerMultiFrameAutoStop")]
        HighLevelTriggerMultiFrameAutoStop,
        /// <summary>
        /// 频闪类型测试
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        MultiIntPeriodStrobe,
    };

    /// <summary>
    /// 频闪模式
    /// </summary>
    public enum StrobeMode
    {
        /// <summary>
        /// 单次
        /// </summary>
        Single = 0,
        /// <summary>
        /// 多次
        /// </summary>
        Multiple = 1,
        /// <summary>
        /// 持续
        /// </summary>
        Continuous = 2,
    };


    /// <summary>
    /// 界面协议
    /// </summary>
    public enum SpectrometerProtocol
    {
        /// <summary>
        /// USB协议
        /// </summary>
        USB = 0,
        /// <summary>
        /// UDP协议
        /// </summary>
        UDP = 1,
        /// <summary>
        /// USB/UDP协议
        /// </summary>
        USB_UDP = 2,
    };

    /// <summary>
    /// 采集UDP谱像素包方式
    /// </summary>
    public enum UDPSplitPackageMode
    {
        /// <summary>
        /// UDP分包协议，有12个字节头
        /// </summary>
        UDP = 0,
        /// <summary>
        /// 直接分包，UDP头只包括序列号和总帧数
        /// </summary>
        IP = 1,
    };

    /// <summary>
    /// 敏感度等级
    /// </summary>
    public enum SensitivityLevel
    {
        /// <summary>
        /// 灵敏度黄金点低档
        /// </summary>
        Low = 0,
        /// <summary>
        /// 灵敏度黄金点高档
        /// </summary>
        High = 1,
        /// <summary>
        /// 不支持
        /// </summary>
        NotSupported = -1
    };

    /// <summary>
    /// Modes of trigger under which frame buffering applies. There are no Description attributes
    /// here, unlike the enums above, so any display text comes from the member names.
    /// </summary>
    public enum BufferTriggerMode
    {
        /// <summary>
        /// Buffering applies whatever acquisition mode is active.
        /// </summary>
        All = 0,
        /// <summary>
        /// Buffering applies only when the acquisition is driven by an external trigger.
        /// </summary>
        ExternalTriggerOnly = 1,
    }
}

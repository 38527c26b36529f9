/*
 * Sets out the packet protocol used to talk to the spectrometer: error codes for the protocol
 * layer, the state byte and operation byte values, and InstructionParser, which converts between
 * raw bytes and InstructionPkg. To send, PackageToBytes uses Pack to build a 5-byte header
 * followed by the package data. To receive, BytesToPackage checks the total length, the SOF byte
 * and the declared data length before building a package. Both directions return a (code, message)
 * tuple instead of throwing. The U16 to F64 helpers read big-endian fields and mirror what Pack
 * writes.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Solbera.Common.Data;
using Solbera.NET.SDK.Instructions;
using Solbera.NET.SDK.Instructions.Parsers;

namespace Solbera.NET.SDK
{
    /// <summary>
    /// Flags combine two bit positions: NoTrigger is 0, TriggeredNotCompleted is 0x1000, and
    /// Completed is 0x1000|0x100 = 0x1100.
    /// </summary>
    enum IntegrationFlag
    {
        NoTrigger = 0x0 | 0x0,
        TriggeredNotCompleted = 0x1000 | 0x0,
        Completed = 0x1000 | 0x100,
    }

    /// <summary>
    /// Codes are grouped by tens as the names show: 1x for parsing, 2x for the socket, 3x for
    /// instructions and spectrum packages, 4x for the device, and 5x for a user cancel.
    /// </summary>
    public enum NetSpectrometerErrorCode
    {
        /// <summary>
        /// No error
        /// </summary>
        NoError = 0,

        /// <summary>
        /// Incorrect instruction length
        /// </summary>
        ParserRecvInvalidTotalLength = 10,

        /// <summary>
        /// Incorrect mark of communication packet
        /// </summary>
        ParserRecvSofMismatch = 11,

        /// <summary>
        /// Incorrect instruction which does not match to the length of the instruction
        /// </summary>
        ParserRecvInvalidDataLength = 12,

        /// <summary>
        /// The catch blocks of BytesToPackage and PackageToBytes return these two codes.
        /// </summary>
        ParserRecvUnexpectedError = 15,
        ParserSendUnexpectedError = 16,

        /// <summary>
        /// Instruction length mismatch
        /// </summary>
        SocketSendDataLengthMismatch = 21,

        /// <summary>
        /// Communication error
        /// </summary>
        SocketSendSocketException = 22,

        SocketRecvSocketException = 23,
        SocketRecvStateCodeError = 24,
        SocketRecvAllAttemptsFailed = 25,
        SocketForReceiveReadyTimeout = 26,

        /// <summary>
        /// （Can not occor now）
        /// </summary>
        InstructionFormatError = 31,

        /// <summary>
        /// State code incorrect
        /// </summary>
        SpectrumStateCodeMismatch = 32,
        SpectrumPackageNumberMismatch = 33,

        /// <summary>
        /// Request memory area 
        /// </summary>
        SpectrumPackageAddressError = 34,

        /// <summary>
        /// Set time in strobe or switch mode failed.
        /// </summary>
        DeviceTrigSwitchFailed = 41,

        DeviceInvalidAvgNum = 42,
        DeviceInvalidInput = 43,
        DeviceFrameLost = 44,
        DeviceFeatureNotSupported = 45,
        DeviceSettingNotChanged = 46,

        /// <summary>
        /// Version can not be resolved.
        /// </summary>
        FirmwareVersionUnparsable = 47,

        UserCancel = 51
    }
    /// <summary>
    /// Values for the second byte of a packet, which BytesToPackage copies into
    /// InstructionPkg.StateCode. The high nibble groups them: 0x0_ for requests, 0x1_ for read
    /// acknowledgements, 0x2_ for write acknowledgements, 0x3_ for errors, and 0x4_ for buffer
    /// errors.
    /// </summary>
    internal static class StateCode
    {
        public const byte Read = 0x00;
        public const byte Write = 0x01;
        public const byte Read_ACK = 0x10;
        public const byte Read_ACK_Finished = 0x11;
        public const byte Write_ACK = 0x20;
        public const byte Read_Error = 0x30;
        public const byte Write_Error = 0x31;
        public const byte INTEGRATION_NOT_FINISHED = 0x32;

        /// <summary>
        /// Spectrometer buffer
        /// </summary>
        public const byte BufferStartAddr_Error = 0x40;
        public const byte BufferEndAddr_Error = 0x41;
        public const byte Buffer_Unavailable = 0x42;

    }
    /// <summary>
    /// Values for the third byte of a packet. They fall into ranges matching the region headings:
    /// 0x00–0x0D and 0x32–0x37 read parameters, 0x64–0x84 control the device, 0x96–0x99 fetch data,
    /// and 0xC8–0xCB handle buffered data.
    /// </summary>
    internal static class OperationCode
    {
        #region 参数获取指令
        public const byte TRDE_NM = 0x00;
        public const byte HARD_VER = 0x01;
        public const byte LOGIC_VER = 0x02;
        public const byte SP_MAC = 0x03;
        public const byte SP_IP = 0x04;
        public const byte SP_NUM = 0x05;
        public const byte PC_MAC = 0x06;
        public const byte PC_IP = 0x07;
        public const byte PC_NUM = 0x08;
        public const byte ONVIF_FND = 0x09;
        public const byte DEV_STAT = 0x0A;
        public const byte SP_MASK = 0x0B;
        public const byte LICENCE = 0x0C;
        public const byte SP_RANGE = 0x0D;
        public const byte SN = 0x32;   // 50
        public const byte BPL = 0x33;  // 51
        public const byte WCF = 0x34;  // 52
        public const byte NLCF = 0x35; // 53
        public const byte ICF = 0x36;  // 54
        public const byte SCF = 0x37;  // 55
        #endregion

        #region 指令控制指令
        public const byte ALL_RST = 0x64;  // 100
        public const byte TRIG_RST = 0x65; // 101
        public const byte SOFT_TRIG = 0x66; // 102
        public const byte INT_TIME = 0x67;  // 103
        public const byte TRIG_MODE = 0x68;   // 104
        public const byte TRIG_SWT = 0x69;    // 105
        public const byte PERD_SUM = 0x6A;    // 106
        public const byte TEC_SW = 0x6B;      // 107
        public const byte TEMP_SET = 0x6C;      // 108
        public const byte TEMP_VAL = 0x6D;       // 109
        public const byte AUTO_PUSH = 0x6E;   // 110
        public const byte STROBE_MODE = 0x6F; // 111
        public const byte STROBE_SWT = 0x70;  // 112
        public const byte STROBE_DELAY = 0x71;// 113
        public const byte STROBE_WIDTH = 0x72;// 114
        public const byte STROBE_INTVAL = 0x73;// 115
        public const byte INF_MULT = 0x74;     // 116  Infinite multiple strobe
        public const byte GAIN_SET = 0x75;    // 117 电子学增益
        public const byte PCB_TEMP = 0x76;    // 118 电源板温度
        public const byte AVG_DATA = 0x77;    // 119 平均数据测量
        public const byte CUR_AVG_CNT = 0x78;    // 120 
        public const byte AVG_CLR = 0x79;    // 121 
        public const byte DEV_RST = 0x7A;    // 122
        public const byte TRIG_DELAY = 0x7B; // 123
        public const byte LAMP_LIFE = 0x7C;  // 124
        public const byte BASELINE = 0x7D;   // 125
        public const byte SMOOTH = 0x7E;     // 126
        public const byte CCD_RDT = 0x7F;    // 127
        public const byte TRIG_LOCK = 0x80;  // 128
        public const byte ANA_PWR = 0x81;    // 129
        public const byte SYNC_SWT = 0x82;   // 130
        public const byte SYNC_TIME = 0x83;  // 131
        public const byte FW_UPD = 0x84;     // 132
        #endregion

        #region 数据获取指令
        public const byte TRIG_FLAG = 0x96;  // 150
        public const byte SGL_DATA = 0x97;    // 151
        public const byte MULT_DATA = 0x98; // 152
        public const byte AUTO_DATA = 0x99;  // 153
        #endregion

        #region 缓存数据 
        public const byte MOD_SDATA = 0xC8;  // 200
        public const byte STAR_SDATA = 0xC9;  // 201
        public const byte STOP_SDATA = 0xCA;  // 202
        public const byte CLR_SDATA = 0xCB;  // 203
        #endregion
    }

    /// <summary>
    /// Packet: [SOF][state][operation][data length, uint16][data]. Numbers are big-endian.
    /// </summary>
    internal class InstructionParser : IInstructionParser
    {
        public const byte SOF = 0xAA;
        /// <summary>
        /// One SOF byte, one state byte, one operation byte and a two-byte data length make 5.
        /// </summary>
        public const int HeaderLength = 5;

        /// <summary>
        /// Only the first length bytes count, so a receive buffer longer than the packet is
        /// accepted. The packet itself must match exactly: with AA 10 05 00 03 followed by 3 data
        /// bytes, length 8 succeeds, while length 9 fails with ParserRecvInvalidDataLength.
        /// </summary>
        public Tuple<NetSpectrometerErrorCode, string> BytesToPackage(byte[] bytes, int length, out InstructionPkg package)
        {
            package = null;
            try
            {
                if (length < HeaderLength)
                    return Tuple.Create(NetSpectrometerErrorCode.ParserRecvInvalidTotalLength, $"A packet of {length} bytes is shorter than its header");
                // The SOF is checked before the length field is read, so a misaligned buffer is
                // reported as a SOF mismatch.
                if (bytes[0] != SOF)
                    return Tuple.Create(NetSpectrometerErrorCode.ParserRecvSofMismatch, $"The packet starts with 0x{bytes[0]:X2}, not 0x{SOF:X2}");
                // Reads bytes 3 and 4 big-endian, so 0x01 0x02 gives 258 data bytes.
                int dataLength = U16(bytes, 3);
                if (HeaderLength + dataLength != length)
                    return Tuple.Create(NetSpectrometerErrorCode.ParserRecvInvalidDataLength, $"{dataLength} data bytes do not fit a packet of {length} bytes");
                package = new InstructionPkg { StateCode = bytes[1], OperationCode = bytes[2], Data = bytes.AsSpan(HeaderLength, dataLength).ToArray() };
                return Tuple.Create(NetSpectrometerErrorCode.NoError, "");
            }
            catch (Exception e)
            {
                // Any exception, such as a buffer shorter than length, is reported here with its
                // message. package stays null because the assignment never completed.
                return Tuple.Create(NetSpectrometerErrorCode.ParserRecvUnexpectedError, e.Message);
            }
        }

        public Tuple<NetSpectrometerErrorCode, string> PackageToBytes(InstructionPkg package, out byte[] bytes)
        {
            bytes = null;
            try
            {
                // The cast to ushort matters: Pack writes a ushort as 2 bytes but an int as 4,
                // which would shift the data. checked makes data longer than 65535 bytes throw,
                // and the catch below reports that. For example, 3 data bytes pack as AA, state,
                // op, 00 03, then the data.
                bytes = Pack(SOF, package.StateCode, package.OperationCode, checked((ushort)package.Data.Length), package.Data);
                return Tuple.Create(NetSpectrometerErrorCode.NoError, "");
            }
            catch (Exception e)
            {
                // bytes stays null on failure, including a null package or null Data.
                return Tuple.Create(NetSpectrometerErrorCode.ParserSendUnexpectedError, e.Message);
            }
        }

        /// <summary>
        /// Lays values out one after another as the device reads them: numbers big-endian, bool
        /// and byte as one byte, string as ASCII, byte arrays as they are, other lists item by item.
        /// </summary>
        internal static byte[] Pack(params object[] values)
        {
            var bytes = new List<byte>();
            foreach (var value in values)
            {
                // The string and byte[] arms come before IEnumerable. A string is also
                // IEnumerable, and its chars have no arm, so the fallback would throw. An int
                // always takes 4 bytes, so callers cast to byte or ushort for narrower fields. For
                // example, Pack((byte)1, (ushort)258) gives 01 01 02. Encoding.ASCII turns
                // non-ASCII characters into '?'. Null and types with no arm, such as char, long or
                // decimal, throw ArgumentException.
                bytes.AddRange(value switch
                {
                    byte v => new[] { v },
                    sbyte v => new[] { (byte)v },
                    bool v => new[] { (byte)(v ? 1 : 0) },
                    ushort v => Put(2, b => BinaryPrimitives.WriteUInt16BigEndian(b, v)),
                    int v => Put(4, b => BinaryPrimitives.WriteInt32BigEndian(b, v)),
                    uint v => Put(4, b => BinaryPrimitives.WriteUInt32BigEndian(b, v)),
                    ulong v => Put(8, b => BinaryPrimitives.WriteUInt64BigEndian(b, v)),
                    float v => Put(4, b => BinaryPrimitives.WriteSingleBigEndian(b, v)),
                    double v => Put(8, b => BinaryPrimitives.WriteDoubleBigEndian(b, v)),
                    string v => Encoding.ASCII.GetBytes(v),
                    byte[] v => v,
                    IEnumerable v => Pack(v.Cast<object>().ToArray()),
                    _ => throw new ArgumentException($"{value} has no wire form"),
                });
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// The length given must equal the width the callback writes: too short makes
        /// BinaryPrimitives throw, too long leaves trailing zero bytes.
        /// </summary>
        private static byte[] Put(int length, Action<byte[]> write)
        {
            var bytes = new byte[length];
            write(bytes);
            return bytes;
        }

        /// <summary>
        /// Each helper reads its width starting at the offset, as in U16(bytes, 3) for the length
        /// field. BinaryPrimitives throws if fewer bytes remain than the field needs.
        /// </summary>
        internal static ushort U16(byte[] data, int at) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at));
        internal static int I32(byte[] data, int at) => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at));
        internal static uint U32(byte[] data, int at) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
        internal static ulong U64(byte[] data, int at) => BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at));
        internal static float F32(byte[] data, int at) => BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(at));
        internal static double F64(byte[] data, int at) => BinaryPrimitives.ReadDoubleBigEndian(data.AsSpan(at));
    }
}

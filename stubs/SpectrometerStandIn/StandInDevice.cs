// A plain stand-in for the network spectrometer, not the device: every operation is a register with a
// default, and only what ../shared/DESIGN.md lists under "The stand-in device" does more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Solbera.Common.Data;
using Solbera.NET.SDK;
using Solbera.NET.SDK.Instructions;
using static Solbera.NET.SDK.InstructionParser;
using static Solbera.NET.SDK.NetSpectrometerErrorCode;
using static Solbera.NET.SDK.OperationCode;

namespace SpectrometerStandIn
{
    public class StandInDevice
    {
        private const int BufferSize = 100;
        private const int PixelsPerPacket = 512;

        private readonly InstructionParser parser = new InstructionParser();
        private readonly object sync = new object();
        private readonly List<List<byte[]>> buffer = new List<List<byte[]>>();
        private Dictionary<byte, byte[]> registers;
        private double flashGain, currentGain;
        private int frameIndex, averagedFrames;
        private bool softTriggered, buffering;
        private UdpClient socket;
        private IPEndPoint pushTarget;

        public StandInDevice() => Reset();

        public static void Main(string[] args)
        {
            int port = new StandInDevice().Start(args[0], int.Parse(args[1]));
            Console.WriteLine($"A plain stand-in for the network spectrometer, listening on {args[0]}:{port}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on ip:port (0 for any free port) and returns the port bound.
        /// </summary>
        public int Start(string ip, int port)
        {
            var udp = socket = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port));
            new Thread(() => Serve(udp)) { IsBackground = true }.Start();
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        public void Stop()
        {
            lock (sync)
            {
                pushTarget = null;
                socket?.Close();
                socket = null;
            }
        }

        private void Reset()
        {
            flashGain = currentGain = 1;
            registers = new Dictionary<byte, byte[]>
            {
                [TRDE_NM] = Pack((int)SpectrometerType.PG2K_PRO, 2048, 0.1, 60000.0),
                [HARD_VER] = Pack("HW-1.2"),
                [LOGIC_VER] = Pack("FW-3.4.5"),
                [SP_MAC] = Pack((byte)0x02, (byte)0, (byte)0, (byte)0x12, (byte)0x34, (byte)0x56),
                [SP_IP] = Pack((byte)192, (byte)168, (byte)1, (byte)10),
                [SP_NUM] = Pack(8000),
                [PC_IP] = Pack((byte)192, (byte)168, (byte)1, (byte)100),
                [PC_NUM] = Pack(8001),
                [SP_MASK] = Pack((byte)255, (byte)255, (byte)255, (byte)0),
                [DEV_STAT] = Pack(16u, 0u, (byte)SpectrometerProtocol.UDP, (byte)UDPSplitPackageMode.UDP, (byte)0, (byte)0, 30.0, false, (sbyte)SensitivityLevel.Low, 5u, 1u),
                [LICENCE] = Pack("standard"),
                [SP_RANGE] = Pack(1100),
                [SN] = Pack("SB-0000001"),
                [BPL] = Pack(),
                [WCF] = Pack(200.0, 0.45, 1e-5, 0.0),
                [NLCF] = Pack(1.0),
                [ICF] = Pack(Enumerable.Repeat(1.0, 2048)),
                [SCF] = Pack(0, 0),
                [INT_TIME] = Pack(10.0),
                [TRIG_MODE] = Pack((byte)AcquisitionMode.FreeRun, (ushort)0),
                [TRIG_SWT] = Pack(false),
                [PERD_SUM] = Pack(10.0),
                [TEC_SW] = Pack(false),
                [TEMP_SET] = Pack(-10.0),
                [AUTO_PUSH] = Pack(false),
                [STROBE_MODE] = Pack((byte)StrobeMode.Single),
                [STROBE_SWT] = Pack(false),
                [STROBE_DELAY] = Pack(0.0),
                [STROBE_WIDTH] = Pack(1.0),
                [STROBE_INTVAL] = Pack(10.0),
                [PCB_TEMP] = Pack(35.0),
                [AVG_DATA] = Pack(1),
                [TRIG_DELAY] = Pack(0.0),
                [LAMP_LIFE] = Pack(0UL),
                [BASELINE] = Pack(false),
                [SMOOTH] = Pack(0),
                [CCD_RDT] = Pack(1.0),
                [TRIG_LOCK] = Pack(false),
                [ANA_PWR] = Pack(true),
                [SYNC_SWT] = Pack(false),
                [SYNC_TIME] = Pack(0, 10),
                [MOD_SDATA] = Pack(false, (byte)BufferTriggerMode.All),
            };
            foreach (var command in new[] { ALL_RST, TRIG_RST, DEV_RST, SOFT_TRIG, AVG_CLR,
                FW_UPD, STAR_SDATA, STOP_SDATA, CLR_SDATA, GAIN_SET })
                registers[command] = Pack();
        }

        private bool On(byte op) => registers[op][0] != 0;
        private double Number(byte op) => F64(registers[op], 0);
        private int Integer(byte op) => I32(registers[op], 0);
        private double Temperature() => On(TEC_SW) ? Number(TEMP_SET) : 25;

        private void Serve(UdpClient udp)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (udp == socket)
            {
                try
                {
                    var bytes = udp.Receive(ref from);
                    if (parser.BytesToPackage(bytes, bytes.Length, out var request).Item1 == NoError)
                        lock (sync)
                            Handle(request, from);
                }
                catch (Exception)
                {
                }
            }
        }

        private void Handle(InstructionPkg request, IPEndPoint from)
        {
            byte op = request.OperationCode;
            var data = request.Data;
            bool read = request.StateCode == StateCode.Read;
            byte error = read ? StateCode.Read_Error : StateCode.Write_Error;
            switch (op)
            {
                case TEMP_VAL when read:
                    Reply(from, StateCode.Read_ACK, op, Pack(Temperature()));
                    return;
                case CUR_AVG_CNT when read:
                    Reply(from, StateCode.Read_ACK, op, Pack(Math.Min(averagedFrames, Integer(AVG_DATA))));
                    return;
                case TRIG_FLAG when read:
                    var mode = (AcquisitionMode)registers[TRIG_MODE][0];
                    bool soft = mode == AcquisitionMode.SoftwareTriggerSingleFrame || mode == AcquisitionMode.SoftwareTriggerMultiFrame;
                    var flag = mode == AcquisitionMode.FreeRun || (soft && softTriggered) ? IntegrationFlag.Completed : IntegrationFlag.NoTrigger;
                    Reply(from, StateCode.Read_ACK, op, Pack((int)flag));
                    return;
                case SGL_DATA when read:
                    Send(from, op, TakeFrame());
                    return;
                case MULT_DATA when read:
                    int start = I32(data, 0), end = I32(data, 4);
                    if (!On(MOD_SDATA))
                        Reply(from, StateCode.Buffer_Unavailable, op, Pack());
                    else if (start < 0 || start >= buffer.Count)
                        Reply(from, StateCode.BufferStartAddr_Error, op, Pack());
                    else if (end < start || end >= buffer.Count)
                        Reply(from, StateCode.BufferEndAddr_Error, op, Pack());
                    else
                        buffer.GetRange(start, end - start + 1).ForEach(frame => Send(from, op, frame));
                    return;
                case MOD_SDATA when read:
                    Reply(from, StateCode.Read_ACK, op, Pack(registers[op], buffer.Count, BufferSize));
                    return;
                case GAIN_SET:
                    if (read)
                    {
                        Reply(from, StateCode.Read_ACK, op, Pack(data[0] != 0 ? flashGain : currentGain));
                        return;
                    }
                    if (data[0] != 0)
                        flashGain = F64(data, 1);
                    else
                        currentGain = F64(data, 1);
                    break;
                case INT_TIME when !read:
                    var identity = registers[TRDE_NM];
                    if (F64(data, 0) < F64(identity, 8) || F64(data, 0) > F64(identity, 16))
                    {
                        Reply(from, error, op, Pack((byte)DeviceInvalidInput));
                        return;
                    }
                    break;
                case AVG_DATA when !read:
                    if (I32(data, 0) < 1)
                    {
                        Reply(from, error, op, Pack((byte)DeviceInvalidAvgNum));
                        return;
                    }
                    break;
                case AUTO_PUSH when !read:
                    bool startPushing = pushTarget == null && data[0] != 0;
                    pushTarget = data[0] != 0 ? from : null;
                    if (startPushing)
                        new Thread(Push) { IsBackground = true }.Start();
                    break;
                case ALL_RST when !read:
                    Reset();
                    break;
                case AVG_CLR when !read:
                    averagedFrames = 0;
                    break;
                case SOFT_TRIG when !read:
                    softTriggered = true;
                    break;
                case STAR_SDATA when !read:
                case STOP_SDATA when !read:
                    buffering = op == STAR_SDATA;
                    break;
                case CLR_SDATA when !read:
                    buffer.Clear();
                    break;
            }
            if (!registers.ContainsKey(op))
                Reply(from, error, op, Pack((byte)DeviceFeatureNotSupported));
            else if (read)
                Reply(from, StateCode.Read_ACK, op, registers[op]);
            else
            {
                registers[op] = data;
                Reply(from, StateCode.Write_ACK, op, Pack());
            }
        }

        /// <summary>
        /// A frame from the settings: a dark level plus a Gaussian peak that grows with integration
        /// time and gain. It is stored in the buffer too while buffering is started.
        /// </summary>
        private List<byte[]> TakeFrame()
        {
            int pixels = I32(registers[TRDE_NM], 4);
            double dark = On(BASELINE) ? 0 : 1000, height = 50 * Number(INT_TIME) * currentGain;
            var values = Enumerable.Range(0, pixels)
                .Select(i => (ushort)Math.Min(65535, dark + height * Math.Exp(-Math.Pow(i - pixels / 2, 2) / 800))).ToArray();
            softTriggered = false;
            averagedFrames++;
            if (buffering && buffer.Count < BufferSize)
                buffer.Add(Packets(buffer.Count, values));
            return Packets(frameIndex++, values);
        }

        private List<byte[]> Packets(int index, ushort[] values)
        {
            var packets = new List<byte[]>();
            for (int at = 0; at == 0 || at < values.Length; at += PixelsPerPacket)
                packets.Add(Pack((ushort)packets.Count, index, (int)(Number(INT_TIME) * 1000), registers[TRIG_MODE][0],
                    (ushort)Integer(AVG_DATA), (byte)Integer(SMOOTH), Temperature(), On(STROBE_SWT),
                    values.Skip(at).Take(PixelsPerPacket)));
            return packets;
        }

        private void Send(IPEndPoint to, byte op, List<byte[]> packets)
        {
            for (int i = 0; i < packets.Count; i++)
                Reply(to, i == packets.Count - 1 ? StateCode.Read_ACK_Finished : StateCode.Read_ACK, op, packets[i]);
        }

        private void Reply(IPEndPoint to, byte state, byte op, byte[] data)
        {
            parser.PackageToBytes(new InstructionPkg { StateCode = state, OperationCode = op, Data = data }, out var bytes);
            socket?.Send(bytes, bytes.Length, to);
        }

        private void Push()
        {
            while (true)
            {
                int wait;
                lock (sync)
                {
                    if (pushTarget == null)
                        return;
                    Send(pushTarget, AUTO_DATA, TakeFrame());
                    wait = (int)Math.Max(10, Number(INT_TIME));
                }
                Thread.Sleep(wait);
            }
        }
    }
}

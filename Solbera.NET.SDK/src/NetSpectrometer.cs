/*
 * Drives a network spectrometer over UDP and turns its replies into spectra. Each operation packs
 * a state code, an operation code and arguments through the shared parser. It sends the packet to
 * the device endpoint and waits for the matching reply in a queue that a background receive thread
 * fills. That thread puts pushed-spectrum packets in a second queue, which its own thread turns
 * into events. Connect must succeed before any request, because it opens the socket, starts both
 * threads and caches the identity and wavelength coefficients. Failures are recorded rather than
 * thrown, and GetLastError reads them back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Solbera.Common.Data;
using Solbera.NET.SDK.Instructions;
using static Solbera.NET.SDK.InstructionParser;
using static Solbera.NET.SDK.NetSpectrometerErrorCode;
using static Solbera.NET.SDK.OperationCode;

namespace Solbera.NET.SDK
{
    /// <summary>
    /// A spectrometer on the network, driven over UDP.
    /// </summary>
    public class NetSpectrometer : ISpectrometerExtend
    {
        /// <summary>
        /// Bounds each wait for a reply in Request and for the next spectrum packet in Next. A
        /// silent device therefore blocks Request for roughly Attempts × 500 ms, and longer if
        /// unrelated replies keep arriving.
        /// </summary>
        private const int ReplyTimeoutMs = 500;
        /// <summary>
        /// Number of times Request sends the same bytes before it raises OnConnectionLost and gives
        /// up.
        /// </summary>
        private const int Attempts = 3;

        /// <summary>
        /// Used both by the receive thread and by callers of Request.
        /// </summary>
        private readonly InstructionParser parser = new InstructionParser();
        /// <summary>
        /// Serializes Request. Acquire and GetBufferedSpectra also hold it while they read the
        /// packets that follow a request, so another request cannot clear those packets from
        /// replies. Monitor is reentrant, so Request's own lock nests inside.
        /// </summary>
        private readonly object requestLock = new object();
        private string localIp, spIp;
        private int localPort, spPort;
        private UdpClient client;
        private IPEndPoint device;
        /// <summary>
        /// Starts as an empty queue so ClearSpectrumCache works before Connect. Connect replaces it
        /// with a fresh queue for each connection.
        /// </summary>
        private BlockingCollection<InstructionPkg> replies = new BlockingCollection<InstructionPkg>();
        /// <summary>
        /// Null until Connect. Close completes it so the Push thread's loop ends.
        /// </summary>
        private BlockingCollection<InstructionPkg> pushed;
        private NetSpectrometerErrorCode lastError;
        private string lastMessage = "";
        /// <summary>
        /// State code of the last reply Request saw. It is reset to 0 at the start of every
        /// Request, so it stays 0 when nothing answered.
        /// </summary>
        private byte lastState;
        /// <summary>
        /// Set from other threads: FinishAcquire, ForceStopGetBufferedSpectra and Close set these
        /// while acquisition or heartbeat loops poll them. connectionLost records that
        /// OnConnectionLost was raised, so each lost or reconnected event fires once per
        /// transition.
        /// </summary>
        private volatile bool connectionLost, cancelAcquire, cancelBuffered, heartbeatOn;

        /// <summary>
        /// Filled by Connect from the identity, serial, firmware and WCF reads. The getters below
        /// return these cached values without contacting the device.
        /// </summary>
        private SpectrometerType spType = SpectrometerType.Unknown;
        private int pixelNumber;
        private double minIntegrationTime, maxIntegrationTime;
        private string serialNumber = "", firmwareVersion = "";
        private List<double> wavelengthCorrections = new List<double>();
        private List<double> correctWaveLength, darkSpectrum, irradianceFactors, nonlinearityCorrections;
        private bool useNonlinearity;
        /// <summary>
        /// average is at least 1, which SetAverageCount enforces. A smoothWidth below 2 means no
        /// smoothing.
        /// </summary>
        private int average = 1, smoothWidth;

        /// <summary>
        /// Only stores the endpoints. No socket exists until Connect is called.
        /// </summary>
        public NetSpectrometer(string localip, int localport, string spip, int spport)
        {
            localIp = localip;
            localPort = localport;
            spIp = spip;
            spPort = spport;
        }

        /// <summary>
        /// Raised on a thread-pool thread from Request when replies stop after all attempts, or
        /// start again after a loss.
        /// </summary>
        public event Action OnConnectionLost;
        public event Action OnConnectionReconnected;
        /// <summary>
        /// Invoked on the Push thread, once for each complete pushed frame.
        /// </summary>
        public event Action<SpectrumData> PushedSpectrumReceived;

        #region Transport
        /// <summary>
        /// Records the failure for GetLastError and returns false, so bool methods can end with
        /// return Fail(...).
        /// </summary>
        private bool Fail(NetSpectrometerErrorCode code, string message)
        {
            lastError = code;
            lastMessage = message;
            return false;
        }

        /// <summary>
        /// The handler runs on a pool thread rather than inside Request, which still holds
        /// requestLock when it raises the event. The null check happens on that thread.
        /// </summary>
        private static void Raise(Action handler) => ThreadPool.QueueUserWorkItem(_ => handler?.Invoke());

        /// <summary>
        /// Runs on a dedicated thread bound to one socket and one pair of queues. When Close or a
        /// new Connect replaces client, the loop ends and an old thread never writes into a newer
        /// connection's queues. Closing the socket makes Receive throw; the catch swallows that,
        /// and the loop condition then exits.
        /// </summary>
        private void Receive(UdpClient udp, BlockingCollection<InstructionPkg> replies, BlockingCollection<InstructionPkg> pushed)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (udp == client)
            {
                try
                {
                    var bytes = udp.Receive(ref remote);
                    // Drops a datagram that arrives after the socket was replaced.
                    if (udp != client)
                        return;
                    // Returns a code and message pair. An unparsable datagram is recorded as the
                    // last error and discarded.
                    var error = parser.BytesToPackage(bytes, bytes.Length, out var package);
                    if (error.Item1 != NoError)
                        Fail(error.Item1, error.Item2);
                    else
                        (package.OperationCode == AUTO_DATA ? pushed : replies).Add(package);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// GetConsumingEnumerable blocks for packets and finishes once Close calls CompleteAdding.
        /// Each packet taken here is treated as the first packet of a frame; Frame pulls the
        /// remaining packets from the same queue.
        /// </summary>
        private void Push(BlockingCollection<InstructionPkg> pushed)
        {
            foreach (var package in pushed.GetConsumingEnumerable())
            {
                // Null means a state, numbering or timeout failure. The frame is dropped and only
                // lastError records it.
                var frame = Frame(package, pushed);
                if (frame != null)
                    PushedSpectrumReceived?.Invoke(frame);
            }
        }

        /// <summary>
        /// Sends a request and returns the device's acknowledging reply, or null with the failure kept.
        /// </summary>
        private InstructionPkg Request(byte state, byte op, byte[] data)
        {
            lock (requestLock)
            {
                lastState = 0;
                if (client == null)
                {
                    Fail(SocketSendSocketException, "The spectrometer is not connected");
                    return null;
                }
                // Serialized once, so every attempt resends identical bytes.
                var error = parser.PackageToBytes(new InstructionPkg { StateCode = state, OperationCode = op, Data = data }, out var bytes);
                if (error.Item1 != NoError)
                {
                    Fail(error.Item1, error.Item2);
                    return null;
                }
                for (int attempt = 0; attempt < Attempts; attempt++)
                {
                    // Drops replies already queued, such as a late answer to an earlier attempt or
                    // leftover spectrum packets, so the wait below sees only fresh replies.
                    ClearSpectrumCache();
                    try
                    {
                        // A send exception ends the request at once, without retrying.
                        client.Send(bytes, bytes.Length, device);
                    }
                    catch (Exception e)
                    {
                        Fail(SocketSendSocketException, e.Message);
                        return null;
                    }
                    InstructionPkg reply;
                    // Skips replies for other operation codes, and each skipped reply restarts the
                    // 500 ms wait. On timeout TryTake leaves reply null.
                    while (replies.TryTake(out reply, ReplyTimeoutMs) && reply.OperationCode != op)
                    {
                    }
                    // Nothing matching arrived, so the next attempt resends.
                    if (reply == null)
                        continue;
                    // Any matching reply proves the link works again, whatever its state.
                    if (connectionLost)
                    {
                        connectionLost = false;
                        Raise(OnConnectionReconnected);
                    }
                    lastState = reply.StateCode;
                    // Accepts Read_ACK for reads, Write_ACK for writes, and Read_ACK_Finished for
                    // either. A read answered with Write_ACK, for example, is rejected below.
                    if (reply.StateCode == (state == StateCode.Read ? StateCode.Read_ACK : StateCode.Write_ACK) || reply.StateCode == StateCode.Read_ACK_Finished)
                        return reply;
                    // Error replies carry the device's error code in the first data byte, which is
                    // cast directly to NetSpectrometerErrorCode.
                    if ((reply.StateCode == StateCode.Read_Error || reply.StateCode == StateCode.Write_Error) && reply.Data.Length > 0)
                        Fail((NetSpectrometerErrorCode)reply.Data[0], $"The device refused operation 0x{op:X2} with error {(NetSpectrometerErrorCode)reply.Data[0]}");
                    else
                        Fail(SocketRecvStateCodeError, $"The device answered operation 0x{op:X2} with state 0x{reply.StateCode:X2}");
                    // The device did answer, so a refusal is not retried.
                    return null;
                }
                // Every attempt timed out. The lost event is raised only on the transition from
                // connected.
                if (!connectionLost)
                {
                    connectionLost = true;
                    Raise(OnConnectionLost);
                }
                Fail(SocketRecvAllAttemptsFailed, $"No reply to operation 0x{op:X2} after {Attempts} attempts");
                return null;
            }
        }

        /// <summary>
        /// Returns the payload of the acknowledging reply, or null with the failure recorded.
        /// </summary>
        private byte[] Read(byte op, params object[] request) => Request(StateCode.Read, op, Pack(request))?.Data;

        /// <summary>
        /// decode runs only on success. On failure value becomes default, so public methods that
        /// pass a ref variable here have it overwritten with null or 0.
        /// </summary>
        private bool Read<T>(byte op, out T value, Func<byte[], T> decode, params object[] request)
        {
            var data = Read(op, request);
            value = data == null ? default : decode(data);
            return data != null;
        }

        private bool Write(byte op, params object[] values) => Request(StateCode.Write, op, Pack(values)) != null;

        /// <summary>
        /// Decoders for reply payloads. I32, F64 and the others come from InstructionParser through
        /// using static.
        /// </summary>
        private static int Int(byte[] data) => I32(data, 0);
        private static double Double(byte[] data) => F64(data, 0);
        private static bool Bool(byte[] data) => data[0] != 0;
        private static string Text(byte[] data) => Encoding.ASCII.GetString(data);
        private static string Address(byte[] data) => new IPAddress(data).ToString();
        private static byte[] Address(string address) => IPAddress.Parse(address).GetAddressBytes();
        /// <summary>
        /// Whole 4-byte values only: a 10-byte payload yields 2 ints and the last 2 bytes are
        /// ignored. Doubles works the same way with 8-byte steps.
        /// </summary>
        private static List<int> Ints(byte[] data) => Enumerable.Range(0, data.Length / 4).Select(i => I32(data, 4 * i)).ToList();
        private static List<double> Doubles(byte[] data) => Enumerable.Range(0, data.Length / 8).Select(i => F64(data, 8 * i)).ToList();
        /// <summary>
        /// Coefficients are in ascending powers, c0 + c1·x + c2·x² and so on. For example, [400,
        /// 0.5] at x = 10 gives 405. An empty list gives 0.
        /// </summary>
        private static double Polynomial(List<double> coefficients, double x) => coefficients.Select((c, k) => c * Math.Pow(x, k)).Sum();
        #endregion Transport

        #region Connection
        /// <summary>
        /// Replaces the stored endpoints, then reconnects with them.
        /// </summary>
        public bool Connect(string localip, int localport, string spip, int spport)
        {
            localIp = localip;
            localPort = localport;
            spIp = spip;
            spPort = spport;
            return Connect();
        }

        public bool Connect()
        {
            // Ends any previous connection's threads and socket before new ones are made.
            Close();
            try
            {
                // A malformed address or a local port that cannot be bound throws here, and it is
                // reported as SocketSendSocketException.
                device = new IPEndPoint(IPAddress.Parse(spIp), spPort);
                client = new UdpClient(new IPEndPoint(IPAddress.Parse(localIp), localPort));
            }
            catch (Exception e)
            {
                return Fail(SocketSendSocketException, e.Message);
            }
            // Locals tie the two threads to this socket and these queues, which is what lets
            // Receive notice when it has been superseded.
            var udp = client;
            var received = replies = new BlockingCollection<InstructionPkg>();
            var frames = pushed = new BlockingCollection<InstructionPkg>();
            connectionLost = false;
            new Thread(() => Receive(udp, received, frames)) { IsBackground = true }.Start();
            new Thread(() => Push(frames)) { IsBackground = true }.Start();
            // All four reads must succeed, otherwise the connection is closed again and lastError
            // holds the failing read's cause. The cached fields change only after every read has
            // succeeded.
            var identity = Read(TRDE_NM);
            if (identity == null || !Read(SN, out string sn, Text) || !Read(LOGIC_VER, out string version, Text) || !Read(WCF, out List<double> wcf, Doubles))
            {
                Close();
                return false;
            }
            serialNumber = sn;
            firmwareVersion = version;
            wavelengthCorrections = wcf;
            // Identity layout: int32 type at byte 0, int32 pixel count at 4, then doubles for
            // minimum and maximum integration time at 8 and 16. Type values not defined in the
            // enum become Unknown.
            spType = Enum.IsDefined(typeof(SpectrometerType), I32(identity, 0)) ? (SpectrometerType)I32(identity, 0) : SpectrometerType.Unknown;
            pixelNumber = I32(identity, 4);
            minIntegrationTime = F64(identity, 8);
            maxIntegrationTime = F64(identity, 16);
            return true;
        }

        /// <summary>
        /// client is cleared before the socket closes, so the receive loop sees the change and
        /// exits. Completing pushed ends the Push thread. The replies queue is left as it is.
        /// </summary>
        public void Close()
        {
            heartbeatOn = false;
            var udp = client;
            client = null;
            udp?.Close();
            pushed?.CompleteAdding();
        }

        /// <summary>
        /// Starts at most one polling thread while the flag is set. Every second it reads DEV_STAT,
        /// and those requests are what raise lost and reconnected events when the device goes quiet
        /// or comes back. It always returns true.
        /// </summary>
        public bool EnableHeartbeat()
        {
            if (!heartbeatOn)
            {
                heartbeatOn = true;
                new Thread(() =>
                {
                    while (heartbeatOn)
                    {
                        GetDeviceStatus(out _);
                        Thread.Sleep(1000);
                    }
                }) { IsBackground = true }.Start();
            }
            return true;
        }

        public bool DisableHeartbeat()
        {
            heartbeatOn = false;
            return true;
        }

        public bool IsHeartbeatSupported() => Supported(DEV_STAT);

        /// <summary>
        /// Returns the code from the most recent Fail as an int, with its message.
        /// </summary>
        public int GetLastError(out string errorMessage)
        {
            errorMessage = lastMessage;
            return (int)lastError;
        }

        /// <summary>
        /// False only when the device explicitly answers DeviceFeatureNotSupported. A timeout or
        /// any other failure still returns true.
        /// </summary>
        private bool Supported(byte op, params object[] request) => Read(op, request) != null || lastError != DeviceFeatureNotSupported;
        #endregion Connection

        #region Identity
        /// <summary>
        /// Uses the enum member's Description attribute when it has one, otherwise the member name.
        /// </summary>
        public string GetTypeName() => typeof(SpectrometerType).GetField(spType.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? spType.ToString();
        public SpectrometerType GetSpType() => spType;
        public int GetPixelNumber() => pixelNumber;
        public double GetMinIntegrationTime() => minIntegrationTime;
        public double GetMaxIntegrationTime() => maxIntegrationTime;
        public string GetSerialNumber() => serialNumber;
        public string GetFirmwareVersion() => firmwareVersion;
        /// <summary>
        /// The ref argument is passed as out, so on failure the caller's string is replaced with
        /// null. The other ref readers below behave the same way.
        /// </summary>
        public bool ReadSerialNumber(ref string sn) => Read(SN, out sn, Text);
        public bool WriteSerialNumber(string sn) => Write(SN, sn);
        public bool ReadHardwareVersion(ref string version) => Read(HARD_VER, out version, Text);
        public bool ReadFirmwareVersion(ref string version) => Read(LOGIC_VER, out version, Text);
        public bool GetDeviceLicences(ref string licences) => Read(LICENCE, out licences, Text);
        public bool GetSpectrometerRange(out int spectrometerRange) => Read(SP_RANGE, out spectrometerRange, Int);
        #endregion Identity

        #region Network
        public bool ReadMAC(ref byte[] mac) => Read(SP_MAC, out mac, data => data);
        public bool WriteMAC(byte[] mac) => Write(SP_MAC, mac);
        /// <summary>
        /// The port is read only if the IP read succeeded.
        /// </summary>
        public bool ReadIPAndPort(ref string ip, ref int port) => Read(SP_IP, out ip, Address) && Read(SP_NUM, out port, Int);
        /// <summary>
        /// The port is written only after the IP write succeeds. If the port write fails, the
        /// device already has the new IP.
        /// </summary>
        public bool WriteIPAndPort(string ip, int port) => Write(SP_IP, Address(ip)) && Write(SP_NUM, port);
        public bool ReadPCIPAndPort(ref string pcip, ref int port) => Read(PC_IP, out pcip, Address) && Read(PC_NUM, out port, Int);
        public bool WritePCIPAndPort(string pcip, int port) => Write(PC_IP, Address(pcip)) && Write(PC_NUM, port);
        public bool ReadDeviceSubnetMask(ref string mask) => Read(SP_MASK, out mask, Address);
        public bool WriteDeviceSubnetMask(string mask) => Write(SP_MASK, Address(mask));
        #endregion Network

        #region Status
        /// <summary>
        /// Status layout: uint32 ADC resolution at 0, uint32 algorithm index at 4, protocol byte at
        /// 8, split byte at 9, optical byte at 10, mechanical byte at 11, double PCB temperature at
        /// 12, trigger flag at 20, signed sensitivity byte at 21, uint32 header bytes at 22 and
        /// uint32 protocol version at 26. At least 30 bytes are expected.
        /// </summary>
        public bool GetDeviceStatus(out SpectrometerStatus status) => Read(DEV_STAT, out status, data => new SpectrometerStatus
        {
            ADCResolution = U32(data, 0),
            AlgorithmIndex = U32(data, 4),
            Protocol = (SpectrometerProtocol)data[8],
            PackageSplit = (UDPSplitPackageMode)data[9],
            OpticalComponentInfo = data[10],
            MechanicalComponentInfo = data[11],
            PCBTemperature = F64(data, 12),
            TriggerEnable = data[20] != 0,
            Sensitivity = (SensitivityLevel)(sbyte)data[21],
            ProtocolHeaderBytes = U32(data, 22),
            ProtocolVersion = U32(data, 26),
        });

        /// <summary>
        /// Arguments follow the same field order as the layout read by GetDeviceStatus.
        /// </summary>
        public bool SetDeviceStatus(SpectrometerStatus status) => Write(DEV_STAT, status.ADCResolution, status.AlgorithmIndex, (byte)status.Protocol,
            (byte)status.PackageSplit, status.OpticalComponentInfo, status.MechanicalComponentInfo, status.PCBTemperature, status.TriggerEnable,
            (sbyte)status.Sensitivity, status.ProtocolHeaderBytes, status.ProtocolVersion);

        /// <summary>
        /// Read-modify-write of the whole status block, so fields the change leaves alone are
        /// written back with the device's current values. It makes two round trips and stops if the
        /// read fails.
        /// </summary>
        private bool ChangeStatus(Action<SpectrometerStatus> change)
        {
            if (!GetDeviceStatus(out var status))
                return false;
            change(status);
            return SetDeviceStatus(status);
        }

        public bool SetTriggerSwitchEnable(bool enable) => ChangeStatus(status => status.TriggerEnable = enable);

        /// <summary>
        /// Unlike the ref readers that go through Read&lt;T&gt;, this leaves enable untouched when
        /// the read fails.
        /// </summary>
        public bool GetTriggerSwitchEnable(ref bool enable)
        {
            var read = GetDeviceStatus(out var status);
            if (read)
                enable = status.TriggerEnable;
            return read;
        }

        public bool SetCCDSensitivity(SensitivityLevel level) => ChangeStatus(status => status.Sensitivity = level);
        public bool GetPcbTemperature(out double temp) => Read(PCB_TEMP, out temp, Double);
        public bool IsPcbTemperatureSupported() => Supported(PCB_TEMP);
        #endregion Status

        #region Calibration
        public bool ReadBadPointIndex(ref List<int> index) => Read(BPL, out index, Ints);
        public bool WriteBadPointIndex(List<int> index) => Write(BPL, index);
        public bool ReadWavelengthCorrections(ref List<double> corrections) => Read(WCF, out corrections, Doubles);
        public bool WriteWavelengthCorrections(List<double> corrections) => Write(WCF, corrections);
        public bool ReadNonlinearityCorrections(ref List<double> corrections) => Read(NLCF, out corrections, Doubles);
        public bool WriteNonlinearityCorrections(List<double> corrections) => Write(NLCF, corrections);
        public bool ReadIntensityCorrections(ref List<double> corrections) => Read(ICF, out corrections, Doubles);
        public bool WriteIntensityCorrections(List<double> corrections) => Write(ICF, corrections);
        /// <summary>
        /// Sends the row count, the column count, then the table.
        /// </summary>
        public bool WriteStrayLightCorrections(float[,] factors) => Write(SCF, factors.GetLength(0), factors.GetLength(1), factors);

        /// <summary>
        /// Payload: int32 rows at 0, int32 columns at 4, then floats in row-major order from byte
        /// 8. For a 2×3 table, i = 4 lands at row 1, column 1, read from byte 24.
        /// </summary>
        public bool ReadStrayLightCorrections(ref float[,] factors) => Read(SCF, out factors, data =>
        {
            var table = new float[I32(data, 0), I32(data, 4)];
            for (int i = 0; i < table.Length; i++)
                table[i / table.GetLength(1), i % table.GetLength(1)] = F32(data, 8 + 4 * i);
            return table;
        });
        #endregion Calibration

        #region Control
        /// <summary>
        /// The write result is discarded, and failures show only through GetLastError.
        /// </summary>
        public void AllReset() => Write(ALL_RST);
        public void TriggerReset() => Write(TRIG_RST);
        public void DeviceReset() => Write(DEV_RST);
        public bool SoftTrigger() => Write(SOFT_TRIG);
        public bool SetIntegrationTime(double inteTime) => Write(INT_TIME, inteTime);
        public bool ReadIntegrationTime(ref double inteTime) => Read(INT_TIME, out inteTime, Double);
        public bool SetIntegrationPeriod(double intePeriod) => Write(PERD_SUM, intePeriod);
        public bool ReadIntegrationPeriod(ref double intePeriod) => Read(PERD_SUM, out intePeriod, Double);
        /// <summary>
        /// Mode byte followed by N; ReadTriggerMode decodes N as a uint16 at byte 1.
        /// </summary>
        public bool WriteTriggerMode(TriggerMode mode) => Write(TRIG_MODE, (byte)mode.Mode, mode.N);
        public bool ReadTriggerMode(ref TriggerMode mode) => Read(TRIG_MODE, out mode, data => new TriggerMode { Mode = (AcquisitionMode)data[0], N = U16(data, 1) });
        public bool SetTriggerSwitch(bool onoff) => Write(TRIG_SWT, onoff);
        public bool ReadTriggerSwitch(ref bool onoff) => Read(TRIG_SWT, out onoff, Bool);
        /// <summary>
        /// Every AcquisitionMode value except MultiIntPeriodStrobe; the device is not asked.
        /// </summary>
        public List<AcquisitionMode> GetSupportedTriggerMode() => Enum.GetValues<AcquisitionMode>().Where(mode => mode != AcquisitionMode.MultiIntPeriodStrobe).ToList();
        public bool SetTriggerDelay(double delayMs) => Write(TRIG_DELAY, delayMs);
        public bool GetTriggerDelay(out double delayMs) => Read(TRIG_DELAY, out delayMs, Double);
        public bool SetTriggerLock(bool onoff) => Write(TRIG_LOCK, onoff);
        /// <summary>
        /// Returns 0 on failure, which is indistinguishable from a real 0 without GetLastError.
        /// </summary>
        public double ReadCCDReadoutTime() => Read(CCD_RDT, out double readoutTime, Double) ? readoutTime : 0;
        public void WriteCCDReadoutTime(double readoutTime) => Write(CCD_RDT, readoutTime);
        public bool SetAnalogPowerSwitch(bool onoff) => Write(ANA_PWR, onoff);
        public bool SetSyncOutSwitch(bool onoff) => Write(SYNC_SWT, onoff);
        public bool SetSyncOutTiming(int delay, int pulseWidth) => Write(SYNC_TIME, delay, pulseWidth);
        public bool EnableFirmwareUpdateInterface() => Write(FW_UPD);
        #endregion Control

        #region TEC
        public bool EnableTEC() => Write(TEC_SW, true);
        public bool DisableTEC() => Write(TEC_SW, false);
        public bool IsTECEnabled(out bool enabled) => Read(TEC_SW, out enabled, Bool);
        public bool TECControl() => Supported(TEC_SW);
        public bool SetTECPresetTemperature(double temperature) => Write(TEMP_SET, temperature);
        public bool GetTECPresetTemperature(ref double temperature) => Read(TEMP_SET, out temperature, Double);
        public bool GetTECCurrentTemperature(ref double temperature) => Read(TEMP_VAL, out temperature, Double);
        #endregion TEC

        #region Strobe
        public List<StrobeMode> GetSupportedStrobeModes() => Enum.GetValues<StrobeMode>().ToList();
        public bool SetStrobeOutMode(StrobeMode mode) => Write(STROBE_MODE, (byte)mode);
        public bool GetStrobeOutMode(ref StrobeMode mode) => Read(STROBE_MODE, out mode, data => (StrobeMode)data[0]);
        public bool SetStrobeSwitch(bool onoff) => Write(STROBE_SWT, onoff);
        public bool GetStrobeSwitch(ref bool onoff) => Read(STROBE_SWT, out onoff, Bool);
        public bool SetStrobeDelay(double delayInMs) => Write(STROBE_DELAY, delayInMs);
        public bool GetStrobeDelay(ref double delayInMs) => Read(STROBE_DELAY, out delayInMs, Double);
        public bool SetStrobeWidth(double widthInMs) => Write(STROBE_WIDTH, widthInMs);
        public bool GetStrobeWidth(ref double widthInMs) => Read(STROBE_WIDTH, out widthInMs, Double);
        public bool SetStrobeInterval(double intervalInMs) => Write(STROBE_INTVAL, intervalInMs);
        public bool GetStrobeInterval(ref double intervalInMs) => Read(STROBE_INTVAL, out intervalInMs, Double);
        #endregion Strobe

        #region Device settings
        public bool SetLampLifetime(UInt64 pulseNum) => Write(LAMP_LIFE, pulseNum);
        public bool GetLampLifetime(ref UInt64 pulseNum) => Read(LAMP_LIFE, out pulseNum, data => U64(data, 0));
        public bool SetSignalGain(bool toFlash, double gain) => Write(GAIN_SET, toFlash, gain);
        /// <summary>
        /// fromFlash travels in the read request, selecting which gain the device reports.
        /// </summary>
        public bool GetSignalGain(bool fromFlash, out double gain) => Read(GAIN_SET, out gain, Double, fromFlash);
        public bool IsSignalGainSupported() => Supported(GAIN_SET, false);
        public bool IsSpectrometerAverageSupported() => Supported(AVG_DATA);
        /// <summary>
        /// Uses the same operation as WritePresetSpectrometerAverage, and the two reads below also
        /// share AVG_DATA.
        /// </summary>
        public bool SetSpectrometerAverage(int count) => Write(AVG_DATA, count);
        public bool GetSpectrometerAverage(ref int count) => Read(AVG_DATA, out count, Int);
        public bool WritePresetSpectrometerAverage(int count) => Write(AVG_DATA, count);
        public bool ReadPresetSpectrometerAverage(ref int count) => Read(AVG_DATA, out count, Int);
        public bool ReadCurrentSpectrometerAverage(ref int count) => Read(CUR_AVG_CNT, out count, Int);
        public bool ResetSpectrometerAverage() => Write(AVG_CLR);
        public bool IsSpectrometerWithoutBaselineSupported() => Supported(BASELINE);
        public bool SetSpectrometerWithoutBaseline(bool onoff) => Write(BASELINE, onoff);
        public bool GetSpectrometerWithoutBaseline(out bool onoff) => Read(BASELINE, out onoff, Bool);
        public bool IsSpectrometerOnboardSmoothingSupported() => Supported(SMOOTH);
        public bool SetSpectrometerOnboardSmoothing(int width) => Write(SMOOTH, width);
        public bool GetSpectrometerOnboardSmoothing(out int width) => Read(SMOOTH, out width, Int);
        #endregion Device settings

        #region Spectra
        /// <summary>
        /// Reads a frame whose first packet is given, and the rest from source.
        /// </summary>
        private SpectrumData Frame(InstructionPkg package, BlockingCollection<InstructionPkg> source)
        {
            // Packet layout: uint16 packet number at 0, int32 frame index at 2, int32 integration
            // time at 6, trigger byte at 10, uint16 average at 11, smoothing byte at 13, double
            // TEC temperature at 14, strobe byte at 22, then uint16 pixels from 23. Header fields
            // are overwritten by each packet, so the last packet wins, while pixels accumulate. A
            // 1047-byte packet carries (1047 − 23) / 2 = 512 pixels.
            var frame = new SpectrumData { Spectrum = new List<double>() };
            // Packets must arrive numbered 0, 1, 2 and so on. The loop ends with null when no
            // packet is available, either because Request or Next already failed.
            for (ushort number = 0; package != null; number++)
            {
                var data = package.Data;
                // A wrong state or an out-of-order number abandons the whole frame. Its remaining
                // packets stay in source.
                if (package.StateCode != StateCode.Read_ACK && package.StateCode != StateCode.Read_ACK_Finished)
                    Fail(SpectrumStateCodeMismatch, $"A spectrum packet came with state 0x{package.StateCode:X2}");
                else if (U16(data, 0) != number)
                    Fail(SpectrumPackageNumberMismatch, $"Spectrum packet {U16(data, 0)} came where {number} was awaited");
                else
                {
                    frame.Index = I32(data, 2);
                    frame.IntegrationTime = I32(data, 6);
                    frame.TriggerMode = data[10];
                    frame.Average = U16(data, 11);
                    frame.SmoothBoxWidth = data[13];
                    frame.TECTemp = F64(data, 14);
                    frame.StrobeOn = data[22] != 0;
                    frame.Spectrum.AddRange(Enumerable.Range(0, (data.Length - 23) / 2).Select(i => (double)U16(data, 23 + 2 * i)));
                    // Counts the packets used so far, so a complete frame records how many packets
                    // it took.
                    frame.Number = (ushort)(number + 1);
                    // Read_ACK_Finished marks the frame's last packet.
                    if (package.StateCode == StateCode.Read_ACK_Finished)
                        return frame;
                    package = Next(source);
                    continue;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Gives the following packet 500 ms to arrive. A timeout is recorded as a numbering
        /// mismatch.
        /// </summary>
        private InstructionPkg Next(BlockingCollection<InstructionPkg> source)
        {
            if (source.TryTake(out var package, ReplyTimeoutMs))
                return package;
            Fail(SpectrumPackageNumberMismatch, "A spectrum packet is missing");
            return null;
        }

        /// <summary>
        /// Waits for the trigger, then reads one frame.
        /// </summary>
        private SpectrumData Acquire()
        {
            // Clearing the flag here means a FinishAcquire issued before this call has no effect.
            // The loop polls TRIG_FLAG about every millisecond plus the round trip, and a failed
            // poll ends it with null.
            cancelAcquire = false;
            while (Read(TRIG_FLAG, out int flag, Int))
            {
                if (flag == (int)IntegrationFlag.Completed)
                {
                    // The lock spans the SGL_DATA request and the reading of its follow-on
                    // packets, so no other request clears them from replies in between.
                    lock (requestLock)
                        return Frame(Request(StateCode.Read, SGL_DATA, Pack()), replies);
                }
                // Cancellation is checked only between polls that did not report completion.
                if (cancelAcquire)
                {
                    Fail(UserCancel, "The acquisition was finished by the caller");
                    return null;
                }
                Thread.Sleep(1);
            }
            return null;
        }

        /// <summary>
        /// Factors set through SetIrradianceCorrectionsFactors take precedence. Otherwise ICF is
        /// read from the device on every call into a local, so the device values are not cached.
        /// With a pixel value of 1000 and a factor of 0.002, the result is 2.
        /// </summary>
        private bool Irradiance(SpectrumData data, bool isIrrCorrect)
        {
            if (!isIrrCorrect)
                return true;
            var factors = irradianceFactors;
            if (factors == null && !ReadIntensityCorrections(ref factors))
                return false;
            // The factor count must equal the pixel count exactly, and an empty list is rejected.
            if (factors.Count == 0 || factors.Count != data.Spectrum.Count)
                return Fail(DeviceInvalidInput, $"{factors.Count} irradiance factors do not fit {data.Spectrum.Count} pixels");
            data.Spectrum = data.Spectrum.Select((value, i) => value * factors[i]).ToList();
            return true;
        }

        /// <summary>
        /// Acquires average frames and sums them pixel by pixel; Zip stops at the shorter list.
        /// Metadata comes from the first frame. Any failed frame abandons the whole result. The
        /// order is: divide by the count, nonlinearity, boxcar smoothing, then irradiance. For
        /// example, 100, 110 and 120 with an average of 3 give 110.
        /// </summary>
        public bool GetSpectrum(out SpectrumData spectrumData, bool isIrrCorrect = false)
        {
            spectrumData = Acquire();
            for (int n = 1; n < average && spectrumData != null; n++)
            {
                var frame = Acquire();
                if (frame == null)
                    spectrumData = null;
                else
                    spectrumData.Spectrum = spectrumData.Spectrum.Zip(frame.Spectrum, (a, b) => a + b).ToList();
            }
            if (spectrumData == null)
                return false;
            var spectrum = spectrumData.Spectrum.Select(value => value / average).ToList();
            // CanNonlinearityCorrect reads the coefficients from the device each time, so enabled
            // correction costs a round trip for every spectrum.
            if (useNonlinearity && CanNonlinearityCorrect())
                spectrum = NonlinearityCorrect(spectrum, darkSpectrum, nonlinearityCorrections);
            if (smoothWidth >= 2)
                spectrum = spectrum.Select((value, i) =>
                {
                    // The window holds smoothWidth points, clipped at the ends. Width 4 at i = 10
                    // spans 9..12, and at i = 0 it spans 0..2. Every average uses unsmoothed
                    // values, because the new list is complete before it is assigned.
                    int from = Math.Max(0, i - (smoothWidth - 1) / 2), to = Math.Min(spectrum.Count - 1, i + smoothWidth / 2);
                    return spectrum.GetRange(from, to - from + 1).Average();
                }).ToList();
            spectrumData.Spectrum = spectrum;
            return Irradiance(spectrumData, isIrrCorrect);
        }

        public bool GetSpectrum(ref List<double> spectrum, bool isIrrCorrect = false)
        {
            var read = GetSpectrum(out SpectrumData data, isIrrCorrect);
            if (read)
                spectrum = data.Spectrum;
            return read;
        }

        /// <summary>
        /// A single frame with no averaging, nonlinearity or smoothing. Only the optional
        /// irradiance factors are applied.
        /// </summary>
        public bool GetAllPixels(out SpectrumData allPixels, bool isIrrCorrect = false)
        {
            allPixels = Acquire();
            return allPixels != null && Irradiance(allPixels, isIrrCorrect);
        }

        public bool GetAllPixels(ref List<double> allPixels, bool isIrrCorrect = false)
        {
            var read = GetAllPixels(out SpectrumData data, isIrrCorrect);
            if (read)
                allPixels = data.Spectrum;
            return read;
        }

        /// <summary>
        /// Takes one frame and discards it.
        /// </summary>
        public bool ReadDirtySpectrum() => Acquire() != null;

        /// <summary>
        /// Seen only by the next poll inside Acquire.
        /// </summary>
        public void FinishAcquire() => cancelAcquire = true;

        /// <summary>
        /// Empties replies only, never the pushed queue. Request calls it before every send.
        /// </summary>
        public bool ClearSpectrumCache()
        {
            while (replies.TryTake(out _))
            {
            }
            return true;
        }

        public bool EnableSpectrumPushing() => Write(AUTO_PUSH, true);
        public bool DisableSpectrumPushing() => Write(AUTO_PUSH, false);
        public bool IsSpectrumPushingSupported() => Supported(AUTO_PUSH);
        #endregion Spectra

        #region Host processing
        /// <summary>
        /// Stored by reference and used as the background in NonlinearityCorrect during
        /// GetSpectrum.
        /// </summary>
        public bool SetDarkSpectrum(List<double> darkSpectrum)
        {
            this.darkSpectrum = darkSpectrum;
            return true;
        }

        public bool GetDarkSpectrum(out List<double> darkSpecttrum, out string errormessage)
        {
            darkSpecttrum = darkSpectrum;
            errormessage = darkSpectrum == null ? "No dark spectrum has been set" : "";
            // When no dark spectrum is set, it records DeviceInvalidInput and returns false.
            return darkSpectrum != null || Fail(DeviceInvalidInput, errormessage);
        }

        /// <summary>
        /// Refreshes the cached coefficients from the device. A failed read sets them to null, and
        /// &amp;&amp; keeps Count from being evaluated.
        /// </summary>
        public bool CanNonlinearityCorrect() => ReadNonlinearityCorrections(ref nonlinearityCorrections) && nonlinearityCorrections.Count > 0;
        public void UseNonlinearityCorrect(bool used) => useNonlinearity = used;
        public bool IsUsedNonlinearityCorrect() => useNonlinearity;

        /// <summary>
        /// Per pixel, x = value − background is divided by the polynomial in x and the background
        /// is added back. For 1100 with a background of 100 and coefficients [1, 0.0001]: x = 1000,
        /// sum = 1.1, result about 1009.09. A zero sum, including an empty coefficient list, leaves
        /// x unchanged.
        /// </summary>
        public List<double> NonlinearityCorrect(List<double> spectrum, List<double> bk, List<double> corrections) => spectrum.Select((value, i) =>
        {
            double background = bk == null ? 0 : bk[i], x = value - background, sum = Polynomial(corrections, x);
            return background + (sum == 0 ? x : x / sum);
        }).ToList();

        public bool SetAverageCount(int average)
        {
            // An average below 1 is rejected and the old count is kept.
            if (average < 1)
                return Fail(DeviceInvalidAvgNum, $"Cannot average {average} spectra");
            this.average = average;
            return true;
        }

        public int GetAverage() => average;
        /// <summary>
        /// Not validated; any width below 2 turns smoothing off in GetSpectrum.
        /// </summary>
        public void SetSmoothwidth(int width) => smoothWidth = width;
        public int GetSmoothWidth() => smoothWidth;

        /// <summary>
        /// Passing null makes irradiance correction read ICF from the device again on each call.
        /// </summary>
        public bool SetIrradianceCorrectionsFactors(List<double> factors)
        {
            irradianceFactors = factors;
            return true;
        }

        /// <summary>
        /// An explicit list set by SetCorrectWaveLength wins. Otherwise the WCF polynomial read at
        /// Connect is evaluated at each pixel index. With [300, 0.5], pixel 100 maps to 350. Before
        /// Connect the pixel count is 0, so the list is empty.
        /// </summary>
        public List<double> GetWavelength() => correctWaveLength ?? Enumerable.Range(0, pixelNumber).Select(i => Polynomial(wavelengthCorrections, i)).ToList();

        public bool SetCorrectWaveLength(List<double> correctWaveLength)
        {
            this.correctWaveLength = correctWaveLength;
            return true;
        }

        public bool ResetWaveLength()
        {
            correctWaveLength = null;
            return true;
        }
        #endregion Host processing

        #region Buffered data
        public bool IsSpectrumBufferSupported() => Supported(MOD_SDATA);

        /// <summary>
        /// Writes the enabled flag and trigger mode, then sends start or stop. The second write
        /// happens only if the first succeeded.
        /// </summary>
        public bool SetBufferMode(SpectrumBufferMode mode) => Write(MOD_SDATA, mode.BufferEnabled, (byte)mode.SupportedTriggerMode)
            && Write(mode.BufferEnabled ? STAR_SDATA : STOP_SDATA);

        /// <summary>
        /// Layout: enabled byte at 0, trigger byte at 1, int32 current frame count at 2, int32
        /// total frame count at 6.
        /// </summary>
        public bool GetBufferMode(out SpectrumBufferMode mode) => Read(MOD_SDATA, out mode, data => new SpectrumBufferMode
        {
            BufferEnabled = data[0] != 0,
            SupportedTriggerMode = (BufferTriggerMode)data[1],
            CurrentBufferFrameNum = I32(data, 2),
            TotalBufferFrameNum = I32(data, 6),
        });

        /// <summary>
        /// Asks MULT_DATA for buffered frames startAddress through endAddress inclusive, which
        /// arrive back to back in replies. Each frame's Index must equal the address it stands for.
        /// The whole range is retried up to retryNum times and the list is cleared on every
        /// attempt. A retryNum of 0 or less makes no attempt and reports CommunicationError.
        /// </summary>
        public GetBufferedSpectraError GetBufferedSpectra(int startAddress, int endAddress, out List<SpectrumData> spectrumData, int retryNum = 1)
        {
            spectrumData = new List<SpectrumData>();
            cancelBuffered = false;
            for (int attempt = 0; attempt < retryNum && !cancelBuffered; attempt++)
            {
                // Held across the request and every frame read, so no other request drains replies
                // between frames.
                lock (requestLock)
                {
                    spectrumData.Clear();
                    var package = Request(StateCode.Read, MULT_DATA, Pack(startAddress, endAddress));
                    // lastState holds the reply's state code, 0 when nothing answered, so these
                    // buffer-specific states are returned at once without retry.
                    switch (lastState)
                    {
                        case StateCode.BufferStartAddr_Error: return GetBufferedSpectraError.StartAddressError;
                        case StateCode.BufferEndAddr_Error: return GetBufferedSpectraError.EndAddressError;
                        case StateCode.Buffer_Unavailable: return GetBufferedSpectraError.BufferUnavailable;
                    }
                    // For start 5 and end 7, frames with Index 5, 6 and 7 are expected in that
                    // order.
                    for (int address = startAddress; package != null && !cancelBuffered; address++)
                    {
                        var frame = Frame(package, replies);
                        if (frame != null && frame.Index != address)
                        {
                            Fail(SpectrumPackageAddressError, $"Buffered frame {frame.Index} came where {address} was asked");
                            frame = null;
                        }
                        if (frame == null)
                            break;
                        spectrumData.Add(frame);
                        // After the last frame it returns. Otherwise Next waits for the first
                        // packet of the following frame.
                        if (address == endAddress)
                            return GetBufferedSpectraError.NoError;
                        package = Next(replies);
                    }
                }
            }
            // The attempts ran out without cancellation, and lastError holds the last failure.
            if (!cancelBuffered)
                return GetBufferedSpectraError.CommunicationError;
            Fail(UserCancel, "Reading buffered spectra was stopped by the caller");
            return GetBufferedSpectraError.UserCancel;
        }

        /// <summary>
        /// Same request and result as GetBufferedSpectra.
        /// </summary>
        public GetBufferedSpectraError GetBufferedAllPixels(int startAddress, int endAddress, out List<SpectrumData> spectrumData, int retryNum = 1)
            => GetBufferedSpectra(startAddress, endAddress, out spectrumData, retryNum);

        /// <summary>
        /// Checked between frames and attempts, so a wait already in progress still runs to its
        /// timeout.
        /// </summary>
        public void ForceStopGetBufferedSpectra() => cancelBuffered = true;

        public bool ClearBuffer() => Write(CLR_SDATA);
        #endregion Buffered data
    }
}

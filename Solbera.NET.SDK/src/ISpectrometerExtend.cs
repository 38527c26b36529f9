/*
 * Extends ISpectrometer with lower-level members: connecting to explicit network endpoints, a
 * heartbeat, device network identity, calibration tables, resets, and timing, power and
 * sensitivity switches. Most carry EditorBrowsable(Never), so IntelliSense in other projects hides
 * them, yet code holding an ISpectrometerExtend can still call them. GetDeviceStatus repeats the
 * base interface signature. Several members are void or return the value itself, so those give no
 * success flag.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Solbera.NET.SDK;
using Solbera.Common.Data;

namespace Solbera.NET.SDK
{
    public interface ISpectrometerExtend : ISpectrometer
    {
        /// <summary>
        /// Overloads the parameterless Connect from ISpectrometer with a local IP and port and a
        /// spectrometer IP and port.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [PropertyTab("Spectrometer")]
        bool Connect(string localip, int localport, string spip, int spport);

        /// <summary>
        /// IsHeartbeatSupported lets a caller check for the feature before enabling or disabling
        /// the heartbeat.
        /// </summary>
        bool EnableHeartbeat();
        bool DisableHeartbeat();
        bool IsHeartbeatSupported();

        [EditorBrowsable(EditorBrowsableState.Never)]
        [PropertyTab("Spectrometer")]
        bool ReadHardwareVersion(ref string version);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadFirmwareVersion(ref string version);

        /// <summary>
        /// The array is passed by ref, so an implementation may replace the caller's array
        /// reference and not only fill the existing one.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadMAC(ref byte[] mac);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteMAC(byte[] mac);

        /// <summary>
        /// IP addresses cross this interface as strings and ports as ints. The Write counterparts
        /// take the same pair.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadIPAndPort(ref string ip, ref int port);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteIPAndPort(string ip, int port);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadDeviceSubnetMask(ref string mask);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteDeviceSubnetMask(string mask);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadPCIPAndPort(ref string pcip, ref int port);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WritePCIPAndPort(string pcip, int port);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteSerialNumber(string sn);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadBadPointIndex(ref List<int> index);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteBadPointIndex(List<int> index);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadWavelengthCorrections(ref List<double> corrections);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteWavelengthCorrections(List<double> corrections);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteNonlinearityCorrections(List<double> corrections);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadIntensityCorrections(ref List<double> corrections);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteIntensityCorrections(List<double> corrections);

        /// <summary>
        /// Stray light factors are a two-dimensional float array, unlike the one-dimensional
        /// List&lt;double&gt; used for the other correction tables.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadStrayLightCorrections(ref float[,] factors);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WriteStrayLightCorrections(float[,] factors);

        /// <summary>
        /// The readout time is returned directly, and its writer is void, so neither call reports
        /// success or failure.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        double ReadCCDReadoutTime();

        [EditorBrowsable(EditorBrowsableState.Never)]
        void WriteCCDReadoutTime(double readoutTime);

        /// <summary>
        /// The three resets are void, so a caller cannot learn from the return value whether the
        /// device accepted them.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void DeviceReset();

        [EditorBrowsable(EditorBrowsableState.Never)]
        void TriggerReset();

        [EditorBrowsable(EditorBrowsableState.Never)]
        void AllReset();

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool SetIntegrationPeriod(double intePeriod);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadIntegrationPeriod(ref double intePeriod);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool SetAverageCount(int average);

        [EditorBrowsable(EditorBrowsableState.Never)]
        int GetAverage();

        /// <summary>
        /// The setter is void while GetSmoothWidth returns the width as an int.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void SetSmoothwidth(int width);
      
        [EditorBrowsable(EditorBrowsableState.Never)]
        int GetSmoothWidth();

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool GetDeviceLicences(ref string licences);

        [EditorBrowsable(EditorBrowsableState.Never)]
        SpectrometerType GetSpType();

        [EditorBrowsable(EditorBrowsableState.Never)]
        string GetFirmwareVersion();

        bool TECControl();

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool GetDeviceStatus(out SpectrometerStatus status);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool SetTriggerLock(bool onoff);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool SetCCDSensitivity(SensitivityLevel level);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool SetAnalogPowerSwitch(bool onoff);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool SetSyncOutSwitch(bool onoff);
        /// <summary>
        /// Delay and pulse width are ints here, unlike the strobe timings in ISpectrometer, which
        /// are doubles in milliseconds.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool SetSyncOutTiming(int delay, int pulseWidth);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool EnableFirmwareUpdateInterface();

    }
}

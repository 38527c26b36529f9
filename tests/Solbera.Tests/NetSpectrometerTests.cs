/*
 * Integration tests that drive a NetSpectrometer over loopback UDP against a StandInDevice,
 * writing settings and reading them back, checking identity and calibration data, and checking
 * that refusals and silence reach GetLastError. xUnit creates a new instance for each test, so the
 * constructor gives every test a fresh device on a free port and a connected client, and Dispose
 * closes the client and then stops the device. The class is partial, and its acquisition tests in
 * SpectraTests.cs share these same fields.
 */
using System;
using System.Collections.Generic;
using Solbera.Common.Data;
using Solbera.NET.SDK;
using SpectrometerStandIn;
using Xunit;
using static Solbera.NET.SDK.NetSpectrometerErrorCode;

namespace Solbera.Tests
{
    /// <summary>
    /// Each test drives a NetSpectrometer connected to its own stand-in device on 127.0.0.1.
    /// </summary>
    public partial class NetSpectrometerTests : IDisposable
    {
        private readonly StandInDevice device = new StandInDevice();
        /// <summary>
        /// The port the device actually bound, kept so a test can reconnect to it or restart the
        /// device on it.
        /// </summary>
        private readonly int port;
        private readonly NetSpectrometer spectrometer;

        public NetSpectrometerTests()
        {
            // Port 0 asks for any free port, so tests never compete for a fixed one.
            port = device.Start("127.0.0.1", 0);
            spectrometer = new NetSpectrometer("127.0.0.1", 0, "127.0.0.1", port);
            Assert.True(spectrometer.Connect());
        }

        public void Dispose()
        {
            spectrometer.Close();
            device.Stop();
        }

        /// <summary>
        /// Casts the int code back to the enum and drops the message, so tests can compare with
        /// enum members directly.
        /// </summary>
        private NetSpectrometerErrorCode LastError() => (NetSpectrometerErrorCode)spectrometer.GetLastError(out _);

        [Fact]
        public void ConnectReadsTheIdentityAndCloseEndsTheConnection()
        {
            string version = null;
            Assert.Equal(("PG2000-Pro", SpectrometerType.PG2K_PRO, 2048), (spectrometer.GetTypeName(), spectrometer.GetSpType(), spectrometer.GetPixelNumber()));
            Assert.Equal((0.1, 60000.0), (spectrometer.GetMinIntegrationTime(), spectrometer.GetMaxIntegrationTime()));
            Assert.Equal(("SB-0000001", "FW-3.4.5"), (spectrometer.GetSerialNumber(), spectrometer.GetFirmwareVersion()));
            Assert.True(spectrometer.ReadHardwareVersion(ref version));
            Assert.Equal("HW-1.2", version);
            spectrometer.Close();
            Assert.False(spectrometer.ReadFirmwareVersion(ref version));
            Assert.True(spectrometer.Connect("127.0.0.1", 0, "127.0.0.1", port));
            Assert.True(spectrometer.ReadFirmwareVersion(ref version));
        }

        [Fact]
        public void IntegrationTimeAndPeriod()
        {
            double time = 0, period = 0;
            Assert.True(spectrometer.SetIntegrationTime(25) && spectrometer.SetIntegrationPeriod(100));
            Assert.True(spectrometer.ReadIntegrationTime(ref time) && spectrometer.ReadIntegrationPeriod(ref period));
            Assert.Equal((25.0, 100.0), (time, period));
        }

        [Fact]
        public void TriggerSettings()
        {
            var mode = new TriggerMode();
            bool onoff = false, enable = false;
            Assert.True(spectrometer.WriteTriggerMode(new TriggerMode { Mode = AcquisitionMode.HighLevelTriggerMultiFrame, N = 5 }) && spectrometer.ReadTriggerMode(ref mode));
            Assert.Equal("HighLevelTriggerMultiFrame+5", mode.ToAliasString());
            Assert.True(spectrometer.SetTriggerSwitch(true) && spectrometer.ReadTriggerSwitch(ref onoff) && onoff);
            Assert.True(spectrometer.SetTriggerSwitchEnable(true) && spectrometer.GetTriggerSwitchEnable(ref enable) && enable);
            Assert.True(spectrometer.SetTriggerDelay(2.5) && spectrometer.GetTriggerDelay(out var delay) && delay == 2.5);
            Assert.True(spectrometer.SetTriggerLock(true));
            spectrometer.TriggerReset();
            // Every AcquisitionMode but one is expected as supported, and the next assertion pins
            // the missing one to MultiIntPeriodStrobe.
            Assert.Equal(Enum.GetValues<AcquisitionMode>().Length - 1, spectrometer.GetSupportedTriggerMode().Count);
            Assert.DoesNotContain(AcquisitionMode.MultiIntPeriodStrobe, spectrometer.GetSupportedTriggerMode());
        }

        [Fact]
        public void StrobeSettings()
        {
            var mode = StrobeMode.Single;
            bool onoff = false;
            double delay = 0, width = 0, interval = 0;
            Assert.True(spectrometer.SetStrobeOutMode(StrobeMode.Continuous) && spectrometer.SetStrobeSwitch(true) && spectrometer.SetStrobeDelay(1.5)
                && spectrometer.SetStrobeWidth(2.5) && spectrometer.SetStrobeInterval(20));
            Assert.True(spectrometer.GetStrobeOutMode(ref mode) && spectrometer.GetStrobeSwitch(ref onoff) && spectrometer.GetStrobeDelay(ref delay)
                && spectrometer.GetStrobeWidth(ref width) && spectrometer.GetStrobeInterval(ref interval));
            Assert.Equal((StrobeMode.Continuous, true, 1.5, 2.5, 20.0), (mode, onoff, delay, width, interval));
            Assert.Equal(3, spectrometer.GetSupportedStrobeModes().Count);
        }

        [Fact]
        public void TecHoldsItsPresetWhileEnabled()
        {
            double preset = 0, current = 0;
            Assert.True(spectrometer.TECControl());
            Assert.True(spectrometer.SetTECPresetTemperature(-5) && spectrometer.EnableTEC() && spectrometer.IsTECEnabled(out var enabled) && enabled);
            Assert.True(spectrometer.GetTECPresetTemperature(ref preset) && spectrometer.GetTECCurrentTemperature(ref current));
            Assert.Equal((-5.0, -5.0), (preset, current));
            Assert.True(spectrometer.DisableTEC() && spectrometer.GetTECCurrentTemperature(ref current));
            Assert.Equal(25, current);
        }

        [Fact]
        public void LampLifetime()
        {
            ulong pulses = 0;
            Assert.True(spectrometer.SetLampLifetime(5_000_000_000UL) && spectrometer.GetLampLifetime(ref pulses));
            Assert.Equal(5_000_000_000UL, pulses);
        }

        [Fact]
        public void SignalGainKeepsFlashAndCurrentApart()
        {
            Assert.True(spectrometer.IsSignalGainSupported() && spectrometer.SetSignalGain(true, 3) && spectrometer.SetSignalGain(false, 2));
            Assert.True(spectrometer.GetSignalGain(true, out var flash) && spectrometer.GetSignalGain(false, out var current) && (flash, current) == (3.0, 2.0));
        }

        [Fact]
        public void DeviceStatusAndReadings()
        {
            string licences = null;
            Assert.True(spectrometer.GetDeviceStatus(out var status));
            status.ProtocolVersion = 7;
            status.Sensitivity = SensitivityLevel.NotSupported;
            Assert.True(spectrometer.SetDeviceStatus(status));
            Assert.True(spectrometer.GetDeviceStatus(out var again));
            Assert.Equal((7u, SensitivityLevel.NotSupported, 30.0), (again.ProtocolVersion, again.Sensitivity, again.PCBTemperature));
            Assert.True(spectrometer.IsPcbTemperatureSupported() && spectrometer.GetPcbTemperature(out var pcb) && pcb == 35);
            Assert.True(spectrometer.GetSpectrometerRange(out var range) && range == 1100);
            Assert.True(spectrometer.GetDeviceLicences(ref licences));
            Assert.Equal("standard", licences);
        }

        [Fact]
        public void DeviceAverageCountsFramesSinceItsReset()
        {
            int preset = 0, current = 0;
            Assert.True(spectrometer.IsSpectrometerAverageSupported() && spectrometer.SetSpectrometerAverage(3) && spectrometer.GetSpectrometerAverage(ref preset));
            Assert.True(spectrometer.ResetSpectrometerAverage() && spectrometer.ReadDirtySpectrum() && spectrometer.ReadDirtySpectrum());
            Assert.True(spectrometer.ReadCurrentSpectrometerAverage(ref current));
            Assert.Equal((3, 2), (preset, current));
        }

        [Fact]
        public void BaselineAndOnboardSmoothing()
        {
            Assert.True(spectrometer.IsSpectrometerWithoutBaselineSupported() && spectrometer.IsSpectrometerOnboardSmoothingSupported());
            Assert.True(spectrometer.SetSpectrometerWithoutBaseline(true) && spectrometer.SetSpectrometerOnboardSmoothing(5));
            Assert.True(spectrometer.GetSpectrometerWithoutBaseline(out var onoff) && spectrometer.GetSpectrometerOnboardSmoothing(out var width) && (onoff, width) == (true, 5));
            Assert.True(spectrometer.GetAllPixels(out SpectrumData frame));
            Assert.Equal((5, 0.0), (frame.SmoothBoxWidth, frame.Spectrum[0]));
        }

        [Fact]
        public void NetworkSettings()
        {
            byte[] mac = null;
            string ip = null, mask = null, pcip = null;
            int spport = 0, pcport = 0;
            Assert.True(spectrometer.WriteMAC(new byte[] { 2, 1, 2, 3, 4, 5 }) && spectrometer.WriteIPAndPort("127.0.0.1", 9000)
                && spectrometer.WriteDeviceSubnetMask("255.0.0.0") && spectrometer.WritePCIPAndPort("127.0.0.1", 9001));
            Assert.True(spectrometer.ReadMAC(ref mac) && spectrometer.ReadIPAndPort(ref ip, ref spport) && spectrometer.ReadDeviceSubnetMask(ref mask)
                && spectrometer.ReadPCIPAndPort(ref pcip, ref pcport));
            Assert.Equal(new byte[] { 2, 1, 2, 3, 4, 5 }, mac);
            Assert.Equal(("127.0.0.1", 9000, "255.0.0.0", "127.0.0.1", 9001), (ip, spport, mask, pcip, pcport));
        }

        [Fact]
        public void CalibrationStorage()
        {
            string sn = null;
            List<int> badPoints = null;
            List<double> wavelength = null, nonlinearity = null, intensity = null;
            var stray = new float[,] { { 1, 2, 3 }, { 4, 5, 6 } };
            float[,] strayRead = null;
            Assert.True(spectrometer.WriteSerialNumber("SB-42") && spectrometer.WriteBadPointIndex(new List<int> { 3, 700 })
                && spectrometer.WriteWavelengthCorrections(new List<double> { 300, 0.5 }) && spectrometer.WriteNonlinearityCorrections(new List<double> { 1, 1e-5 })
                && spectrometer.WriteIntensityCorrections(new List<double> { 0.5, 2 }) && spectrometer.WriteStrayLightCorrections(stray));
            Assert.True(spectrometer.ReadSerialNumber(ref sn) && spectrometer.ReadBadPointIndex(ref badPoints) && spectrometer.ReadWavelengthCorrections(ref wavelength)
                && spectrometer.ReadNonlinearityCorrections(ref nonlinearity) && spectrometer.ReadIntensityCorrections(ref intensity)
                && spectrometer.ReadStrayLightCorrections(ref strayRead));
            Assert.Equal(("SB-42", 700, 0.5, 1e-5, 2.0), (sn, badPoints[1], wavelength[1], nonlinearity[1], intensity[1]));
            Assert.Equal(stray, strayRead);
        }

        [Fact]
        public void ResetsAndLowLevelSwitches()
        {
            double time = 0;
            spectrometer.WriteCCDReadoutTime(2.5);
            Assert.Equal(2.5, spectrometer.ReadCCDReadoutTime());
            // The new sensitivity is expected to show in the device status block rather than
            // through a getter of its own.
            Assert.True(spectrometer.SetCCDSensitivity(SensitivityLevel.High) && spectrometer.GetDeviceStatus(out var status) && status.Sensitivity == SensitivityLevel.High);
            Assert.True(spectrometer.SetAnalogPowerSwitch(false) && spectrometer.SetSyncOutSwitch(true) && spectrometer.SetSyncOutTiming(5, 20)
                && spectrometer.EnableFirmwareUpdateInterface());
            spectrometer.DeviceReset();
            Assert.True(spectrometer.SetIntegrationTime(50));
            spectrometer.AllReset();
            Assert.True(spectrometer.ReadIntegrationTime(ref time));
            Assert.Equal(10, time);
        }

        [Fact]
        public void RefusalsAndSilenceAreKeptForGetLastError()
        {
            Assert.False(spectrometer.SetIntegrationTime(spectrometer.GetMaxIntegrationTime() + 1));
            Assert.Equal((int)DeviceInvalidInput, spectrometer.GetLastError(out var message));
            Assert.NotEmpty(message);
            Assert.False(spectrometer.SetSpectrometerAverage(0));
            Assert.Equal(DeviceInvalidAvgNum, LastError());
            device.Stop();
            // With the device stopped nothing answers, so Connect fails and reports that every
            // receive attempt went unanswered.
            Assert.False(spectrometer.Connect());
            Assert.Equal(SocketRecvAllAttemptsFailed, LastError());
        }
    }
}

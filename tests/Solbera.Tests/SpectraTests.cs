using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Solbera.Common.Data;
using Solbera.NET.SDK;
using Solbera.NET.SDK.Instructions;
using Xunit;
using static Solbera.NET.SDK.InstructionParser;
using static Solbera.NET.SDK.NetSpectrometerErrorCode;

namespace Solbera.Tests
{
    public partial class NetSpectrometerTests
    {
        [Fact]
        public void SpectraFollowIntegrationTimeAndTriggerMode()
        {
            var spectrum = new List<double>();
            var pixels = new List<double>();
            Assert.True(spectrometer.SetIntegrationTime(10) && spectrometer.GetSpectrum(ref spectrum));
            Assert.True(spectrometer.SetIntegrationTime(40) && spectrometer.GetAllPixels(ref pixels));
            Assert.Equal(spectrometer.GetPixelNumber(), spectrum.Count);
            Assert.True(pixels.Max() > spectrum.Max());
            Assert.True(spectrometer.WriteTriggerMode(new TriggerMode { Mode = AcquisitionMode.SoftwareTriggerSingleFrame }) && spectrometer.SoftTrigger());
            Assert.True(spectrometer.GetSpectrum(out SpectrumData frame));
            Assert.Equal((4, 40000, (int)AcquisitionMode.SoftwareTriggerSingleFrame), (frame.Number, frame.IntegrationTime, frame.TriggerMode));
            Assert.True(spectrometer.WriteTriggerMode(new TriggerMode { Mode = AcquisitionMode.RisingEdgeTriggerSingleFrame }));
            var waiting = Task.Run(() => spectrometer.GetSpectrum(ref spectrum));
            while (!waiting.Wait(50))
                spectrometer.FinishAcquire();
            Assert.False(waiting.Result);
            Assert.Equal(UserCancel, LastError());
        }

        [Fact]
        public void HostProcessing()
        {
            var pixels = new List<double>();
            var spectrum = new List<double>();
            Assert.False(spectrometer.GetDarkSpectrum(out _, out var message));
            Assert.NotEmpty(message);
            Assert.Equal(new[] { 1.0, 5.0, -7.0 }, spectrometer.NonlinearityCorrect(new List<double> { 1, 5, 9 }, new List<double> { 1, 1, 1 }, new List<double> { 1, -0.25 }));
            Assert.True(spectrometer.GetAllPixels(ref pixels) && spectrometer.SetAverageCount(2) && spectrometer.WriteNonlinearityCorrections(new List<double> { 2 }));
            spectrometer.SetSmoothwidth(3);
            spectrometer.UseNonlinearityCorrect(true);
            Assert.True(spectrometer.SetDarkSpectrum(Enumerable.Repeat(1000.0, pixels.Count).ToList()) && spectrometer.GetSpectrum(ref spectrum));
            var corrected = pixels.Select(value => 1000 + (value - 1000) / 2).ToList();
            // Expected is the three-wide mean of the corrected values around the peak: at 10 ms
            // pixel 1024 reads 1500 and becomes 1250, pixels 1023 and 1025 read 1499 (1499.375
            // truncated to ushort) and become 1249.5, giving about 1249.67.
            Assert.Equal((corrected[1023] + corrected[1024] + corrected[1025]) / 3, spectrum[1024], 9);
            Assert.True(spectrometer.SetIrradianceCorrectionsFactors(Enumerable.Repeat(2.0, pixels.Count).ToList()) && spectrometer.GetAllPixels(ref spectrum, true));
            Assert.Equal(pixels.Select(value => value * 2), spectrum);
            Assert.True(spectrometer.SetIrradianceCorrectionsFactors(new List<double> { 2 }));
            // A one-entry list is accepted when set but no longer matches the 2048 pixels, and the
            // corrected read must then fail.
            Assert.False(spectrometer.GetAllPixels(ref spectrum, true));
        }

        [Fact]
        public void WavelengthsFromTheCorrectionsOrAGivenList()
        {
            var given = Enumerable.Range(0, spectrometer.GetPixelNumber()).Select(i => 400.0 + i).ToList();
            Assert.True(spectrometer.WriteWavelengthCorrections(new List<double> { 300, 0.5, 0.001 }) && spectrometer.Connect());
            // With coefficients 300, 0.5 and 0.001, pixel 10 gives 300 + 0.5×10 + 0.001×10² =
            // 305.1; the wavelengths are read only after a fresh Connect.
            Assert.Equal(305.1, spectrometer.GetWavelength()[10], 9);
            Assert.True(spectrometer.SetCorrectWaveLength(given));
            Assert.Equal(given, spectrometer.GetWavelength());
            Assert.True(spectrometer.ResetWaveLength());
            Assert.Equal(305.1, spectrometer.GetWavelength()[10], 9);
        }

        [Fact]
        public void PushedSpectraArriveUntilPushingIsDisabled()
        {
            var frames = new BlockingCollection<SpectrumData>();
            spectrometer.PushedSpectrumReceived += frames.Add;
            Assert.True(spectrometer.IsSpectrumPushingSupported() && spectrometer.EnableSpectrumPushing());
            Assert.True(frames.TryTake(out var first, 2000));
            Assert.True(frames.TryTake(out var second, 2000));
            Assert.Equal((first.Index + 1, 2048), (second.Index, second.Spectrum.Count));
            Assert.True(spectrometer.DisableSpectrumPushing());
            Thread.Sleep(100);
            while (frames.TryTake(out _))
            {
            }
            Assert.False(frames.TryTake(out _, 300));
        }

        [Fact]
        public void BufferedSpectraAreReadBackByAddress()
        {
            Assert.True(spectrometer.IsSpectrumBufferSupported() && spectrometer.SetBufferMode(new SpectrumBufferMode { BufferEnabled = true }));
            for (int i = 0; i < 3; i++)
                Assert.True(spectrometer.ReadDirtySpectrum());
            Assert.True(spectrometer.GetBufferMode(out var mode));
            Assert.Equal((true, 3, 100), (mode.BufferEnabled, mode.CurrentBufferFrameNum, mode.TotalBufferFrameNum));
            Assert.Equal(GetBufferedSpectraError.NoError, spectrometer.GetBufferedSpectra(0, 2, out var frames));
            Assert.Equal(new[] { 0, 1, 2 }, frames.Select(frame => frame.Index));
            Assert.Equal(GetBufferedSpectraError.StartAddressError, spectrometer.GetBufferedAllPixels(5, 6, out _));
            Assert.True(spectrometer.ClearBuffer() && spectrometer.GetBufferMode(out mode) && mode.CurrentBufferFrameNum == 0);
            device.Stop();
            var reading = Task.Run(() => spectrometer.GetBufferedSpectra(0, 2, out _, 5));
            while (!reading.Wait(100))
                spectrometer.ForceStopGetBufferedSpectra();
            Assert.Equal(GetBufferedSpectraError.UserCancel, reading.Result);
        }

        [Fact]
        public void HeartbeatRaisesConnectionLostAndReconnected()
        {
            var lost = new ManualResetEventSlim();
            var back = new ManualResetEventSlim();
            spectrometer.OnConnectionLost += lost.Set;
            spectrometer.OnConnectionReconnected += back.Set;
            Assert.True(spectrometer.IsHeartbeatSupported() && spectrometer.EnableHeartbeat());
            device.Stop();
            Assert.True(lost.Wait(5000));
            // Restarting on the kept port puts a device back at the address the heartbeat already
            // uses.
            device.Start("127.0.0.1", port);
            Assert.True(back.Wait(5000));
            Assert.True(spectrometer.DisableHeartbeat());
        }

        [Theory]
        [InlineData(StateCode.Read_ACK_Finished, 2, SpectrumPackageNumberMismatch)]
        [InlineData(StateCode.Write_ACK, 1, SpectrumStateCodeMismatch)]
        public void BrokenFramesAreRefused(byte state, ushort number, NetSpectrometerErrorCode expected)
        {
            device.Stop();
            using var fake = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Task.Run(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    byte op = fake.Receive(ref from)[2];
                    // A late reply to an earlier trigger poll comes before the frame and must be passed over.
                    var completed = (OperationCode.TRIG_FLAG, StateCode.Read_ACK, Pack((int)IntegrationFlag.Completed));
                    var replies = op == OperationCode.TRIG_FLAG ? new[] { completed }
                        : new[] { completed, (op, StateCode.Read_ACK, Pack((ushort)0, 0, 1000, (byte)0, (ushort)1, (byte)0, 25.0, false, (ushort)7)), (op, state, Pack(number)) };
                    foreach (var (replyOp, replyState, data) in replies)
                    {
                        new InstructionParser().PackageToBytes(new InstructionPkg { StateCode = replyState, OperationCode = replyOp, Data = data }, out var bytes);
                        fake.Send(bytes, bytes.Length, from);
                    }
                }
            });
            Assert.False(spectrometer.GetAllPixels(out SpectrumData _));
            // The first case keeps the finishing state but numbers the packet 2, and the second
            // keeps number 1 but uses a write acknowledgment, so each breaks exactly one rule.
            Assert.Equal(expected, LastError());
        }
    }
}

/*
 * Unit tests of the SDK's data types that need no device: the instruction parser reading and
 * writing raw packets, the two orderings of Peak, and the alias text and legacy list of trigger
 * modes.
 */
using System.Collections.Generic;
using System.Linq;
using Solbera.Common.Data;
using Solbera.NET.SDK;
using Solbera.NET.SDK.Instructions;
using Xunit;

namespace Solbera.Tests
{
    public class DataTests
    {
        /// <summary>
        /// The first case is a well-formed packet whose third byte the parser reads as the
        /// operation code and whose last two bytes as the data; the others break it by stopping
        /// after four bytes, by changing the first byte, or by raising the fifth byte from 2 to 3
        /// while two data bytes still follow.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xAA, 0x10, 0x67, 0x00, 0x02, 0x12, 0x34 }, NetSpectrometerErrorCode.NoError)]
        [InlineData(new byte[] { 0xAA, 0x10, 0x67, 0x00 }, NetSpectrometerErrorCode.ParserRecvInvalidTotalLength)]
        [InlineData(new byte[] { 0xAB, 0x10, 0x67, 0x00, 0x00 }, NetSpectrometerErrorCode.ParserRecvSofMismatch)]
        [InlineData(new byte[] { 0xAA, 0x10, 0x67, 0x00, 0x03, 0x12, 0x34 }, NetSpectrometerErrorCode.ParserRecvInvalidDataLength)]
        public void ParserReadsPacketsAndRefusesBrokenOnes(byte[] bytes, NetSpectrometerErrorCode expected)
        {
            var parser = new InstructionParser();
            Assert.Equal(expected, parser.BytesToPackage(bytes, bytes.Length, out var package).Item1);
            if (expected == NetSpectrometerErrorCode.NoError)
            {
                Assert.Equal(0x67, package.OperationCode);
                Assert.Equal(new byte[] { 0x12, 0x34 }, package.Data);
                Assert.Equal(NetSpectrometerErrorCode.NoError, parser.PackageToBytes(package, out var again).Item1);
                // Writing the parsed package back must give the same bytes, so parsing keeps
                // everything the writer needs.
                Assert.Equal(bytes, again);
            }
        }

        [Fact]
        public void ParserRefusesToSendDataOverItsLength()
        {
            // 65536 is one more than 65535; the writer is expected to refuse the package rather
            // than build a packet.
            var package = new InstructionPkg { Data = new byte[65536] };
            Assert.Equal(NetSpectrometerErrorCode.ParserSendUnexpectedError, new InstructionParser().PackageToBytes(package, out _).Item1);
        }

        [Fact]
        public void PeaksSortByValuesOrByArgument()
        {
            // Values and Argument run in opposite orders here, so each sort visibly reorders the
            // list: the default sort goes by Values, ComparisonByArgument by Argument.
            var peaks = new List<Peak> { new Peak { Values = 3, Argument = 1 }, new Peak { Values = 1, Argument = 3 }, new Peak { Values = 2, Argument = 2 } };
            peaks.Sort();
            Assert.Equal(new double[] { 1, 2, 3 }, peaks.Select(peak => peak.Values));
            peaks.Sort(Peak.ComparisonByArgument);
            Assert.Equal(new double[] { 1, 2, 3 }, peaks.Select(peak => peak.Argument));
        }

        [Fact]
        public void TriggerModeAliasAndOldModes()
        {
            Assert.Equal("FreeRun", new TriggerMode { Mode = AcquisitionMode.FreeRun }.ToAliasString());
            Assert.Equal("HighLevelTriggerMultiFrame+5", new TriggerMode { Mode = AcquisitionMode.HighLevelTriggerMultiFrame, N = 5 }.ToAliasString());
            Assert.Equal(new[] { AcquisitionMode.FreeRun, AcquisitionMode.RisingEdgeTriggerSingleFrame, AcquisitionMode.DoubleEdgeTriggerSingleFrame,
                AcquisitionMode.HighLevelTriggerMultiFrame }, TriggerMode.GetOldTriggerMode());
        }
    }
}

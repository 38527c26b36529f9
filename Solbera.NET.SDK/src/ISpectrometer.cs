/*
 * Declares what a spectrometer driver offers its callers: connecting and closing, with events for
 * a lost and a restored connection; reading single, pushed or buffered spectra; correction data;
 * and device settings grouped by feature (trigger, strobe, lamp, averaging, baseline, smoothing,
 * TEC). Most members return a bool and hand values back through ref or out parameters, so callers
 * check the return before using the output. Probe members such as IsSpectrumPushingSupported,
 * IsSpectrumBufferSupported and IsSignalGainSupported let a caller test a feature before calling
 * its setters. GetLastError gives an int code and a message text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Solbera.NET.SDK;
using Solbera.Common.Data;

namespace Solbera.NET.SDK
{
    public interface ISpectrometer
    {
        bool Connect();

        void Close();
        event Action OnConnectionLost;
        event Action OnConnectionReconnected;

        /// <summary>
        /// Being ref, the argument must be assigned before the call. This differs from the
        /// out-based members, where the caller may pass an unassigned variable.
        /// </summary>
        bool ReadSerialNumber(ref string sn);

        bool SetIntegrationTime(double inteTime);

        bool ReadIntegrationTime(ref double inteTime);

        bool ReadDirtySpectrum();

        /// <summary>
        /// isIrrCorrect defaults to false, so irradiance correction is applied only when a caller
        /// asks for it.
        /// </summary>
        bool GetSpectrum(ref List<double> spectrum, bool isIrrCorrect = false);

        bool GetAllPixels(ref List<double> allPixels, bool isIrrCorrect = false);
        /// <summary>
        /// Differs from the overload above in parameter type (SpectrumData instead of
        /// List&lt;double&gt;) and in using out instead of ref.
        /// </summary>
        bool GetSpectrum(out SpectrumData spectrumData, bool isIrrCorrect = false);
        bool GetAllPixels(out SpectrumData allPixels, bool isIrrCorrect = false);

        bool EnableSpectrumPushing();

        bool DisableSpectrumPushing();

        bool IsSpectrumPushingSupported();

        /// <summary>
        /// EditorBrowsable(Never) hides the member from IntelliSense in other projects, but it
        /// stays callable through the interface.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ClearSpectrumCache();

        void FinishAcquire();

        /// <summary>
        /// Each raise hands one SpectrumData to every subscribed Action handler.
        /// </summary>
        event Action<SpectrumData> PushedSpectrumReceived;

        bool SetDarkSpectrum(List<double> darkSpectrum);

        /// <summary>
        /// Both outputs are out parameters, so an implementation must assign the spectrum and the
        /// message on every normal return, whatever the bool says.
        /// </summary>
        bool GetDarkSpectrum(out List<double> darkSpecttrum, out string errormessage);

        bool CanNonlinearityCorrect();

        [EditorBrowsable(EditorBrowsableState.Never)]
        void UseNonlinearityCorrect(bool used);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool IsUsedNonlinearityCorrect();

        bool ReadNonlinearityCorrections(ref List<double> corrections);

        /// <summary>
        /// Unlike most members it returns the corrected list directly rather than a success flag.
        /// Its corrections argument has the same List&lt;double&gt; shape that
        /// ReadNonlinearityCorrections fills.
        /// </summary>
        List<double> NonlinearityCorrect(List<double> spectrum, List<double> bk, List<double> corrections);

        string GetTypeName();

        string GetSerialNumber();

        int GetPixelNumber();

        double GetMinIntegrationTime();
        double GetMaxIntegrationTime();

        bool SetCorrectWaveLength(List<double> correctWaveLength);

        bool ResetWaveLength();

        /// <summary>
        /// Sets the thermostatic switch to on/off.
        /// </summary>
        bool EnableTEC();

        /// <summary>
        /// Disable the thermostatic switch.
        /// </summary>
        bool DisableTEC();

        /// <summary>
        /// A flag indicates whether TEC is enabled.
        /// </summary>
        bool IsTECEnabled(out bool enabled);

        /// <summary>
        /// Sets the preset temperature of the TEC.
        /// </summary>
        /// <param name="temperature">The temperature of the preset</param>
        bool SetTECPresetTemperature(double temperature);

        /// <summary>
        /// Read the current preset TEC temperature.
        /// </summary>
        bool GetTECPresetTemperature(ref double temperature);

        /// <summary>
        /// Read the actual temperature of the TEC.
        /// </summary>
        bool GetTECCurrentTemperature(ref double temperature);

        List<double> GetWavelength();

        bool SetIrradianceCorrectionsFactors(List<double> factors);

        #region Trigger Mode
        bool WriteTriggerMode(TriggerMode mode);
        bool ReadTriggerMode(ref TriggerMode mode);
        bool SetTriggerSwitch(bool onoff);
        bool ReadTriggerSwitch(ref bool onoff);
        bool SetTriggerSwitchEnable(bool enable);
        bool GetTriggerSwitchEnable(ref bool enable);
        bool SoftTrigger();
        /// <summary>
        /// Returns AcquisitionMode values, which is a different type from the TriggerMode that
        /// WriteTriggerMode and ReadTriggerMode take.
        /// </summary>
        List<AcquisitionMode> GetSupportedTriggerMode();
        #endregion Trigger Mode


        #region Strobe
        List<StrobeMode> GetSupportedStrobeModes();
        bool SetStrobeOutMode(StrobeMode mode);
        bool SetStrobeSwitch(bool onoff);
        /// <summary>
        /// Strobe timings are passed as doubles in milliseconds, as the parameter names state.
        /// </summary>
        bool SetStrobeDelay(double delayInMs);
        bool SetStrobeWidth(double widthInMs);
        bool SetStrobeInterval(double intervalInMs);
        bool GetStrobeOutMode(ref StrobeMode mode);
        bool GetStrobeSwitch(ref bool onoff);
        bool GetStrobeDelay(ref double delayInMs);
        bool GetStrobeWidth(ref double widthInMs);
        bool GetStrobeInterval(ref double intervalInMs);
        #endregion Strobe


        #region Lamp
        /// <summary>
        /// The lamp lifetime is a count of pulses held in an unsigned 64-bit value.
        /// </summary>
        bool SetLampLifetime(UInt64 pulseNum);
        bool GetLampLifetime(ref UInt64 pulseNum);
        #endregion Lamp

        #region Buffered Data
        bool IsSpectrumBufferSupported();
        bool SetBufferMode(SpectrumBufferMode mode);
        bool GetBufferMode(out SpectrumBufferMode mode);
        /// <summary>
        /// Reports failure through a GetBufferedSpectraError value rather than a bool. It spans
        /// startAddress to endAddress, and retryNum defaults to a single attempt.
        /// </summary>
        GetBufferedSpectraError GetBufferedSpectra(int startAddress, int endAddress, out List<SpectrumData> spectrumData, int retryNum = 1);
        GetBufferedSpectraError GetBufferedAllPixels(int startAddress, int endAddress, out List<SpectrumData> spectrumData, int retryNum = 1);

        void ForceStopGetBufferedSpectra();

        bool ClearBuffer();
        #endregion Buffered Data

        #region Trigger Delay
        bool SetTriggerDelay(double delayMs);
        bool GetTriggerDelay(out double delayMs);
        #endregion

        /// <summary>
        /// The bool chooses the target of the gain. GetSignalGain mirrors it with fromFlash.
        /// </summary>
        bool SetSignalGain(bool toFlash, double gain);

        bool GetSignalGain(bool fromFlash, out double gain);

        bool IsSignalGainSupported();

        bool SetDeviceStatus(SpectrometerStatus status);

        bool GetDeviceStatus(out SpectrometerStatus status);

        bool GetPcbTemperature(out double temp);

        bool IsPcbTemperatureSupported();

        #region Average
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool IsSpectrometerAverageSupported();

        bool SetSpectrometerAverage(int count);

        bool GetSpectrometerAverage(ref int count);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool WritePresetSpectrometerAverage(int count);

        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ReadPresetSpectrometerAverage(ref int count);

        bool ReadCurrentSpectrometerAverage(ref int count);

        bool ResetSpectrometerAverage();
        #endregion Average
        #region Background
        bool IsSpectrometerWithoutBaselineSupported();
        bool SetSpectrometerWithoutBaseline(bool onoff);
        bool GetSpectrometerWithoutBaseline(out bool onoff);
        #endregion Background

        #region Smoothing
        bool IsSpectrometerOnboardSmoothingSupported();
        bool SetSpectrometerOnboardSmoothing(int width);
        bool GetSpectrometerOnboardSmoothing(out int width);
        #endregion Smoothing

        /// <summary>
        /// Returns the code as an int and the text through an out parameter.
        /// </summary>
        int GetLastError(out string errorMessage);

        bool GetSpectrometerRange(out int spectrometerRange);
    }
}

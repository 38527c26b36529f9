/*
 * Connects to a network spectrometer named on the command line, prints its identity, sets the
 * integration time, takes one spectrum and prints its highest pixel with that pixel's wavelength.
 * Any failed step falls through to printing the last error and returning 1, and only a full run
 * returns 0; Close is called on both paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Solbera.NET.SDK;

namespace Example
{
    /// <summary>
    /// Takes one spectrum: Example LOCAL_IP LOCAL_PORT DEVICE_IP DEVICE_PORT INTEGRATION_TIME_MS
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var spectrometer = new NetSpectrometer(args[0], int.Parse(args[1]), args[2], int.Parse(args[3]));
            var spectrum = new List<double>();
            if (spectrometer.Connect())
            {
                Console.WriteLine($"Type: {spectrometer.GetTypeName()}, serial number: {spectrometer.GetSerialNumber()}, "
                    + $"pixels: {spectrometer.GetPixelNumber()}, firmware: {spectrometer.GetFirmwareVersion()}");
                // Parsing with the invariant culture reads "2.5" the same under any locale, and &&
                // lets GetSpectrum run only once the time was accepted.
                if (spectrometer.SetIntegrationTime(double.Parse(args[4], CultureInfo.InvariantCulture)) && spectrometer.GetSpectrum(ref spectrum))
                {
                    int peak = spectrum.IndexOf(spectrum.Max());
                    Console.WriteLine($"Peak: {spectrum[peak]} at {spectrometer.GetWavelength()[peak]:F2} nm");
                    spectrometer.Close();
                    return 0;
                }
            }
            spectrometer.GetLastError(out string message);
            Console.WriteLine($"Error: {message}");
            spectrometer.Close();
            return 1;
        }
    }
}

/*
 * Captures an I/Q waveform of a requested length from the VXT2 analyzer. CaptureIQWaveform
 * configures frequency, filter and trigger, then compares the requested sample rate with the
 * instrument's maximum. When the instrument can reach that rate, the signal is captured twice:
 * first to measure its peak-to-average ratio and set the input range from it, then again for the
 * returned data. When it cannot, the same duration is captured the same way at a slower rate with
 * fewer samples and then resampled to the requested length.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Diagnostics;
using SignalStudio;
using SignalStudio.Engine;

namespace SignalStudio
{
    internal class VXT2WaveformCapture : WaveformCapture
    {
        /// <summary>
        /// This value is sent only as the level for the selected external or internal trigger.
        /// </summary>
        private double _triggerLevel = 0.8;
        public VXT2WaveformCapture(
            IServiceProvider serviceProvider,
            double frequency,
            SATriggerSource triggerSource,
            double triggerDelay,
            double sampleRate,
            AutoManual refPowerMode,
            int refPower,
            long capturedLength,
            bool mirrorSpectrumEnabled,
            bool fastCaptureEnabled,
            double triggerLevel = 0.8)
            : base(serviceProvider, frequency, triggerSource, triggerDelay, sampleRate, refPowerMode, refPower, capturedLength, mirrorSpectrumEnabled, fastCaptureEnabled, triggerLevel)
        {
            _triggerLevel = triggerLevel;
        }

        public override Complex[] CaptureIQWaveform(Connection connection, int numSamples)
        {
            Complex[] output = new Complex[numSamples];
            var vxt2 = connection.Get<VXT2>();
            vxt2.Log = Log;
            vxt2.HardwareResource.UpdateConnection(vxt2);
            vxt2.TimeoutInMS = 20000;

            vxt2.ConfigIQWaveform();
            vxt2.SAFrequency = Frequency;

            vxt2.WaveformFilterType = WaveformFilterType.Normal;

            vxt2.SATriggerSource = TriggerSource;
            vxt2.SATriggerDelay = TriggerDelay;
            Log.WriteLine(TraceLevel.Verbose, "Trigger source of signal analyzer: " + vxt2.SATriggerSource.ToString() + "," + (vxt2.SATriggerSource == TriggerSource ? " " : "failed to set"));
            // These checks use the trigger source read back from the instrument, so if setting it
            // failed the level goes to the source actually in use; any other source gets no level
            // command.
            if (vxt2.SATriggerSource == SATriggerSource.Ext1)
            {
                vxt2.Send("TRIG:EXT1:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (vxt2.SATriggerSource == SATriggerSource.Ext2)
            {
                vxt2.Send("TRIG:EXT2:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (vxt2.SATriggerSource == SATriggerSource.Ext3)
            {
                vxt2.Send("TRIG:EXT3:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (vxt2.SATriggerSource == SATriggerSource.Intif)
            {
                vxt2.Send("TRIG:INT:LEV " + _triggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            System.Threading.Thread.Sleep(500);

            var maxSupportedSampleRate = vxt2.QueryNumber("WAV:SRAT? MAX");
            var rfSampleRate = SampleRate;

            // Rates of 1 Hz or less, whether from the query or from the settings, are rejected.
            if (maxSupportedSampleRate <= 1 || rfSampleRate <= 1)
                throw new InvalidOperationException("The sample rate is incorrect.");

            // True when the requested rate exceeds what the instrument supports, for example 200
            // MHz requested against a 160 MHz maximum.
            var isLowSampleRate = rfSampleRate > maxSupportedSampleRate;
            if (isLowSampleRate)
            {
                Log.Warning("Maxmial sample of signal analyzer is only " + maxSupportedSampleRate.ToString() + " Hz");
                Log.Warning("But sample rate of RF signal is " + SampleRate.ToString() + " Hz");
                Log.Warning("DPD condition cannot be fufilled well, result will be not expected");
                this.CaptureWithLowSampleRate(vxt2, output, maxSupportedSampleRate);
            }
            else
                CaptureWithRequestedSampleRate(vxt2, output, rfSampleRate);


            return output;
        }

        private void Capture(VXT2 sa, Complex[] output, double captureSampleRate)
        {
            System.Threading.Thread.Sleep(500);
            sa.TimeoutInMS = 10000;

            sa.SASampleRate = captureSampleRate;

            System.Threading.Thread.Sleep(500);
            System.Threading.Thread.Sleep(500);

            // Example: 1,000,000 samples at 100 MHz take 0.01 s, so the sweep time sent is 0.01001
            // s.
            var sweepTime = output.Length / captureSampleRate + 1e-5; // may be the waveform point less then requsted, steal 10us 
            sa.Send("WAV:SWE:TIME " + sweepTime.ToString(CultureInfo.InvariantCulture));

            sa.Send(":INIT:CONT OFF");

            var raw = new ComplexF[output.Length];

            Log.Info("Start capturing the I/Q waveform.");
            sa.Capture(raw);

            Log.Info("{0} samples are captured.", raw.Length);

            // The raw buffer has the same length as output, and every sample is widened into it.
            for (var i = 0; i < output.Length; i++)
            {
                output[i].Real = raw[i].Real;
                output[i].Imaginary = raw[i].Imaginary;
            }
        }

        private void CaptureWithLowSampleRate(VXT2 sa, Complex[] output, double maxSupportedSampleRate)
        {
            Tuple<int, int> rational = Function.RationalApproximate(maxSupportedSampleRate / SampleRate, 1e-3);

            // using 5 7 11 13 17 19 23 may cause matlab fft error, limit divisions to only 2 3 5
            var factors = new int[] { 2, 3, 5 };
            int[] finalizedDivisions = Function.Factorize(output.Length).Reverse().ToArray();
            // resampleFactor is built by multiplying in the factors of output.Length, in the order
            // given, until it reaches at least rational.Item2; it stays 1 when Item2 is 1 or less.
            int resampleFactor = 1;
            for (int i = 0; i < finalizedDivisions.Length; ++i)
            {
                if (resampleFactor >= rational.Item2)
                    break;
                resampleFactor *= finalizedDivisions[i];
            }

            // Example: resampleFactor 8, a 160 MHz maximum and 200 MHz requested give X_0 =
            // floor(8 × 0.8) = 6 and a lower bound of floor(5.4) = 5. The search runs from 6 down
            // to 5, and X_1 keeps X_0 if no candidate passes the Function.Divide test.
            var X_0 = (int)Math.Floor(resampleFactor * maxSupportedSampleRate / SampleRate); // decide X
            var X_lowBoundary = (int)Math.Floor(X_0 * 0.9);

            int X_1 = X_0; // decide X_1
            for (int i = X_0; i >= X_lowBoundary; --i)
            {
                if (Function.Divide(i, factors) == 1)
                {
                    X_1 = i;
                    break;
                }
            }
            // With X_1 = 6 the capture rate is 200 MHz × 6 / 8 = 150 MHz, never above the maximum
            // because X_1 ≤ X_0. For 1000 output samples the capture length is 1000 / 8 × 6 = 750,
            // with the integer division done first.
            double specialCaptureSamplingRate = SampleRate * X_1 / resampleFactor;
            //capture with requsted sample rate
            int customizedCaptureLen = output.Length / resampleFactor * X_1;
            Complex[] customizedOutput = new Complex[customizedCaptureLen];
            CaptureWithRequestedSampleRate(sa, customizedOutput, specialCaptureSamplingRate);

            Complex[] resample = new Complex[output.Length];
            // The slower capture is resampled into a buffer of the requested length, so the caller
            // receives output.Length samples, as at the full rate.
            DspMethods.Resample(
                customizedOutput,
                resample,
                -1.0);

            for (var i = 0; i < output.Length; i++)
            {
                output[i].Real = resample[i].Real;
                output[i].Imaginary = resample[i].Imaginary;
            }
        }

        private void CaptureWithRequestedSampleRate(VXT2 sa, Complex[] output, double captureSampleRate)
        {
            sa.SASampleRate = captureSampleRate;
            // Only a false return aborts the capture; the exception leaves output unfilled.
            bool validRange = sa.AdjustRange(95, "");
            if (validRange == false)
            {
                throw new Exception("ADC over ranged, failed to get valid range to make correct IQ measurements");
            }

            Capture(sa, output, captureSampleRate);

            // The first capture only measures the signal. Its PAPR and average power set the
            // peak-to-average ratio and a range 3 dB above the measured peak, and the peak is also
            // stored in IQMeasurePeakPower. Example: an average of -10 dBm with 8 dB PAPR gives a
            // range of 1 dBm and a stored peak of -2 dBm.
            double PAPR = 0.0, avgPower = 0.0; //peak power is PAPR + avgPower

            StaticMethods.CalculatePAPR(output, out PAPR, out avgPower);

            sa.Send(":POWer:RANGe:PARatio " + PAPR.ToString(CultureInfo.InvariantCulture));

            sa.Send(":POW:RANG " + (avgPower + PAPR + 3.0).ToString(CultureInfo.InvariantCulture));
            base.IQMeasurePeakPower = avgPower + PAPR;

            Log.Info("The PAPR of captured signal is {0:F3} dB.", PAPR);
            Log.Info("The average power of captured signal is {0:F3} dBm.", avgPower);
            Log.Info("The range value {0:F3} dBm.", avgPower + PAPR + 3.0);

            // The second capture, taken with the new range, overwrites output and is the data
            // returned.
            Capture(sa, output, captureSampleRate);

            // Negating every imaginary part conjugates the samples, which mirrors the spectrum
            // about the center frequency.
            if (MirrorSpectrumEnabled)
            {
                for (var i = 0; i < output.Length; i++)
                    output[i].Imaginary = -output[i].Imaginary;
            }
        }
    }
}

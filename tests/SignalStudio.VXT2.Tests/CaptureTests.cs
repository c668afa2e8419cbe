/*
 * Tests the analyzer capture path against the simulated instrument. Each test starts with the
 * capture side already connected. The tests cover how analyzer settings and ranges reach the
 * driver, and how capture length, sample rate and the measured power of a capture turn into a
 * sweep time and a power range. They also cover the failure raised when no usable range exists,
 * the ranger and ACP engines run over a built connection, and handing settings and the driver over
 * to another model. Results are read back from the driver singleton and from the text written to
 * the host's output.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using SignalStudio.Engine;
using SignalStudio.Hardware.Capture;
using Xunit;

namespace SignalStudio.Tests
{
   public class CaptureTests : HostTest
   {
      /// <summary>
      /// Connecting here means every test can capture or query the analyzer without a connect step
      /// of its own.
      /// </summary>
      public CaptureTests()
      {
         this.Capture.Connect();
      }

      /// <summary>
      /// Returns the mean of the squared magnitudes in dB, that is 10·log10(mean(I²+Q²)). For
      /// samples of magnitude 0.5 each term is 0.25, which gives about -6.02. An empty array makes
      /// Average throw InvalidOperationException, and an all-zero array gives negative infinity.
      /// </summary>
      private static double AveragePower(Complex[] samples)
      {
         return 10 * Math.Log10(samples.Average(x => x.Real * x.Real + x.Imaginary * x.Imaginary));
      }

      [Fact]
      public void AnalyzerSettingsReachTheInstrument()
      {
         this.Analyzer.SAFrequency = 2.4e9;
         this.Analyzer.SASampleRate = 500e6;
         this.Analyzer.SATriggerSource = SATriggerSource.External1;
         this.Analyzer.SATriggerDelay = 1e-3;
         this.Analyzer.SATriggerLevel = 0.3;

         // Building a connection and pushing the model is what sends the analyzer settings to the
         // driver. Before this the driver still holds its old values.
         this.Capture.UpdateModelToInstrument(this.Capture.Build(null));

         Assert.Equal(2.4e9, this.Driver.SAFrequency);
         // The 500e6 requested above is expected to reach the driver as 300e6, together with a
         // clip message in the output.
         Assert.Equal(300e6, this.Driver.SASampleRate);
         Assert.Contains("Sample clock of signal analyzer was clipped", this.Output.ToString());
         Assert.Equal(SATriggerSource.External1, this.Driver.SATriggerSource);
         Assert.Equal(1e-3, this.Driver.SATriggerDelay);
         Assert.Equal(0.3, this.Driver.SATriggerLevel);
      }

      [Fact]
      public void CaptureReturnsTheRequestedSamplesAndSetsTheRangeFromTheirPower()
      {
         this.Capture.CaptureLength = 20000;
         this.Capture.SampleRate = 5e6;

         var samples = this.Capture.Capture();

         Assert.Equal(20000, samples.Length);
         // CalculatePAPR returns the average power and the peak-to-average ratio, both in dB, so
         // their sum is the peak power.
         StaticMethods.CalculatePAPR(samples, out var papr, out var averagePower);
         Assert.InRange(averagePower, -63, -60);
         Assert.Equal(averagePower + papr, this.Capture.IQMeasurePeakPower, 6);
         // The analyzer range is expected to sit 3 dB above the peak of the capture.
         Assert.Equal(averagePower + papr + 3, this.Driver.QueryNumber(":POW:RANG?"), 6);

         this.Capture.CaptureLength = 10000;
         // A culture whose decimal separator is a comma makes a second capture check that the
         // numbers sent to the instrument do not depend on the thread culture.
         var culture = Thread.CurrentThread.CurrentCulture;
         Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
         try
         {
            this.Capture.Capture();
         }
         finally
         {
            // Restored in finally so a throwing capture cannot leave de-DE in place for later
            // tests on the same thread.
            Thread.CurrentThread.CurrentCulture = culture;
         }
         // 10000 samples at 5e6 give 2 ms, and an extra 1e-5 s is expected on top, so the sweep
         // time should be 0.00201 s.
         Assert.Equal(10000 / 5e6 + 1e-5, this.Driver.WaveformSweepTime, 9);
         Assert.Equal(this.Capture.IQMeasurePeakPower + 3, this.Driver.QueryNumber(":POW:RANG?"), 6);
      }

      [Fact]
      public void CaptureAboveTheMaximumRateIsResampledWithoutAZeroTail()
      {
         this.Capture.CaptureLength = 20000;
         this.Capture.SampleRate = 400e6;

         var samples = this.Capture.Capture();

         Assert.Equal(20000, samples.Length);
         Assert.Contains("Maxmial sample of signal analyzer is only 300000000 Hz", this.Output.ToString());
         // The last 2000 samples are compared with the whole capture. A zero-filled tail would
         // pull its average far below the rest, while a resampled capture stays within ±1.5 dB.
         Assert.InRange(AveragePower(samples.Skip(18000).ToArray()) - AveragePower(samples), -1.5, 1.5);
      }

      [Fact]
      public void CaptureFailsWhenNoValidRangeIsFound()
      {
         // 999 samples at 0.01 and one at 1 give a peak-to-average ratio of about 29.6 dB. Played
         // at amplitude 20, this is expected to overrange the ADC at every range the capture
         // tries.
         var spike = Enumerable.Repeat(new Complex(0.01, 0), 1000).ToArray();
         spike[0] = new Complex(1, 0);
         this.Playback.Connect();
         this.Generator.Amplitude = 20;
         this.Playback.Download(spike, "spike");
         using (var connection = this.Playback.Build(null))
         {
            this.Playback.Play(connection, 0);
         }
         Assert.Equal("ADC over ranged, failed to get valid range to make correct IQ measurements", Assert.Throws<Exception>(() => this.Capture.Capture()).Message);

         // The override is set both on the model and in the static instance, so the Driver
         // property in the tests sees the same object. This reaches the same error through
         // AdjustRange refusing every range.
         this.Analyzer.Driver = VXT2.instance = new NoValidRangeVxt2(this.Address);

         var e = Assert.Throws<Exception>(() => this.Capture.Capture());
         Assert.Equal("ADC over ranged, failed to get valid range to make correct IQ measurements", e.Message);
      }

      [Fact]
      public void RangerEndsAtTheFirstRangeWithoutAdcOverrange()
      {
         // The test expects the ranger to start from -65 and stop at -55, with the integrity
         // condition register clear and a sweep time of exactly 20000/5e6 = 4 ms.
         this.Capture.RefPower = -65;
         this.Capture.CaptureLength = 20000;

         using (var connection = this.Capture.Build(null))
         {
            this.Capture.GetEngine<Ranger>().Run(connection);
         }

         Assert.Equal(-55, this.Driver.QueryNumber(":POW:RANG?"));
         Assert.Equal(0, this.Driver.QueryNumber(":STAT:QUES:INT:COND?"));
         Assert.Equal(20000 / 5e6, this.Driver.WaveformSweepTime);
      }

      [Fact]
      public void AnalyzerRangeFollowsThePeakPowerWhenAnAddressIsSet()
      {
         // Unlike capture, AdjustRange sets the range to the given peak with no 3 dB margin.
         Assert.True(this.Analyzer.AdjustRange(-20));
         Assert.Equal(-20, this.Driver.QueryNumber(":POW:RANG?"));

         // With an empty address the call returns false instead of throwing.
         this.Analyzer.Address = string.Empty;
         Assert.False(this.Analyzer.AdjustRange(-10));
      }

      [Fact]
      public void AcpIsIgnoredWithoutTheSaLicenceAndMeasuredWithIt()
      {
         var acp = this.Capture.GetEngine<Acp>();
         using (var connection = this.Capture.Build(null))
         {
            // The first run, made without the SA licence, is expected to mark the result invalid
            // and log that ACP is skipped. The second run on the same connection, after the
            // licence is installed, is expected to measure.
            acp.Run(connection);
            Assert.False(acp.IsResultValid);
            Assert.Contains("ACP measurement will be ignored", this.Output.ToString());

            this.Simulator.InstallSaLicense();
            acp.Run(connection);
         }

         var result = acp.Result.ExtendedResults;
         Assert.True(acp.IsResultValid);
         // The first ACP result is a comma-separated list of 9 fields.
         Assert.Equal(9, result.ACP_1_result.Split(',').Length);
         Assert.All(new[] { result.ACP_2_result, result.ACP_3_result, result.ACP_4_result, result.ACP_7_result }, x => Assert.NotEmpty(x));
         Assert.Equal(this.Analyzer.SAFrequency, result.ACP_CF_result);
         Assert.Equal(23.84e6, result.ACP_Span_result);
         Assert.True(result.RBW > 0 && result.VBW > 0 && result.ST > 0);
         // The ACP reference level is expected to match the range left on the instrument.
         Assert.Equal(result.ACP_Ref_result, this.Driver.QueryNumber(":POW:RANG?"));
      }

      [Fact]
      public void UpdateToModelHandsOverSettingsAndDriver()
      {
         this.Analyzer.SAFrequency = 2e9;
         var destination = new VXT2_SAModel();

         this.Capture.UpdateToModel(destination);

         // Assert.Same shows the destination receives the same setting object and driver instance,
         // not copies.
         Assert.Same(this.Analyzer.FrequencySetting, destination.FrequencySetting);
         Assert.Equal(2e9, destination.SAFrequency);
         Assert.Same(this.Analyzer.Driver, destination.Driver);
      }

      /// <summary>
      /// A driver whose AdjustRange always returns false, so every range attempt fails whatever the
      /// signal.
      /// </summary>
      private class NoValidRangeVxt2 : VXT2
      {
         public NoValidRangeVxt2(string address)
            : base(address)
         {
         }

         public override bool AdjustRange(int peakPower, string measurement)
         {
            return false;
         }
      }
   }
}

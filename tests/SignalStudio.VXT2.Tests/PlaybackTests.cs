/*
 * Tests the generator playback path against the simulator, with the generator already connected
 * for every test. The tests cover downloading arrays and .wfm files into ARB memory, playing with
 * the generator settings, checking the generator against the analyzer, and the downloader's
 * refusals, name truncation and memory handling. Finally a played tone is captured back.
 */
using System;
using System.IO;
using System.Linq;
using SignalStudio.Engine;
using Xunit;

namespace SignalStudio.Tests
{
   public class PlaybackTests : HostTest
   {
      public PlaybackTests()
      {
         this.Playback.Connect();
      }

      /// <summary>
      /// Takes the first comma-separated field of the ARB catalog reply as the number of bytes in
      /// use.
      /// </summary>
      private long UsedArbMemory => long.Parse(this.Driver.Query(":SOUR:RAD:ARB:CAT?").Split(',')[0]);

      [Fact]
      public void DownloadOfAnArrayStoresLoadsSelectsAndStartsTheWaveform()
      {
         // 600000 samples are expected to take 4 bytes each, 2,400,000 bytes in all. The waveform
         // is then expected to be selected, with ARB, modulation and RF output all on.
         Assert.True(this.Playback.Download(Tone(600000), "long"));

         Assert.Equal("\"NVWFM:long.wfm\"", this.Selected);
         Assert.Contains("\"long.wfm\"", this.Driver.Query(":SOUR:RAD:ARB:FCAT?"));
         Assert.Equal(600000 * 4, this.UsedArbMemory);
         Assert.True(this.Driver.ArbState && this.Driver.ModulationEnabled && this.Driver.RFOutputEnabled);
      }

      [Fact]
      public void DownloadOfAWfmFileGoesThroughTheWaveformReader()
      {
         var path = Path.Combine(Path.GetTempPath(), "vxt2-test.wfm");
         // The file is 200 repetitions of a 4-byte group, 800 bytes in all, and all 800 are
         // expected to land in ARB memory.
         File.WriteAllBytes(path, Enumerable.Repeat(new byte[] { 0x40, 0x00, 0xC0, 0x00 }, 200).SelectMany(x => x).ToArray());

         Assert.True(this.Playback.Download(path, "fromfile"));

         Assert.Equal("\"NVWFM:fromfile.wfm\"", this.Selected);
         Assert.Equal(800, this.UsedArbMemory);
      }

      [Fact]
      public void PlayAppliesTheGeneratorSettings()
      {
         // Raising the setting Max values lets values above the instrument's limits through the
         // model, so Play is expected to clip them to 6e9 and 20 and to log that it did.
         this.Generator.FrequencySetting.Max = 10e9;
         this.Generator.Frequency = 8e9;
         this.Generator.AmplitudeSetting.Max = 30;
         this.Generator.Amplitude = 25;
         this.Generator.IQAdjustmentsEnabled = true;
         this.Generator.IQGain = 0.5;
         this.Generator.SampleClock = 10e6;
         this.Generator.BasebandPower = -3;
         this.Generator.TriggerSource = Vxt2TriggerSource.External2;
         this.Generator.ExternalPolarity = Polarity.Negative;
         this.Generator.ExternalDelayTime = 2e-3;

         using (var connection = this.Playback.Build(null))
         {
            Assert.True(this.Playback.Play(connection, 0));
         }

         var driver = this.Driver;
         Assert.Equal(6e9, driver.Frequency);
         Assert.Equal(20, driver.Amplitude);
         Assert.Contains("Frequency was clipped", this.Output.ToString());
         Assert.Contains("Amplitude was clipped", this.Output.ToString());
         Assert.Equal(0.5, driver.IQGain);
         Assert.Equal(10e6, driver.SampleClock);
         Assert.Equal(-3, driver.BasebandPower);
         // With External2 as the source, the driver is expected to end up in continuous,
         // free-running mode, and the polarity Negative to arrive as NEG.
         Assert.Equal(TriggerType.Continuous, driver.TriggerType);
         Assert.Equal(Continuous.Free, driver.Continuous);
         Assert.Equal(Vxt2TriggerSource.External2, driver.TriggerSource);
         Assert.Equal(Polarity.NEG, driver.ExternalPolarity);
         Assert.Equal(2e-3, driver.ExternalDelayTime);
      }

      [Fact]
      public void ChecksCompareWithTheAnalyzerAndTheInstrument()
      {
         this.Capture.SampleRate = this.Generator.SampleClock;
         this.Capture.Frequency = this.Generator.Frequency;
         // Matching sample rate and frequency give an empty result.
         Assert.Equal(string.Empty, this.Playback.CheckError(this.Capture));

         // A different sample rate only writes a warning to the output, while a different
         // frequency is returned as the result text.
         this.Capture.SampleRate = 2 * this.Generator.SampleClock;
         Assert.Equal(string.Empty, this.Playback.CheckError(this.Capture));
         Assert.Contains("Warning! Baseband sample rate of VXT2 output is different from signal analyzer", this.Output.ToString());

         this.Capture.Frequency = 2 * this.Generator.Frequency;
         Assert.StartsWith("Warning! Carrier frequency of VXT2 output is different", this.Playback.CheckError(this.Capture));

         var driver = this.Driver;
         // Values just above the driver's current settings are expected to pass without an exceeds
         // warning. A 2e9 sample rate is expected to throw, and power 25 at 7e9 to warn that both
         // will be clipped.
         driver.CheckWaveformCapability(new WaveformProfile { SampleRate = 2 * driver.SampleClock, SgPower = driver.Amplitude + 1, SgFrequency = driver.Frequency + 1 });
         Assert.DoesNotContain("exceeds maxmial value", this.Output.ToString());
         Assert.Throws<Exception>(() => driver.CheckWaveformCapability(new WaveformProfile { SampleRate = 2e9 }));
         driver.CheckWaveformCapability(new WaveformProfile { SampleRate = 1e9, SgPower = 25, SgFrequency = 7e9 });
         Assert.Contains("Amplitude value exceeds maxmial value of VXT2 and will be clipped", this.Output.ToString());
         Assert.Contains("Frequency value exceeds maxmial value of VXT2 and will be clipped", this.Output.ToString());
      }

      [Fact]
      public void UpdateToModelConfiguresAnRfSignalGeneratorForVxt2()
      {
         var generator = new RFSignalGeneratorModel();
         this.Playback.UpdateToModel(generator);
         Assert.Equal("VXT2", generator.ConfigurationType);
      }

      [Fact]
      public void DownloaderRefusesWhatTheInstrumentCannotTakeReplacesWhatFillsItAndCutsLongNames()
      {
         this.Playback.MirrorSpectrumEnabled = true;
         // A mirrored spectrum is refused with NotSupportedException.
         Assert.Throws<NotSupportedException>(() => this.Playback.Download(Tone(1000), "tone"));
         this.Playback.MirrorSpectrumEnabled = false;

         // The 30-character name is cut to its first 23 characters.
         this.Playback.Download(Tone(1000), "abcdefghijklmnopqrstuvwxyz0123");
         Assert.Equal("\"NVWFM:abcdefghijklmnopqrstuvw.wfm\"", this.Selected);

         // A download is refused while the instrument waits for a trigger.
         this.Driver.TriggerType = TriggerType.Triggered;
         Assert.Equal("The instrument is waiting for trigger.", Assert.Throws<InvalidOperationException>(() => this.Playback.Download(Tone(1000), "tone")).Message);
         this.Driver.TriggerType = TriggerType.Continuous;

         // Memory has room for one 4000-byte waveform plus 2054 bytes, not two. Downloading the
         // same name again is expected to leave 4000 bytes used, so the old copy is replaced
         // rather than added to.
         this.Simulator.ArbMemoryBytes = 4000 + 2054;
         Assert.True(this.Playback.Download(Tone(1000), "abcdefghijklmnopqrstuvwxyz0123"));
         Assert.Equal(4000, this.UsedArbMemory);

         // 1000 bytes cannot hold the 4000 a 1000-sample tone needs, so the download throws.
         this.Simulator.ArbMemoryBytes = 1000;
         Assert.Equal("No enough space on instrument memory.", Assert.Throws<InvalidOperationException>(() => this.Playback.Download(Tone(1000), "tone")).Message);
      }

      [Fact]
      public void CaptureReturnsTheDownloadedWaveformAtTheGeneratorsAmplitude()
      {
         this.Capture.Connect();
         // The tone has a constant envelope, so the capture is expected to show an average power
         // equal to the -5 amplitude and a peak-to-average ratio of 0.
         this.Generator.Amplitude = -5;
         this.Playback.Download(Tone(1000), "tone");
         using (var connection = this.Playback.Build(null))
         {
            this.Playback.Play(connection, 0);
         }

         this.Capture.CaptureLength = 20000;
         var samples = this.Capture.Capture();

         StaticMethods.CalculatePAPR(samples, out var papr, out var averagePower);
         Assert.Equal(-5, averagePower, 3);
         Assert.Equal(0, papr, 3);
      }
   }
}

/*
 * Tests how the analyzer and generator sides connect to and disconnect from the simulator. After
 * connecting, the analyzer is expected to be in IQ waveform mode with an RF burst trigger, and
 * generator settings are expected to be clipped to the instrument's limits. Other tests cover an
 * empty or unreachable address, disconnecting and changing the address, connecting through the
 * settings view models, reading the external options, and driver properties that read back what
 * was written to the instrument.
 */
using System;
using System.Linq;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using Xunit;

namespace SignalStudio.Tests
{
   public class ConnectionTests : HostTest
   {
      [Fact]
      public void AnalyzerConnectsIntoIQWaveformModeWithRfBurstTrigger()
      {
         Assert.True(this.Capture.Connect());

         Assert.Contains("VXT2 Firmware : A.14", this.Output.ToString());
         Assert.Contains("VXT2 Options: ", this.Output.ToString());
         Assert.Equal("M9410A", this.Analyzer.Driver.HardwareResource.ModelNumber);
         Assert.Equal("WAV", this.Driver.Query("CONF?"));
         Assert.Equal(SATriggerSource.Rfburst, this.Driver.SATriggerSource);
      }

      [Fact]
      public void AnalyzerRefusesAnEmptyAddressAndStaysOffWhereNothingAnswers()
      {
         this.Capture.Address = string.Empty;
         // An empty address is rejected with an exception rather than with a false return.
         Assert.Equal("Address in empty", Assert.Throws<InvalidOperationException>(() => this.Capture.Connect()).Message);

         this.Capture.Address = this.Address;
         // With the simulator gone nothing answers, and Connect is expected to return false
         // without throwing.
         this.Simulator.Dispose();
         Assert.False(this.Capture.Connect());
         Assert.False(this.Analyzer.IsConnected);
      }

      [Fact]
      public void GeneratorConnectsAndClipsSettingsToTheInstrumentsRanges()
      {
         // The frequency is set before connecting. Connecting is expected to lower both the value
         // and the setting's Max to the instrument's 6e9 and to log a clip message.
         this.Generator.Frequency = 20e9;

         Assert.True(this.Playback.Connect());

         Assert.Equal(6e9, this.Generator.Frequency);
         Assert.Equal(6e9, this.Generator.FrequencySetting.Max);
         Assert.Contains("Frequency value was clipped", this.Output.ToString());
      }

      [Fact]
      public void DisconnectAndAnAddressChangeLeaveBothSidesDisconnected()
      {
         this.Capture.Connect();
         this.Playback.Connect();

         this.Capture.Disconnect();
         // Disconnecting the playback side needs a connection built from the model.
         this.Playback.Disconnect(this.Playback.Build(null));
         Assert.False(this.Capture.IsConnected || this.Playback.IsConnected);
         Assert.Equal(string.Empty, this.Generator.Driver.HardwareResource.Identity);

         this.Playback.Connect();
         // After a fresh connect, changing the address is expected to drop the connection.
         this.Generator.Address = "TCPIP0::127.0.0.1::1::SOCKET";
         Assert.False(this.Playback.IsConnected);
      }

      [Fact]
      public void SettingsViewModelsConnectAndDisconnect()
      {
         var capture = (VXT2CaptureViewModel)this.Capture.CreateViewModel();
         capture.ModelConnect();
         Assert.True(capture.Model.IsConnected);
         Assert.StartsWith("Keysight Technologies,M9410A", capture.Model.Identity);
         // Setting Connected to true and then false is expected to end with the model
         // disconnected.
         capture.Connected = true;
         capture.Connected = false;
         Assert.False(capture.Model.IsConnected);

         var playback = (VXT2PlaybackViewModel)this.Playback.CreateViewModel();
         // The clock is set above what the instrument allows. After connecting and updating the
         // local settings it is expected to come back as 1.25e9.
         this.Generator.SampleClock = 1e10;
         playback.ModelConnect();
         this.Playback.UpdateLocalSettings();
         Assert.Equal(1.25e9, this.Generator.SampleClock);
         Assert.Contains("M9410A", playback.Model.Identity);

         // With both the simulator and the driver closed, ModelConnect must not throw. The failure
         // is expected only as an error line in the output.
         this.Simulator.Dispose();
         this.Driver.Close();
         playback.ModelConnect();
         Assert.Contains("[Error] The instrument is not connected.", this.Output.ToString());
      }

      [Fact]
      public void ExternalOptionsComeFromTheInstrumentsLicenceList()
      {
         this.Playback.Connect();
         // The simulator's licence list is expected to yield no external options.
         Assert.Equal(string.Empty, this.Playback.GetExtOptions());
      }

      /// <summary>
      /// Each property is written to the driver and read back from the instrument, so a mismatch in
      /// either the command or the parsing shows up as a failed assertion.
      /// </summary>
      [Fact]
      public void DriverPropertiesReachTheInstrument()
      {
         this.Playback.Connect();
         var driver = this.Driver;

         driver.IQGain = 0.25;
         driver.TriggerType = TriggerType.Gated;
         driver.RuntimeScaling = 55;
         driver.MechanicalAttenuation = 12;

         Assert.Equal(0.25, driver.IQGain);
         Assert.Equal(TriggerType.Gated, driver.TriggerType);
         Assert.Equal(55, driver.RuntimeScaling);
         Assert.Equal(12, driver.MechanicalAttenuation);
         driver.RfOutputPortVxt2 = "RFFD";
         Assert.Equal("RFFD", driver.RfOutputPortVxt2);
         driver.MarkerRoutingPulse = MarkerRouting.M2;
         driver.MarkerRoutingAlcHold = MarkerRouting.M3;
         Assert.Equal(MarkerRouting.M2, driver.MarkerRoutingPulse);
         Assert.Equal(MarkerRouting.M3, driver.MarkerRoutingAlcHold);
         driver.WaveformFilterType = WaveformFilterType.Normal;
         Assert.Equal(WaveformFilterType.Normal, driver.WaveformFilterType);
      }
   }
}

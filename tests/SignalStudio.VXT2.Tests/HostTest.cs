/*
 * Builds, for each test, a simulated VXT2 on a local socket and a host set up against it, and
 * exposes that host's capture and playback models, their analyzer and generator models, and the
 * driver. The driver is a static singleton and the dialog responder is static, so test
 * parallelization is disabled for the assembly and Dispose resets both. All host messages go to
 * Output, which the tests search for warnings and errors.
 */
using System;
using System.IO;
using System.Linq;
using SignalStudio.Engine;
using SignalStudio;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignalStudio.Tests
{
   /// <summary>A simulated VXT2 on a free port and the example's host part set up against it.</summary>
   public abstract class HostTest : IDisposable
   {
      protected HostTest()
      {
         // Port 0 asks for any free port. The port actually used is read back from the simulator
         // to build the address.
         this.Simulator = new Vxt2Simulator.Simulator(0);
         this.Address = "TCPIP0::127.0.0.1::" + this.Simulator.Port + "::SOCKET";
         this.Host = Vxt2Host.Host.Setup(this.Address, this.Output);
      }

      protected Vxt2Simulator.Simulator Simulator { get; }
      protected string Address { get; }
      protected StringWriter Output { get; } = new StringWriter();
      protected Vxt2Host.Host Host { get; }
      protected VXT2CaptureModel Capture => (VXT2CaptureModel)this.Host.Capture;
      protected VXT2PlaybackModel Playback => (VXT2PlaybackModel)this.Host.Playback;
      protected VXT2_SAModel Analyzer => this.Capture.SignalAnalyzerModel;
      protected VXT2_SGModel Generator => this.Playback.VXT2Model;
      /// <summary>
      /// The driver comes from a static accessor, not from this test's host, so it is shared for
      /// the whole process.
      /// </summary>
      protected VXT2 Driver => VXT2.getInstance();

      /// <summary>
      /// Queries the name of the ARB waveform the instrument has selected, quotes included.
      /// </summary>
      protected string Selected => this.Driver.Query("SOURce:RADio:ARB:WAVeform?");

      /// <summary>A complex tone of constant envelope, one cycle every 50 samples.</summary>
      protected static Complex[] Tone(int length)
      {
         // Every sample has magnitude 0.5, so the power is 0.25 (about -6.02 dB) and the
         // peak-to-average ratio is 0.
         return Enumerable.Range(0, length).Select(k => new Complex(0.5 * Math.Cos(2 * Math.PI * k / 50), 0.5 * Math.Sin(2 * Math.PI * k / 50))).ToArray();
      }

      public void Dispose()
      {
         // Clears the dialog responder so an answer set by one test cannot reach the next. The
         // driver is closed before the simulator it talks to.
         Controls.Loader.Responder = null;
         this.Driver?.Close();
         this.Simulator.Dispose();
      }
   }
}

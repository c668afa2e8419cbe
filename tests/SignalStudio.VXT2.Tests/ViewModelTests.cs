/*
 * Tests the MATLAB workspace commands of the capture and playback view models. The dialog the
 * commands open is answered through the static Loader.Responder, which HostTest.Dispose clears
 * again. One test captures samples into a workspace variable, and the other downloads a workspace
 * array to the generator under the variable's name.
 */
using System.Threading;
using SignalStudio.Controls;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using Xunit;

namespace SignalStudio.Tests
{
   public class ViewModelTests : HostTest
   {
      private MatlabModel Matlab => this.Host.Application.Get<MatlabModel>();

      private static void ChooseVariable(string name)
      {
         // The responder stands in for the user: it types the variable name into the browser
         // dialog and returns true to accept.
         Loader.Responder = x =>
         {
            ((VariableBrowserViewModel)x).VariableName = name;
            return true;
         };
      }

      [Fact]
      public void CaptureToMatlabPutsTheCapturedSamplesIntoTheWorkspace()
      {
         this.Capture.Connect();
         this.Capture.CaptureLength = 2000;
         ChooseVariable("iq");

         ((VXT2CaptureViewModel)this.Capture.CreateViewModel()).CaptureToMatlab();

         Assert.Equal(2000, this.Matlab.GetComplexArray("iq").Length);
      }

      [Fact]
      public void DownloadMatlabWaveformLoadsTheWorkspaceArrayUnderItsName()
      {
         this.Matlab.PutComplexArray("chirp", Tone(1000));
         var viewModel = (VXT2PlaybackViewModel)this.Playback.CreateViewModel();

         // A responder returning false cancels the dialog. The test still expects this first call
         // to leave the generator connected and waits up to 10 s for the connection to finish.
         Loader.Responder = x => false;
         viewModel.DownloadMatlabWaveform();
         Assert.True(SpinWait.SpinUntil(() => !viewModel.IsConnecting && this.Generator.IsConnected, 10000));
         ChooseVariable("chirp");
         viewModel.DownloadMatlabWaveform();

         Assert.Equal("\"NVWFM:chirp.wfm\"", this.Selected);
         // 1000 samples at 4 bytes each are expected to use 4000 bytes.
         Assert.Equal(4000, long.Parse(this.Driver.Query(":SOUR:RAD:ARB:CAT?").Split(',')[0]));
      }
   }
}

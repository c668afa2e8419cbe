/*
 * Auto-ranges a VXT2 analyzer: it configures IQ capture, pushes the model's settings, sizes the
 * sweep time, then runs AutoRange at the model's reference power.
 */
using System;
using System.Linq;

namespace SignalStudio.Hardware.Capture
{
    public class VXT2Ranger : Ranger
    {
        public VXT2Ranger(VXT2CaptureModel model)
            : base(model)
        {
        }

        public override void Run(Connection connection = null)
        {
            connection.Get<VXT2>().ConfigIQWaveform();
            CaptureModel.UpdateModelToInstrument(connection);
            // Caps the sweep at 200000 samples; for example, 1000000 samples at 10e6 Sa/s gives
            // 200000 / 10e6 = 0.02 s.
            var captureLength = (int)Math.Min(CaptureModel.CaptureLength, 200000);
            connection.Get<VXT2>().WaveformSweepTime = captureLength / CaptureModel.SampleRate;
            connection.Get<VXT2>().AutoRange(CaptureModel.RefPower, string.Empty);
        }
    }
}

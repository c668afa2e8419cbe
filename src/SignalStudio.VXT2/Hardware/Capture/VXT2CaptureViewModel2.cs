/*
 * Offers two capture commands for a connected capture model. One writes the captured complex IQ
 * samples to a MAT, text or CSV file chosen in a save dialog. The other stores them as a named
 * variable in a running MATLAB session, chosen through a variable browser. Both take their samples
 * from DoCapture, which wraps CaptureModel.Capture in a progress dialog with no visible cancel
 * button.
 */
using System;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using Microsoft.Win32;
using SignalStudio.Engine;
using SignalStudio.Controls;
using SignalStudio.Hardware;
using SignalStudio.Framework.Results;

namespace SignalStudio.Hardware.Capture
{
    public class VXT2CaptureViewModel2 : HardwareViewModel
    {
        /// <summary>
        /// MATLAB link used by CaptureToMatlab both for the variable browser and for pushing the
        /// data.
        /// </summary>
        public MatlabModel MatlabModel { get; private set; }

        public VXT2CaptureViewModel2(
            CaptureModel model,
            MatlabModel matlabModel
            )
            : base(model)
        {
            MatlabModel = matlabModel;
        }

        public void CaptureToFile()
        {
            // Returns silently when disconnected, before any dialog is shown.
            if (!Model.IsConnected)
                return;

            var dialog = new SaveFileDialog();
            dialog.Filter = "MAT (*.mat)|*.mat|TXT (*.txt)|*.txt|CSV (*.csv)|*.csv";
            var result = dialog.ShowDialog();
            // The nullable dialog result must be true; cancelling or closing the dialog captures
            // nothing.
            if (result != null && result.Value == true)
            {
                var data = DoCapture();
                if (data == null)
                    return;

                var fileName = dialog.FileName;

                IQFile file = null;
                // The writer is chosen by extension, case-insensitively. Any other extension still
                // captures, but nothing is written.
                if (fileName.EndsWith(".mat", StringComparison.OrdinalIgnoreCase))
                    file = new IQMatlabFile(fileName, "");
                else if ((fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)))
                    file = new IQTextFile(fileName);

                if (file != null)
                    file.WriteComplex64(data);
            }
        }

        public void CaptureToMatlab()
        {
            // CheckConnection runs first, and IsConnected is tested again after the dialog closes,
            // so a connection lost while the dialog is open stops the capture.
            if (!CheckConnection())
                return;

            var viewModel = new VariableBrowserViewModel(MatlabModel);
            viewModel.PlayText = "Capture";
            var result = Loader.ShowDialog(viewModel);
            if (result != null && result.Value == true)
            {
                var name = viewModel.VariableName;
                if (!Model.IsConnected)
                    return;

                var data = DoCapture();

                if (data == null || data.Length == 0)
                    return;

                // Data is stored only when the name is non-blank and the MATLAB service has
                // started; otherwise the captured samples are dropped.
                if (!string.IsNullOrWhiteSpace(name) && MatlabModel.Service().Started)
                {
                    MatlabModel.PutComplexArray(name, data);
                }
            }
        }

        private Complex[] DoCapture()
        {
            // Filled inside the progress action's closure; it stays null unless the action runs
            // and Capture returns data.
            Complex[] data = null;

            var viewModel = new ProgressViewModel
            {
                DisplayName = "Capture",
                Action = (x) =>
                {
                    data = ((CaptureModel)Model).Capture();
                },
                CancelAction = (x) =>
                {
                },
                CancelVisible = false
            };

            // Do is given a callback that shows the progress dialog through Loader, and the
            // captured data is returned once Do returns.
            viewModel.Do(vw => Loader.ShowDialog(vw));

            return data;
        }
    }
}

/*
 * A Caliburn.Micro screen that connects a playback instrument and downloads waveforms to it. The
 * constructor takes the first sub-model of the PlaybackModel as a VXT2_SGModel and builds a
 * property grid from that model's sorted settings. While the screen is active, it listens to each
 * sub-model's connection setting and copies the driver's connected state into Connected. Setting
 * Connected to true starts a background connect, and setting it to false closes the driver. The
 * download methods first ask for a connection through CheckConnection, then run the transfer
 * inside a modal progress dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Microsoft.Win32;
using SignalStudio.Controls;
using SignalStudio.Engine;
using SignalStudio.Framework;
using SignalStudio.Framework.Results;

namespace SignalStudio.Hardware.Playback
{
    public class VXT2PlaybackViewModel : Screen
    {
        /// <summary>
        /// True while DoConnect's background connect runs. The Connected setter checks it so that
        /// writes made during connecting neither start a second connect nor close the driver.
        /// </summary>
        private bool isConnecting;
        private bool connected;

        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        public VXT2_SGModel Model { get; private set; }

        public PlaybackModel PlaybackModel
        {
            get;
            private set;
        }

        public VXT2PlaybackViewModel(PlaybackModel playbackModel)
        {
            PlaybackModel = playbackModel;
            // Only the first sub-model is used. If it is not a VXT2_SGModel, the cast gives null
            // and the next line throws when it reads Model.
            Model = PlaybackModel.SubModels().ToArray()[0] as VXT2_SGModel;
            PropertyGridViewModel = new PropertyGridViewModel(Model.SortedSettings());

            connected = Model.IsConnected;
        }

        public bool IsConnecting
        {
            get => isConnecting;
            set
            {
                if (isConnecting == value) return;
                isConnecting = value;
                NotifyOfPropertyChange(() => IsConnecting);
            }
        }//IsConnecting

        protected override void OnActivate()
        {
            base.OnActivate();
            // Subscribed here and removed in OnDeactivate over the same SubModels, so each
            // activation adds exactly one handler per sub-model.
            PlaybackModel.SubModels().ForEach(x => x.IsConnectedSetting.PropertyChanged += IsConnectedSetting_PropertyChanged);
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            PlaybackModel.SubModels().ForEach(x => x.IsConnectedSetting.PropertyChanged -= IsConnectedSetting_PropertyChanged);
        }

        private void IsConnectedSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The work is posted to the UI thread. It writes the field instead of the Connected
            // setter, so a change reported by the driver never starts a connect or a close.
            Execute.OnUIThreadAsync(() =>
            {
                if (Model.Driver is VXT2)
                {
                    connected = (Model.Driver as VXT2).Connected;
                    NotifyOfPropertyChange(() => Connected);
                }
            });

        }

        public bool Connected
        {
            get => connected;
            set
            {
                if (value == connected) return;

                connected = value;
                NotifyOfPropertyChange(() => Connected);
                // While a connect is in progress, only the flag and the notification change and
                // the hardware is left alone. Once DoConnect clears IsConnecting, a failed connect
                // that assigns false runs the close path below.
                if (IsConnecting) return;

                if (!value)
                {
                    // Disconnect closes the driver, clears the VXT2 connected flag when the driver
                    // is that type, marks the model disconnected and clears the hardware resource
                    // data.
                    Model.Driver.Close();
                    if(Model.Driver as VXT2 != null) (Model.Driver as VXT2).Connected = false;
                    Model.IsConnected = false;
                    Model.Driver.HardwareResource.ClearData();
                }
                else if (!PlaybackModel.IsConnected)
                {
                    DoConnect();
                }
            }
        }



        /// <summary>
        /// Runs ModelConnect on a task, then continues on the synchronization context captured
        /// here. That continuation clears IsConnecting and copies Model.IsConnected into Connected,
        /// so this method must be called from the UI thread.
        /// </summary>
        protected virtual void DoConnect()
        {
            IsConnecting = true;
            Task.Factory.StartNew(() =>
            {
                StaticMethods.UpdateCulture();
                var busyTime = DateTime.Now;
                ModelConnect();

                if (Model.IsConnected)
                {
                    PlaybackModel.UpdateLocalSettings();
                }
                // A connect that finishes in under 200 ms is padded by one more second. For
                // example, a failure after 50 ms keeps IsConnecting true for about 1050 ms.
                if ((DateTime.Now - busyTime).TotalMilliseconds < 200)
                {
                    Thread.Sleep(1000);
                }
            }).ContinueWith((task) =>
            {
                IsConnecting = false;
                Connected = Model.IsConnected;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Every failure is logged and swallowed, including the not-connected case that is turned
        /// into an InvalidOperationException. Callers learn the outcome only from
        /// Model.IsConnected.
        /// </summary>
        public void ModelConnect()
        {
            try
            {
                PlaybackModel.Connect();
                if (Model.IsConnected)
                {
                    Model.Identity = Model.Driver.HardwareResource.Identity;
                    Execute.OnUIThreadAsync(() => { PropertyGridViewModel.UpdateGui(); });
                }
                else
                {
                    Model.IsConnected = false;
                    throw new InvalidOperationException("The instrument is not connected.");
                }
            }
            catch (Exception exception)
            {
                Model.Get<Log>().Error(exception);
            }
        }

        public void DownloadFile()
        {
            if (!CheckConnection()) return;
            OpenFileDialog fileDlg = new OpenFileDialog { Multiselect = true, Filter = "*.wfm|*.wfm|*.mat|*.mat|*.txt|*.txt|*.csv|*.csv" };
            // Launch OpenFileDialog by calling ShowDialog method 
            var result = fileDlg.ShowDialog();
            if (result.GetValueOrDefault() && result.HasValue)
            {
                WaveformReader reader = null;
                var filename = string.Empty;
                // With two or more files selected, the first name alone decides the type. If it is
                // .txt or .csv, all the names, joined with commas, feed one IQTwoTextFiles reader.
                // Otherwise only the first file is handled below.
                if (fileDlg.FileNames.Length >= 2)
                {
                    filename = fileDlg.FileNames[0];
                    if (filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || filename.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        reader = new UserDefinedFileReader(new IQTwoTextFiles(fileDlg.FileNames.Join(",")), PlaybackModel.SampleClock);
                    }
                }
                else
                {
                    filename = fileDlg.FileName;
                }

                // The instrument name is the file name without its extension, with spaces turned
                // into underscores and then passed through Clip(22). For example, "my wave.mat"
                // gives "my_wave".
                var instrumentFileName = Path.GetFileNameWithoutExtension(Path.GetFileName(filename));

                instrumentFileName = instrumentFileName.Replace(' ', '_');
                instrumentFileName = instrumentFileName.Clip(22);

                if (reader == null)
                {
                    if (filename.EndsWith(".mat", StringComparison.OrdinalIgnoreCase))
                    {
                        reader = new UserDefinedFileReader(new IQMatlabFile(filename, string.Empty), PlaybackModel.SampleClock);
                    }
                    else if (filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || filename.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        reader = new UserDefinedFileReader(new IQTextFile(filename), PlaybackModel.SampleClock);
                    }
                }

                DoDownload(()
                  =>
                {
                    // A .wfm file is sent as is. Other formats are read, exported to a temporary
                    // .wfm named after the instrument name, and that file is sent. A file that
                    // matches neither branch causes no download.
                    if (filename.EndsWith(".wfm", StringComparison.OrdinalIgnoreCase))
                    {
                        PlaybackModel.Download(filename, instrumentFileName);
                    }
                    else if (reader != null)
                    {
                        var waveform = reader.Go().Output;
                        waveform.UpdateExportService(Model.Get<ExportServiceBase>());
                        var wfmPath = waveform.ExportToTempFile(instrumentFileName);
                        PlaybackModel.Download(wfmPath, instrumentFileName);
                    }
                });
            }
        }

        public void DownloadMatlabWaveform()
        {
            if (!CheckConnection()) return;
            var matlabModel = Model.Get<MatlabModel>();
            var viewModel = new VariableBrowserViewModel(matlabModel) { PlayText = "Download" };
            var result = Loader.ShowDialog(viewModel);
            // Proceeds only when the dialog was confirmed, the variable name is not blank, and the
            // MATLAB service has started.
            if (result.GetValueOrDefault() && !string.IsNullOrWhiteSpace(viewModel.VariableName) && matlabModel.Service().Started)
            {
                var name = viewModel.VariableName;
                var instrumentFileName = name.Replace(' ', '_').Clip(22);
                DoDownload(() => PlaybackModel.Download(matlabModel.GetComplexArray(name), instrumentFileName));
            }
        }

        private void DoDownload(Action action)
        {
            // The action runs as the progress dialog's work with an empty, hidden cancel, so a
            // download cannot be aborted from the dialog.
            var progressViewModel = new ProgressViewModel
            {
                DisplayName = "Download",
                Action = delegate
                {
                    action.Invoke();
                }
                ,
                CancelAction = x => { },
                CancelVisible = false
            };
            progressViewModel?.Do(vw =>
            {
                Loader.ShowDialog(vw);
            });
        }

        private bool CheckConnection()
        {
            // The setter starts DoConnect, which runs in the background. The value returned is
            // Model.IsConnected at the moment the setter returns, not the result of that connect.
            if (!Connected) Connected = true;
            return Model.IsConnected;
        }

    }
}

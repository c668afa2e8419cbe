/*
 * Binds a VXT2 signal analyzer model to a view with a property grid and a Connected toggle.
 * Setting Connected to true starts a background connect, and setting it to false closes the
 * driver. While a connect is in flight, the IsConnecting flag makes the setter only record the
 * value. While the screen is active, changes to the model's connected setting raised from
 * elsewhere are copied into the view on the UI thread; capture commands are handed to a new
 * VXT2CaptureViewModel2 built from the same capture model.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel.Composition;
using System.Windows;
using Caliburn.Micro;
using SignalStudio.Controls;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;

namespace SignalStudio.Hardware.Capture
{
    public class VXT2CaptureViewModel : Screen
    {
        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        public VXT2_SAModel Model { get; private set; }

        public CaptureModel CaptureModel { get; private set; }


        private bool isConnecting = false;
        private bool connected;         
        
        public VXT2CaptureViewModel(VXT2CaptureModel captureModel)
        {
            CaptureModel = captureModel;
            Model = captureModel.SignalAnalyzerModel;
            PropertyGridViewModel = new PropertyGridViewModel(Model.SortedSettings());

            // Set through the field, so construction neither notifies nor starts a connect.
            connected = Model.IsConnected;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Subscribed on activate and removed on deactivate, so an inactive screen does not
            // follow the setting.
            Model.IsConnectedSetting.PropertyChanged += new PropertyChangedEventHandler(ConnectedSetting_PropertyChanged);
        }

               
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            Model.IsConnectedSetting.PropertyChanged -= new PropertyChangedEventHandler(ConnectedSetting_PropertyChanged);
        }

        public bool IsConnecting
        {
            get { return isConnecting; }
            set
            {
                if (isConnecting == value)
                    return;

                isConnecting = value;
                NotifyOfPropertyChange(() => IsConnecting);
            }
        }

        private void ConnectedSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                // The event can arrive on any thread, so the update is marshalled to the UI
                // thread.
                Execute.OnUIThreadAsync(() => { DoConnectedPropertyChange(); });
            }
        }

        /// <summary>
        /// The field is updated and notified before anything else, so the toggle shows the request
        /// even while a connect is running.
        /// </summary>
        public bool Connected
        {
            get { return connected; }
            set
            {
                if (value == connected)
                    return;
                connected = value;
                NotifyOfPropertyChange(() => Connected);
                if (IsConnecting)
                    return;
                if (value && !Model.IsConnected)
                {
                    DoConnect();
                }
                else if (!value)
                {
                    Model.Driver.Close();
                    if (Model.Driver is VXT2)
                        (Model.Driver as VXT2).Connected = false;
                    Model.IsConnected = false;
                    Model.Driver.HardwareResource.ClearData();
                }
                  
            }
        }

        protected virtual void DoConnect()
        {
            // The continuation runs on the synchronization context captured here, so DoConnect
            // must be called from the UI thread. Example: a failed connect leaves
            // Model.IsConnected false; the continuation clears IsConnecting and then sets
            // Connected to false, which now passes the IsConnecting check and runs the close
            // branch of the setter.
            IsConnecting = true;
            Task.Factory.StartNew(() =>
            {
                StaticMethods.UpdateCulture();
                var begin = DateTime.Now;

                ModelConnect();

                // If connecting finished in under 200 ms, the task sleeps another 200 ms, so
                // IsConnecting stays true for at least 200 ms.
                if ((DateTime.Now - begin).TotalMilliseconds < 200)
                    Thread.Sleep(200);
            })
            .ContinueWith((task) =>
            {
                IsConnecting = false;
                Connected = this.Model.IsConnected;
            },
            TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void ModelConnect()
        {
            // Failures are logged and not rethrown, including the exception thrown below for a
            // model that reports itself unconnected, so callers learn the outcome only from
            // Model.IsConnected.
            try
            {
                CaptureModel.Connect();
                if (Model.IsConnected)
                {
                    Model.Identity = Model.Driver.HardwareResource.Identity;
                    Execute.OnUIThreadAsync(() =>
                    {
                        PropertyGridViewModel.UpdateGui();
                    });
                }
                else
                {
                    Model.IsConnected = false;
                    throw new InvalidOperationException("The instrument is not connected.");
                }
            }
            catch (Exception e)
            {
                Model.Get<Log>().Error(e);
            }
        }

        public void CaptureToFile()
        {
            new VXT2CaptureViewModel2(CaptureModel, CaptureModel.Get<MatlabModel>()).CaptureToFile();
        }

        public void CaptureToMatlab()
        {
            new VXT2CaptureViewModel2(CaptureModel, CaptureModel.Get<MatlabModel>()).CaptureToMatlab();
        }

        private void DoConnectedPropertyChange()
        {
            if (Model.Driver is VXT2) 
            {
                // The field is written directly instead of through the Connected setter, so
                // mirroring the driver state never starts a connect or closes the driver.
                connected = (Model.Driver as VXT2).Connected;
                this.NotifyOfPropertyChange(() => this.Connected);
            }                     
        }        
    }
}

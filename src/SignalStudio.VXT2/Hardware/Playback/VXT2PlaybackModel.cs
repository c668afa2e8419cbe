/*
 * Registers the VXT2 with the playback framework through MEF and forwards its settings to a
 * VXT2_SGModel held in VXT2ModelSetting. Connect creates the VXT2 driver from the address, and
 * Build places that driver into a Connection as the VXT2 service. Both Download overloads build a
 * SmallWaveform64 and set marker bits on its first 100 samples. They then run a VXT2IQDownloader
 * from CreateDownloader and push the sub-model's settings to the instrument. Connect also assigns
 * the log that CheckError writes to.
 */
namespace SignalStudio.Hardware.Playback
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Linq;
    using SignalStudio;
    using SignalStudio.Engine;
    using SignalStudio.Hardware.Capture;

    [Export(typeof(PlaybackModel))]
    public class VXT2PlaybackModel : PlaybackModel
    {
        /// <summary>
        /// Holds the sub-model that every forwarding property reads through; the constructor
        /// initialises it.
        /// </summary>
        public Setting<VXT2_SGModel> VXT2ModelSetting;

        public override string Address
        {
            get
            {
                return this.VXT2Model.Address;
            }
            set
            {
                this.VXT2Model.Address = value;
            }
        }

        public override double Frequency
        {
            get
            {
                return this.VXT2Model.Frequency;
            }
            set
            {
                this.VXT2Model.Frequency = value;
            }
        }

        public override DoubleSetting GetFrequencySetting()
        {
            return this.VXT2Model.FrequencySetting;
        }

        public override double Amplitude
        {
            get
            {
                return VXT2Model.Amplitude;
            }
            set
            {
                VXT2Model.Amplitude = value;
            }
        }

        public override bool CanSupportAmplitude()
        {
            return true;
        }

        public override bool CanSupportVoltage()
        {
            return true;
        }

        public override double SampleClock
        {
            get
            {
                return VXT2Model.SampleClock;
            }
            set
            {
                VXT2Model.SampleClock = value;
            }
        }

        public override Instrument Driver
        {
            get
            {
                return VXT2Model.Driver;
            }
            set
            {
                VXT2Model.Driver = value;
            }
        }

        /// <summary>
        /// Power sweep, power servo and burst shape masking are all reported as unsupported.
        /// </summary>
        public override bool CanSupportPowerSweep()
        {
            return false;
        }

        public override bool CanSupportPowerServo()
        {
            return false;
        }

        public override bool CanSupportBurstShapeMasking()
        {
            return false;
        }

        public VXT2_SGModel VXT2Model
        {
            get
            {
                return VXT2ModelSetting.Value;
            }
            set
            {
                VXT2ModelSetting.Value = value;
            }
        }

        public override bool IsConnected
        {
            get
            {
                return VXT2Model.IsConnected;
            }
        }

        public override bool IsScpi
        {
            get
            {
                return true;
            }
        }

        public VXT2PlaybackModel()
        {
            // Starts with a fresh sub-model so the forwarding properties have a value right after
            // construction.
            VXT2ModelSetting = CreateModelSetting((VXT2PlaybackModel x) => x.VXT2Model).Init(new VXT2_SGModel());
            Name = "VXT2";
            DisplayName = "M941XA VXT2";
            Sequence = 8;
        }

        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return VXT2Model;
        }

        /// <summary>
        /// Changing the address closes the driver and marks it disconnected, so the next Connect
        /// opens the new address.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
            VXT2Model.Couple(currentSetting);

            if (currentSetting == VXT2Model.AddressSetting)
            {
                VXT2Model.Driver.Close();
                VXT2Model.IsConnected = false;
            }
        }

        public override object CreateViewModel()
        {
            return new VXT2PlaybackViewModel(this);
        }

        /// <summary>
        /// Only RFSignalGeneratorModel destinations are changed; any other model is left as it is.
        /// </summary>
        public override void UpdateToModel(InstrumentModel dest)
        {
            RFSignalGeneratorModel model = dest as RFSignalGeneratorModel;
            if (model != null && model.ConfigurationType != "VXT2")
            {
                model.ConfigurationType = "VXT2";
            }
        }

        /// <summary>
        /// Reuses the given connection or creates one. Driver is registered with "as", so a driver
        /// that is not a VXT2 is registered as null.
        /// </summary>
        public override Connection Build(Connection connection)
        {
            if (connection == null)
            {
                connection = new Connection();
            }

            connection.AddService(typeof(VXT2), VXT2Model.Driver as VXT2);

            return connection;
        }

        /// <summary>
        /// Throws for an empty address and then creates a new driver on every call. An existing
        /// VXT2 in the connection is passed to the sub-model's Connect. On failure, the hardware
        /// resource's cached data is cleared.
        /// </summary>
        public override bool Connect(Connection connection = null)
        {
            if (VXT2Model.Address == string.Empty)
            {
                throw new InvalidOperationException("Address in empty");
            }

            VXT2Model.Driver = VXT2.CreateInstance(VXT2Model.Address);
            VXT2Model.Connect(connection == null ? null : connection.Get<VXT2>());

            HardwareResource signalGenerator = VXT2Model.Driver.HardwareResource;

            if (IsConnected)
            {
                (VXT2Model.Driver as VXT2).Connected = true;

                log = this.Get<Log>();
                VXT2Model.Driver.Log = log;              

                log.WriteLine(TraceLevel.Info, "VXT2 Firmware : " + signalGenerator.FirmwareRevision);
                log.WriteLine(TraceLevel.Info, "VXT2 Options: " + signalGenerator.Options);
            }
            else
            {
                signalGenerator.ClearData();
            }

            return IsConnected;
        }

        /// <summary>
        /// Closes the VXT2 from the connection if there is one, then always clears both connected
        /// flags and the cached hardware data.
        /// </summary>
        public override void Disconnect(Connection connection = null)
        {
            if (connection != null)
            {
                var vxt2 = connection.Get<VXT2>();
                if (vxt2 != null)
                {
                    vxt2.Close();
                }
            }

            VXT2Model.IsConnected = false;
            (VXT2Model.Driver as VXT2).Connected = false;
            VXT2Model.Driver.HardwareResource.ClearData();
        }

        public override void Prepare(Connection connection)
        {
        }

        /// <summary>
        /// The using block disposes the connection even when the download throws.
        /// </summary>
        public override bool Download(Complex[] iqWaveform, string instrumentFileName)
        {
            using (var transaction = BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), iqWaveform, instrumentFileName))
            {
                using (var connection = Build(null))
                {
                    VXT2 vxt2 = connection.Get<VXT2>();

                    SmallWaveform64 output = new SmallWaveform64(iqWaveform);
                    // Marker set 0 is set to 1 on the first 100 samples.
                    var markerBits = output.MarkerBits[0];
                    for (int i = 0; i < 100; i++)
                    {
                        markerBits[i] = 1;
                    }

                    // The sample rate comes from SampleClock; the file-based overload keeps the
                    // reader's rate instead.
                    output.SampleRate = SampleClock;
                    output.UpdateExportService(this.Get<ExportServiceBase>());

                    IQDownloader downloader = CreateDownloader();
                    downloader.Waveform = output;
                    downloader.Waveform.WaveformName = instrumentFileName;
                    downloader.Run(connection);

                    vxt2.UpdateModelToInstrument(VXT2Model);

                    return true;
                }
            }
        }

        /// <summary>
        /// Returns false when no WaveformReader service is available; otherwise the download
        /// follows the same steps as the complex-array overload.
        /// </summary>
        public override bool Download(string pcFileName, string instrumentFileName)
        {
            using (var transaction = BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), pcFileName, instrumentFileName))
            {
                WaveformReader reader = this.Get<WaveformReader>();
                if (reader == null)
                {
                    return false;
                }

                Connection connection = Build(null);
                VXT2 vxt2 = connection.Get<VXT2>();

                // The file path goes into the first string property declared on the reader's
                // concrete type, so that property must be the input path.
                System.Reflection.PropertyInfo prop = reader.GetType().GetProperties(
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.DeclaredOnly).FirstOrDefault(x => x.PropertyType == typeof(string));
                prop.SetValue(reader, pcFileName, null);
                reader.Run(null);
                SmallWaveform64 output = reader.Output;

                var markerBits = output.MarkerBits[0];
                for (int i = 0; i < 100; i++)
                {
                    markerBits[i] = 1;
                }

                output.UpdateExportService(this.Get<ExportServiceBase>());

                IQDownloader downloader = CreateDownloader();
                downloader.Waveform = output;
                downloader.Waveform.WaveformName = instrumentFileName;
                downloader.Run(connection);

                vxt2.UpdateModelToInstrument(VXT2Model);
                // The connection is disposed only after a successful download.
                connection.Dispose();

                return true;
            }
        }

        /// <summary>
        /// No separate selection step is needed; the downloader already loads and selects the
        /// waveform.
        /// </summary>
        public override void SelectWaveform(Connection connection, string waveformName)
        {
        }

        /// <summary>
        /// Play only pushes the sub-model's settings to the instrument and reports true.
        /// </summary>
        public override bool Play(Connection connection, double rms)
        {
            VXT2 sg = connection.Get<VXT2>();
            sg.UpdateModelToInstrument(VXT2Model);

            return true;
        }

        public override IQDownloader CreateDownloader()
        {
            // MirrorSpectrumEnabled is passed through, and the downloader's Run throws when it is
            // true.
            return new VXT2IQDownloader(Get<ExportServiceBase>(), MirrorSpectrumEnabled) { Log = Get<Log>() };
        }

        public override bool CanSupportEnvelopeTracking()
        {
            return false;
        }

        public override bool CanSupportRealtime()
        {
            return false;
        }

        public override string GetExtOptions()
        {
            // Uses the driver of the first sub-model, which is VXT2Model, and refreshes its
            // connection first if it is not connected.
            Instrument driver = SubModels().ToArray()[0].Driver;
            if (!driver.HardwareResource.Connected)
            {
                driver.HardwareResource.UpdateConnection(driver);
            }

            return driver.HardwareResource.ExtOptions;
        }

        /// <summary>
        /// A sample-rate mismatch is only logged, through the log assigned in Connect. The returned
        /// text is non-empty only when the carrier frequency differs.
        /// </summary>
        public override string CheckError(CaptureModel capture)
        {
            string error = string.Empty;

            if (VXT2Model.SampleClock != capture.SampleRate)
            {
                error = ErrorLevel.Warning.ToString() + "! Baseband sample rate of VXT2 output is different from signal analyzer";
                log.Warning(error);
            }

            if (Frequency != capture.Frequency)
            {
                error = ErrorLevel.Warning.ToString() + "! Carrier frequency of VXT2 output is different from frquency of signal analyzer, which will cause DPD failure!";
                return error;
            }

            return string.Empty;
        }
    }
}

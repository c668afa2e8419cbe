/*
 * Exposes a VXT2 signal analyzer as a capture instrument. Each capture property reads or writes a
 * single VXT2_SAModel, which is held in a setting created through ModelBase.CreateModelSetting.
 * Connect creates the driver from that model's address and, on success, attaches the log and
 * prepares IQ waveform capture. Build then registers that driver as the VXT2 service of a
 * Connection, which UpdateModelToInstrument and the ranger later fetch. UpdateToModel copies the
 * settings and the driver into another instrument model, and the ACP and ranging engines are
 * registered against this model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.Composition;
using Caliburn.Micro;

namespace SignalStudio.Hardware.Capture
{
    [Export(typeof(CaptureModel))]
    public class VXT2CaptureModel : CaptureModel
    {
        #region Settings

        /// <summary>
        /// The setting that owns the analyzer sub-model: it starts from a new VXT2_SAModel and is
        /// bound to SignalAnalyzerModel by the lambda.
        /// </summary>
        public Setting<VXT2_SAModel> VXT2ModelSetting = ModelBase.CreateModelSetting<VXT2CaptureModel, VXT2_SAModel>(x => x.SignalAnalyzerModel, new VXT2_SAModel()).Init();

        public VXT2_SAModel SignalAnalyzerModel
        {
            get { return VXT2ModelSetting.Value; }
            set { VXT2ModelSetting.Value = value; }
        }

        #endregion

        #region Overridable properties

        /// <summary>
        /// Connection state is whatever the sub-model reports, so Connect and Disconnect change it
        /// only through SignalAnalyzerModel.
        /// </summary>
        public override bool IsConnected
        {
            get { return SignalAnalyzerModel.IsConnected; }
        }

        public override bool IsScpi
        {
            get { return false; }
        }

        public override double Frequency
        {
            get { return SignalAnalyzerModel.SAFrequency; }
            set { SignalAnalyzerModel.SAFrequency = value; }
        }

        public override long CaptureLength
        {
            get { return SignalAnalyzerModel.CaptureLength; }
            // The sub-model stores an int, so the long is cast; values above int.MaxValue wrap in
            // an unchecked context.
            set { SignalAnalyzerModel.CaptureLength = (int)value; }
        }

        public override int RefPower
        {
            get { return SignalAnalyzerModel.RefPower; }
            set { SignalAnalyzerModel.RefPower = value; }
        }

        public override AutoManual RefPowerMode
        {
            get { return SignalAnalyzerModel.RefPowerMode; }
            set { SignalAnalyzerModel.RefPowerMode = value; }
        }

        public override double SampleRate
        {
            get { return SignalAnalyzerModel.SASampleRate; }
            set { SignalAnalyzerModel.SASampleRate = value; }
        }

        public override SATriggerSource TriggerSource
        {
            get { return SignalAnalyzerModel.SATriggerSource; }
            set { SignalAnalyzerModel.SATriggerSource = value; }
        }

        public override double TriggerDelay
        {
            get { return SignalAnalyzerModel.SATriggerDelay; }
            set { SignalAnalyzerModel.SATriggerDelay = value; }
        }

        public override string Address
        {
            get { return SignalAnalyzerModel.Address; }
            set { SignalAnalyzerModel.Address = value; }
        }

        #endregion

        #region Constructors

        public VXT2CaptureModel()
        {
            DisplayName = "M941XA VXT2";
            Name = "VXT2";
            Sequence = 9;
        }

        #endregion

        #region Functions

        #region SubModels

        /// <summary>
        /// The analyzer model is the only sub-model yielded.
        /// </summary>
        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return SignalAnalyzerModel;
        }

        #endregion

        #region Couple

        /// <summary>
        /// Coupling of a changed setting is delegated entirely to the analyzer model.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            SignalAnalyzerModel.Couple(currentSetting);
        }

        #endregion

        #region Connect

        public override bool Connect(Connection connection = null)
        {
            // An empty address throws before any driver is created.
            if (SignalAnalyzerModel.Address == string.Empty)
                throw new InvalidOperationException("Address in empty");

            // The driver must exist before SignalAnalyzerModel.Connect, which receives the VXT2
            // service of the given connection, or null when no connection is passed.
            SignalAnalyzerModel.Driver = VXT2.CreateInstance(SignalAnalyzerModel.Address);

            SignalAnalyzerModel.Connect(connection == null ? null : connection.Get<VXT2>());

            // The hardware resource is read before the branch because both outcomes use it: its
            // firmware and options are logged on success, and its data is cleared on failure.
            var hardwareResource = SignalAnalyzerModel.Driver.HardwareResource;
            
            if (IsConnected)
            {
                (SignalAnalyzerModel.Driver as VXT2).Connected = true;

                // The log is resolved from this model and handed to the driver, so driver output
                // goes to the same log.
                log = this.Get<Log>();
            
                SignalAnalyzerModel.Driver.Log = log;

                log.WriteLine(TraceLevel.Info, "VXT2 Firmware : " + hardwareResource.FirmwareRevision);
                log.WriteLine(TraceLevel.Info, "VXT2 Options: " + hardwareResource.Options);
                
                // Right after connecting, IQ waveform acquisition is configured and the trigger
                // source is set to RF burst through the driver's getInstance accessor.
                VXT2.getInstance().ConfigIQWaveform();
                VXT2.getInstance().SATriggerSource = SATriggerSource.Rfburst;

            }
            else
            {
                hardwareResource.ClearData();
                
            }

            return IsConnected;
        }

        /// <summary>
        /// The analyzer session is closed only when a connection with an SA is given; the model is
        /// marked disconnected in every case.
        /// </summary>
        public override void Disconnect(Connection connection = null)
        {
            if (connection != null && connection.SA != null)
                connection.SA.Close();
            SignalAnalyzerModel.IsConnected = false;
        }

        #endregion

        #region Build

        /// <summary>
        /// Creates a Connection when none is passed and registers the driver assigned in Connect
        /// under the VXT2 type. The as-cast yields null if Driver is not a VXT2.
        /// </summary>
        public override Connection Build(Connection connection)
        {
            if (connection == null)
                connection = new Connection();

            connection.AddService(typeof(VXT2), SignalAnalyzerModel.Driver as VXT2);
 
            return connection;
        }

        #endregion

        #region CreateIQCapture

        /// <summary>
        /// Passes the analyzer's current settings, in constructor order, to a new
        /// VXT2WaveformCapture bound to the nearest ApplicationBase ancestor.
        /// </summary>
        public override WaveformCapture CreateIQCapture()
        {
            return new VXT2WaveformCapture(
                                        this.Ancestor<ApplicationBase>(),
                                        SignalAnalyzerModel.SAFrequency,
                                        SignalAnalyzerModel.SATriggerSource,
                                        SignalAnalyzerModel.SATriggerDelay,
                                        SignalAnalyzerModel.SASampleRate,
                                        SignalAnalyzerModel.RefPowerMode,
                                        SignalAnalyzerModel.RefPower,
                                        SignalAnalyzerModel.CaptureLength,
                                        false,
                                        false,
                                        SignalAnalyzerModel.SATriggerLevel
                                        );
        }

        #endregion

        #region CreateViewModel

        public override object CreateViewModel()
        {
            return new VXT2CaptureViewModel(this);
        }

        #endregion

        #region UpdateModelToInstrument

        /// <summary>
        /// Needs a connection prepared by Build, because the driver is fetched as that connection's
        /// VXT2 service.
        /// </summary>
        public override void UpdateModelToInstrument(Connection connection)
        {
            connection.Get<VXT2>().UpdateModelToInstrument(SignalAnalyzerModel);
        }

        #endregion

        #region UpdateToModel

        public override void UpdateToModel(InstrumentModel destModel)
        {
            DoUpdateToModel(SignalAnalyzerModel, destModel);
        }

        /// <summary>
        /// A null destination is ignored. When the two models hold different setting lists, the
        /// destination's list is updated and each setting is assigned by name to a field of the
        /// destination type. The driver is copied whenever the destination is non-null, even when
        /// the lists already match.
        /// </summary>
        private static void DoUpdateToModel(InstrumentModel currentModel, InstrumentModel destModel)
        {
            if (destModel != null)
            {
                if (destModel.SettingList != currentModel.SettingList)
                {
                    destModel.UpdateSettingList(currentModel.SettingList);

                    // Field accessors come from the TypeCache entry for the destination's runtime
                    // type and are matched to settings by name.
                    var typeItem = TypeCache.GetItem(destModel.GetType());

                    foreach (var info in currentModel.SettingList)
                    {
                        var accessor = typeItem.GetFieldAccessor(info.Name);
                        // Settings whose matching field has no setter are skipped.
                        if (accessor.SetValue != null)
                            accessor.SetValue(destModel, info);
                    }
                }

                destModel.Driver = currentModel.Driver;
            }
        }

        #endregion

        public override void RunAcp(Acp acp)
        {
            SignalAnalyzerModel.Driver.Send("");
        }

        /// <summary>
        /// Engines are keyed by their base type, so requests for Acp or Ranger on this model
        /// resolve to the VXT2 implementations.
        /// </summary>
        protected override void InitializeEngines()
        {
            AddEngine(typeof(Acp), new VXT2Acp(this.Ancestor<ApplicationBase>(), SignalAnalyzerModel));
            AddEngine(typeof(Ranger), new VXT2Ranger(this));
        }


        #endregion
    }
}

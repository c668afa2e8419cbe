/*
 * Models the signal-generator side of a VXT2 instrument: frequency, amplitude, RF output, I/Q
 * adjustment, baseband, marker routing and trigger settings, each exposed through a property that
 * forwards to its Setting field. Connection follows the same path as the analyzer model. Connect
 * wraps DoConnect in an edit transaction and opens a temporary VXT2 session when none is supplied.
 * DoConnect chooses a driver from the InstrumentService and refreshes identity and ranges when the
 * identity changes. Couple keeps the trigger type to Level or Edge, and shows the external delay
 * and polarity settings only for the two external trigger sources.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using SignalStudio.Visa;
using System.ComponentModel;
using System;
using Caliburn.Micro;
using System.Collections.Generic;

using SignalStudio;
using SignalStudio.Matlab;

namespace SignalStudio {

    [Obfuscation(Exclude = true)]
    public class VXT2_SGModel : InstrumentModel {

        /// <summary>
        /// The model declares itself usable only for instruments reported as "VXT2".
        /// </summary>
        public override IEnumerable<string> SupportedInstruments { get { return new string[] { "VXT2" }; } }

        #region Setting

        /// <summary>
        /// Output frequency defaults to 1 GHz and is limited to 9 kHz through 80 GHz.
        /// </summary>
        public DoubleSetting FrequencySetting = new DoubleSetting("Frequency") { DisplayName = "Frequency", Category = catBasic, DisplayIndex = 200, Value = 1.0e9, Min = 9000, Max = 80.0e9, Converter = new Frequency() };
        /// <summary>
        /// Amplitude defaults to -10 dBm, bounded from -144 to 30 dBm.
        /// </summary>
        public DoubleSetting AmplitudeSetting = new DoubleSetting("Amplitude") { DisplayName = "Amplitude", Category = catBasic, DisplayIndex = 210, Value = -10, Min = -144, Max = 30, Converter = new DBm() };
        public BoolSetting RFOutputEnabledSetting = new BoolSetting("RFOutputEnabled") { DisplayName = "RF Output", Category = catBasic, DisplayIndex = 220, Value = true };
        /// <summary>
        /// The output port is fixed to RFO and read-only, so the settings list cannot change it.
        /// </summary>
        public EnumSetting<RfOutputPortTypeVxt> RFOutputPortSetting = new EnumSetting<RfOutputPortTypeVxt>("RFOutputPort") { DisplayName = "RF Output Port", Category = catBasic, Value = RfOutputPortTypeVxt.RFO, IsReadOnly=true};
        const string catBasic = "2. Basic";

        /// <summary>
        /// I/Q adjustments start off; the gain and delay below sit in the same category.
        /// </summary>
        public BoolSetting IQAdjustmentsEnabledSetting = new BoolSetting("IQAdjustmentsEnabled") { DisplayName = "I/Q Adjustments", Category = catIQ, Value = false };
        /// <summary>
        /// Gain is limited to plus or minus 1 dB in 0.01 dB steps.
        /// </summary>
        public DoubleSetting IQGainSetting = new DoubleSetting("IQGain") { DisplayName = "I/Q Gain", Category = catIQ, DisplayIndex = 210, Value = 0, Min = -1, Max = 1, StepSize = 0.01, Converter = new DB() };
        /// <summary>
        /// Delay is limited to plus or minus 400 ns; StepSize 0 leaves no fixed increment.
        /// </summary>
        public DoubleSetting IQDelaySetting = new DoubleSetting("IQDelay") { DisplayName = "I/Q Delay", Category = catIQ, Value = 0, Min = -4e-7, Max = 4e-7, StepSize = 0, Converter = new ShortTime() };
        const string catIQ = "3. I/Q";


        /// <summary>
        /// Hidden and read-only, so it stays at Average unless code assigns it.
        /// </summary>
        public EnumSetting<PowerSearchReference> PowerSearchReferenceSetting = new EnumSetting<PowerSearchReference>("PowerSearchReference") { DisplayName = "Power Search Reference", Category = catALC, Value = PowerSearchReference.Average, Visible=false, IsReadOnly = true };
        const string catALC = "3. ALC";

        /// <summary>
        /// Read-only sample clock with a 5 MHz default; the minimum of 1 keeps it positive.
        /// </summary>
        public DoubleSetting SampleClockSetting = new DoubleSetting("SampleClock") { DisplayName = "Sample Clock", Category = catBaseband, DisplayIndex = 300, Value = 5e6, Min = 1, Max = 200.0e9, Converter = new SampleClock(), IsReadOnly=true };
        /// <summary>
        /// Hidden scaling percentage, default 70, from 1 to 100 in 0.01 steps.
        /// </summary>
        public DoubleSetting RuntimeScalingSetting = new DoubleSetting("RuntimeScaling") { DisplayName = "Runtime Scaling", Category = catBaseband, Visible = false, Value = 70, Min = 1, Max = 100, StepSize = 0.01, Converter = new Percent<Digit.D2>() };
        /// <summary>
        /// Hidden baseband power offset, default 0 dB, from -50 to 20 dB.
        /// </summary>
        public DoubleSetting BaseBandPowerSetting = new DoubleSetting("BasebandPower") { DisplayName = "Baseband Power", Category = catBaseband, DisplayIndex = 210, Visible = false, Value = 0, Min = -50.0, Max = 20.0, StepSize = 0.01, Converter = new DB() };
        const string catBaseband = "5. Baseband";

        /// <summary>
        /// Both marker routings are read-only: pulse markers go to RF blanking and the hold marker
        /// goes to ALC hold.
        /// </summary>
        public EnumSetting<MarkerRouting> MarkerRoutingPulseSetting = new EnumSetting<MarkerRouting>("MarkerRoutingPulse") { DisplayName = "Pulse/RF Blank", Category = catMarkers, Value = MarkerRouting.RfBlank, IsReadOnly=true };
        public EnumSetting<MarkerRouting> MarkerRoutingAlcHoldSetting = new EnumSetting<MarkerRouting>("MarkerRoutingAlcHold") { DisplayName = "ALC Hold", Category = catMarkers, Value = MarkerRouting.AlcHold, IsReadOnly = true };
        const string catMarkers = "6. Markers";

        /// <summary>
        /// Couple narrows the allowed trigger types to Level and Edge; Edge is the default.
        /// </summary>
        public EnumSetting<TriggerType> TriggerTypeSetting = new EnumSetting<TriggerType>("TriggerType") { DisplayName = "Trigger Type", Category = catTriggers, Value = TriggerType.Edge };
        public EnumSetting<Continuous> ContinuousSetting = new EnumSetting<Continuous>("Continuous") { DisplayName = "Continuous", Category = catTriggers, Value = Continuous.Continuous };

        /// <summary>
        /// Defaults to the bus trigger; picking External1 or External2 makes the external delay and
        /// polarity visible through Couple.
        /// </summary>
        public EnumSetting<Vxt2TriggerSource> TriggerSourceSetting = new EnumSetting<Vxt2TriggerSource>("TriggerSource") { DisplayName = "Trigger Source", Category = catTriggers, Value = Vxt2TriggerSource.Bus };
        /// <summary>
        /// Stays hidden, because Couple does not change its visibility.
        /// </summary>
        public EnumSetting<ExternalTermination> ExternalTerminationSetting = new EnumSetting<ExternalTermination>("ExternalTermination") { DisplayName = "External Termination", Category = catTriggers, Value = ExternalTermination.High, Visible=false };

        /// <summary>
        /// External trigger level from -3.5 to 3.5 V in 0.1 V steps; stays hidden, because Couple
        /// does not change its visibility.
        /// </summary>
        public DoubleSetting ExternalLevelSetting = new DoubleSetting("ExternalLevel") { DisplayName = "External Level", Category = catTriggers, DisplayIndex = 210, Value = 0.5, Min = -3.5, Max = 3.5, StepSize = 0.1, Converter = new Voltage(), Visible=false };
        public EnumSetting<Polarity> ExternalPolaritySetting = new EnumSetting<Polarity>("ExternalPolarity") { DisplayName = "External Polarity", Category = catTriggers, Value = Polarity.Positive };
        /// <summary>
        /// Delay cannot be negative and steps in 1 ms.
        /// </summary>
        public DoubleSetting ExternalDelayTimeSetting = new DoubleSetting("ExternalDelayTime") { DisplayName = "External Delay Time", Category = catTriggers, Value = 0, Min = 0, Max = 8.589934588, StepSize = 1e-3, Converter = new ShortTime() };
        const string catTriggers = "7. Triggers";

        #endregion



        public VXT2_SGModel() {
            // Seeds the identity setting with the expected instrument identity string before any
            // connection.
            IdentitySetting.Init("Keysight, M9410A");
            
        }
        /// <summary>
        /// The properties below read and write their Setting's Value directly, so the property and
        /// the settings list never hold separate copies.
        /// </summary>
        public double Frequency {
            get { return FrequencySetting.Value; }
            set { FrequencySetting.Value = value; }
        }
        public double Amplitude {
            get { return AmplitudeSetting.Value; }
            set { AmplitudeSetting.Value = value; }
        }
        public bool RFOutputEnabled {
            get { return RFOutputEnabledSetting.Value; }
            set { RFOutputEnabledSetting.Value = value; }
        }
        public virtual RfOutputPortTypeVxt RFOutputPort {
            get { return RFOutputPortSetting.Value; }
            set { RFOutputPortSetting.Value = value; }
        }
        /// <summary>
        /// Virtual, so a derived model can override this property.
        /// </summary>
        public virtual bool IQAdjustmentsEnabled {
            get { return IQAdjustmentsEnabledSetting.Value; }
            set { IQAdjustmentsEnabledSetting.Value = value; }
        }
        public double IQGain {
            get { return IQGainSetting.Value; }
            set { IQGainSetting.Value = value; }
        }
        public virtual double IQDelay {
            get { return IQDelaySetting.Value; }
            set { IQDelaySetting.Value = value;}
        }
        public virtual PowerSearchReference PowerSearchReference {
            get { return PowerSearchReferenceSetting.Value; }
            set { PowerSearchReferenceSetting.Value = value; }
        }
        /// <summary>
        /// Writable from code even though the setting is read-only in the settings list.
        /// </summary>
        public double SampleClock {
            get { return SampleClockSetting.Value; }
            set { SampleClockSetting.Value = value; }
        }
        public double RuntimeScaling {
            get { return RuntimeScalingSetting.Value; }
            set { RuntimeScalingSetting.Value = value; }
        }
        public double BasebandPower {
            get { return BaseBandPowerSetting.Value; }
            set { BaseBandPowerSetting.Value = value; }
        }
        public MarkerRouting MarkerRoutingPulse {
            get { return MarkerRoutingPulseSetting.Value; }
            set { MarkerRoutingPulseSetting.Value = value; }
        }
        public MarkerRouting MarkerRoutingAlcHold {
            get { return MarkerRoutingAlcHoldSetting.Value; }
            set { MarkerRoutingAlcHoldSetting.Value = value; }
        }
        public TriggerType TriggerType {
            get { return TriggerTypeSetting.Value; }
            set { TriggerTypeSetting.Value = value; }
        }
        public Continuous Continuous {
            get { return ContinuousSetting.Value; }
            set { ContinuousSetting.Value = value; }
        }
        /// <summary>
        /// Assigning this does not update visibility by itself; the external delay and polarity
        /// visibility follows it only when Couple next runs.
        /// </summary>
        public Vxt2TriggerSource TriggerSource {
            get { return TriggerSourceSetting.Value; }
            set { TriggerSourceSetting.Value = value; }
        }
        public ExternalTermination ExternalTermination {
            get { return ExternalTerminationSetting.Value; }
            set { ExternalTerminationSetting.Value = value; }
        }
        public double ExternalLevel {
            get { return ExternalLevelSetting.Value; }
            set { ExternalLevelSetting.Value = value; }
        }
        public Polarity ExternalPolarity {
            get { return ExternalPolaritySetting.Value; }
            set { ExternalPolaritySetting.Value = value; }
        }
        public double ExternalDelayTime {
            get { return ExternalDelayTimeSetting.Value; }
            set { ExternalDelayTimeSetting.Value = value; }
        }

        /// <summary>
        /// Decides connection state and the active driver for this model, and refreshes identity
        /// and ranges when the connected unit changes.
        /// </summary>
        protected override void DoConnect(Instrument instrument) {
            // With no address the model is only marked disconnected; the driver and identity are
            // left untouched.
            if (string.IsNullOrEmpty(Address)) {
                if (IsConnected) IsConnected = false;
                return;
            }
            // Routes the session's logging to the Log held by the enclosing application.
            instrument.CurrentSession().Do(x => x.Log = this.Ancestor<ApplicationBase>().Get<Log>());
            instrument.HardwareResource.UpdateConnection(instrument);
            // A failed hardware link clears IsConnected, but the code keeps going, so a matching
            // driver below can set it to true again.
            if (!instrument.HardwareResource.Connected) IsConnected = false;
            var service = this.Get<InstrumentService>();
            // Without an InstrumentService nothing past this point runs, leaving the driver and
            // identity as they were.
            if (service != null) {
                // The current driver already fits this instrument, so it is reused as is.
                if (Driver.IsMatch(this, instrument)) {
                    Driver.Connect(instrument.HardwareResource);
                    (Driver as VXT2).Connected = true;
                    IsConnected = true;
                } else {
                    // Takes the first registered driver that reports a match for this model and
                    // instrument.
                    var existDriver = service.Instruments.FirstOrDefault(x => x.IsMatch(this, instrument));
                    if (existDriver != null) {
                        // Clones only when the found driver's type differs; a driver of the same
                        // type keeps its current instance.
                        if (Driver.GetType() != existDriver.GetType()) Driver = existDriver.Clone() as Instrument;
                        Driver.Connect(instrument.HardwareResource);
                        (Driver as VXT2).Connected = true;
                        IsConnected = true;
                    } else {
                        // No driver matches, so the model falls back to DefaultDriver when one
                        // exists and is marked disconnected.
                        if (DefaultDriver != null) Driver = DefaultDriver;
                        (Driver as VXT2).Connected = false;
                        IsConnected = false;
                    }
                }
                // Runs only when the identity changes: reconnecting to the same unit leaves
                // Identity equal, so neither the IEEE 488.2 clear-status command nor the range
                // query is sent again.
                if (IsConnected && Identity != Driver.HardwareResource.Identity) {
                    Identity = Driver.HardwareResource.Identity;
                    instrument.Send("*CLS");
                    Driver.QueryRanges(this, instrument);
                }
            }
        }

        /// <summary>
        /// Both branches run DoConnect inside an edit transaction; only the branch without a
        /// caller-supplied instrument creates one.
        /// </summary>
        public override void Connect(Instrument instrument = null) {
            if (instrument == null) {
                using (var transaction = BeginEdit(MethodBase.GetCurrentMethod(), instrument)) {
                    // The temporary VXT2 session is disposed as soon as DoConnect returns.
                    using (instrument = VXT2.CreateInstance(Address)) {
                        DoConnect(instrument);
                    }
                }
            } else {
                using (var transaction = BeginEdit(MethodBase.GetCurrentMethod(), instrument)) {
                    DoConnect(instrument);
                }
            }
        }


        /// <summary>
        /// Runs after base.Couple, so these rules are applied last within the call.
        /// </summary>
        public override void Couple(Setting currentSetting) {
            base.Couple(currentSetting);
            // Limits the allowed trigger types to Level and Edge.
            TriggerTypeSetting.ValidValues(TriggerType.Level, TriggerType.Edge);
            // For example, with TriggerSource Bus both checks are false, so the delay and polarity
            // settings are hidden; with External2 they are shown.
            ExternalDelayTimeSetting.Visible = TriggerSource == Vxt2TriggerSource.External1 || TriggerSource == Vxt2TriggerSource.External2;
            ExternalPolaritySetting.Visible = TriggerSource == Vxt2TriggerSource.External1 || TriggerSource == Vxt2TriggerSource.External2;
        }
    }
}

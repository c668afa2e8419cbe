/*
 * Models the signal-analyzer side of a VXT2 instrument as a set of bindable settings plus connect
 * and range-adjust operations. Each public property is a thin wrapper over one Setting field, so
 * edits from the settings list and assignments from code share one stored value. Connect opens an
 * edit transaction, creates a temporary VXT2 session when none is passed, and hands off to
 * DoConnect. DoConnect picks a matching driver from the InstrumentService and, when it sees a new
 * identity, clears status and queries ranges. Couple pins the reference power mode to Auto, and
 * AdjustRange opens its own SignalAnalyzer session on the stored address.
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
    [Obfuscation(Exclude=true)]
    public class VXT2_SAModel : InstrumentModel {

        /// <summary>
        /// The model declares itself usable only for instruments reported as "VXT2".
        /// </summary>
        public override IEnumerable<string> SupportedInstruments { get { return new string[] { "VXT2" }; } }

        #region Settings
        /// <summary>
        /// Center frequency defaults to 1 GHz, is bounded to plus or minus 80 GHz, and is formatted
        /// by Frequency&lt;Digit.D0&gt;.
        /// </summary>
        public DoubleSetting FrequencySetting = new DoubleSetting("SAFrequency") { DisplayName = "Frequency Center", DisplayIndex = 000, Category = catBasic, Value = 1.0e9, Min = -80.0e9, Max = 80.0e9, Converter = new Frequency<Digit.D0>() };
        /// <summary>
        /// The trigger source is locked: it is read-only and ValidValues admits only Auto.
        /// </summary>
        public EnumSetting<SATriggerSource> TriggerSourceSetting = new EnumSetting<SATriggerSource>("SATriggerSource") { DisplayName = "Trigger Source", DisplayIndex = 010, Category = catBasic, Value = SATriggerSource.Auto, IsReadOnly = true }.ValidValues(SATriggerSource.Auto);
        /// <summary>
        /// Delay may run from 150 ms before the trigger to 100 ms after it; StepSize 0 leaves no
        /// fixed increment.
        /// </summary>
        public DoubleSetting TriggerDelaySetting = new DoubleSetting("SATriggerDelay") { DisplayName = "Trigger Delay", DisplayIndex = 020, Category = catBasic, Value = 0, Min = -150.0e-3, Max = 100e-3, StepSize = 0, Converter = new ShortTime() };
        public DoubleSetting TriggerLevelSetting = new DoubleSetting("SATriggerLevel") { DisplayName = "Trigger Level", DisplayIndex = 025, Category = catBasic, Value = 0.5, Min = -5, Max = 5, StepSize = 0, Converter = new Voltage(), Visible=true };



        /// <summary>
        /// Capture length starts at 50000 samples, cannot go below 1000, steps by 2, and is capped
        /// only by long.MaxValue.
        /// </summary>
        public Int64Setting CaptureLengthSetting = new Int64Setting("CaptureLength") { DisplayName = "Capture Sample Length", DisplayIndex = 060, Category = catBasic, Value = 50000, Min = 1000, Max = long.MaxValue, StepSize = 2, Converter = new Samples() };
        /// <summary>
        /// Sample rate is read-only here, so it shows the 5 MHz default unless code sets it.
        /// </summary>
        public DoubleSetting SampleRateSetting = new DoubleSetting("SASampleRate") { DisplayName = "Sample Rate", DisplayIndex = 50, Category = catBasic, Value = 5e6, Min = 0, Max = 200.0e9, Converter = new SampleClock(), IsReadOnly = true };
        public EnumSetting<AutoManual> RefPowerModeSetting = new EnumSetting<AutoManual>("RefPowerMode") { DisplayName = "Ref Power Mode", Category = catBasic, Value = AutoManual.Auto };
        /// <summary>
        /// Hidden by default; integer dBm from -100 to 30.
        /// </summary>
        public Int32Setting RefPowerSetting = new Int32Setting("RefPower") { DisplayName = "Ref Power", Category = catBasic, Value = -10, Min = -100, Max = 30, Converter = new Int32DBm(), Visible=false };
        const string catBasic = "2. Basic";



        #endregion

        public VXT2_SAModel() {
            // Seeds the identity setting with the expected instrument identity string before any
            // connection.
            IdentitySetting.Init("Keysight, M9410A");
        }
        /// <summary>
        /// This and the following properties forward straight to their Setting's Value; the virtual
        /// ones can be overridden by derived models.
        /// </summary>
        public virtual double SAFrequency {
            get {return FrequencySetting.Value;}
            set {FrequencySetting.Value = value;}
        }
        public virtual SATriggerSource SATriggerSource {
            get { return TriggerSourceSetting.Value; }
            set { TriggerSourceSetting.Value = value; }
        }
        public virtual double SATriggerDelay {
            get {return TriggerDelaySetting.Value;}
            set {TriggerDelaySetting.Value = value;}
        }
        public virtual double SATriggerLevel {
            get { return TriggerLevelSetting.Value; }
            set { TriggerLevelSetting.Value = value; }
        }
        public long CaptureLength {
            get { return CaptureLengthSetting.Value; }
            set { CaptureLengthSetting.Value = value; }
        }
        public virtual double SASampleRate {
            get { return SampleRateSetting.Value; }
            set { SampleRateSetting.Value = value; }
        }
        public AutoManual RefPowerMode {
            get {return RefPowerModeSetting.Value;}
            set {RefPowerModeSetting.Value = value;}
        }
        public virtual int RefPower {
            get {return RefPowerSetting.Value;}
            set {RefPowerSetting.Value = value;}
        }

        /// <summary>
        /// Decides connection state and the active driver for this model, and refreshes identity
        /// and ranges when the connected unit changes.
        /// </summary>
        protected override void DoConnect(Instrument instrument) {
            // With no address there is nothing to talk to, so the model is marked disconnected and
            // nothing else is touched.
            if (string.IsNullOrEmpty(Address)) {
                if (IsConnected) IsConnected = false;
                return;
            }
            // Routes the session's logging to the Log held by the enclosing application.
            instrument.CurrentSession().Do(x => x.Log = this.Ancestor<ApplicationBase>().Get<Log>());
            instrument.HardwareResource.UpdateConnection(instrument);
            // A failed hardware link clears IsConnected but does not return, so the driver checks
            // below still run and can set it back to true.
            if (!instrument.HardwareResource.Connected) IsConnected = false;
            var service = this.Get<InstrumentService>();
            if (service != null) {
                // The current driver already fits this instrument, so it is reused as is.
                if (Driver.IsMatch(this, instrument)) {
                    Driver.Connect(instrument.HardwareResource);
                    (Driver as VXT2).Connected = true;
                    IsConnected = true;
                } else {
                    // search for a matching instrument driver
                    var existDriver = service.Instruments.FirstOrDefault(x => x.IsMatch(this, instrument));
                    // Clones only when the found driver's type differs; a driver of the same type
                    // keeps its current instance.
                    if (existDriver != null) {
                        if (Driver.GetType() != existDriver.GetType()) Driver = existDriver.Clone() as Instrument;
                        Driver.Connect(instrument.HardwareResource);
                        (Driver as VXT2).Connected = true;
                        IsConnected = true;
                    } else {
                        // No driver matches, so the model falls back to DefaultDriver when one
                        // exists and stays disconnected.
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
        /// After the base coupling, the reference power mode is limited to Auto alone.
        /// </summary>
        public override void Couple(Setting currentSetting) {
            base.Couple(currentSetting);
            RefPowerModeSetting.ValidValues(AutoManual.Auto);
        }
        /// <summary>
        /// Returns false without contacting hardware when no address is set; otherwise a
        /// short-lived SignalAnalyzer session is opened and disposed around the adjustment. The
        /// transaction is disposed on either return.
        /// </summary>
        public virtual bool AdjustRange(int peakPower) {
            using (var transaction = BeginEdit()) {
                if (string.IsNullOrEmpty(Address)) {
                    return false;
                }
                using (var instrument = new SignalAnalyzer(Address)) {
                    instrument.AdjustRange(peakPower);
                }
                return true;
            }
        }
    }
}

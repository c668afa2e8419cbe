/*
 * Drives an instrument that combines a signal generator and a signal analyzer, using SCPI text
 * commands. Most properties are thin wrappers: the getter queries the instrument and the setter
 * sends a command. Host code passes a model object to IsMatch, InitializeRanges or QueryRanges,
 * and UpdateModelToInstrument. Type tests against VXT2_SGModel and VXT2_SAModel then pick the
 * generator block, the analyzer block, or neither. The private mode field caches the last
 * generator trigger source read or written, and it picks which external-trigger connector
 * ExternalPolarity and ExternalDelayTime address. TriggerSource therefore has to be read or set
 * before those two. Static CreateInstance methods keep one shared instance under a lock. Capture
 * validates a buffer, then DoCapture switches the data format, fetches one waveform block and
 * restores the format it changed.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SignalStudio
{
   [Export(typeof(Instrument))]
   [Obfuscation(Exclude = true)]
   [PartCreationPolicy(CreationPolicy.NonShared)]
   public class VXT2 : Instrument
   {
      /// <summary>
      /// Address that the shared instance was last built with by CreateInstance(string). It starts
      /// empty and is compared by exact, case-sensitive string equality to decide whether the
      /// instance is reused or replaced.
      /// </summary>
      static string address = string.Empty;
      /// <summary>
      /// Every read and write of instance and address inside the singleton methods happens while
      /// holding this lock, so two threads cannot both build an instance.
      /// </summary>
      static readonly object instanceLock = new object();
   
      /// <summary>
      /// Category strings group properties in a property grid, which sorts categories
      /// alphabetically by default. The numeric prefix keeps the groups in the listed order: basic,
      /// I/Q, ALC, baseband, markers, trigger.
      /// </summary>
      private const string categoryBasic = "2. Basic";
      private const string categoryIQ = "3. I/Q";
      private const string categoryAlc = "4. ALC";
      private const string categoryBaseband = "5. Baseband";
      private const string categoryMarker = "6. Dual ARB Marker Utilities";
      private const string categoryTrig = "7. Trigger";
       
      /// <summary>
      /// Option codes tested through HardwareResource.Has. EA3 decides whether PreamplifierEnabled
      /// first turns electronic attenuation off, and whether CanUseElectronicAttenuator can return
      /// true.
      /// </summary>
      public const string DP2 = "DP2";
      public const string EA3 = "EA3";
      public const string S40 = "S40";
      /// <summary>
      /// Last generator trigger source seen, written by both the TriggerSource getter and its
      /// setter. Until one of them runs it holds the enum's zero value, which then decides the
      /// connector used by ExternalPolarity and ExternalDelayTime.
      /// </summary>
      private Vxt2TriggerSource mode;
      /// <summary>
      /// Holds the polarity last read or written through ExternalPolarity.
      /// </summary>
      private Polarity polarity;
      /// <summary>
      /// Shared instance handed out by CreateInstance and getInstance; it stays null until the
      /// first CreateInstance call.
      /// </summary>
      public static VXT2 instance;
      /// <summary>
      /// Backing flag for Connected, changed only through that property's setter; Connect does not
      /// touch it.
      /// </summary>
      private bool connected;
      /// <summary>
      /// Analyzer trigger source last assigned through SATriggerSource, or read inside the
      /// SATriggerDelay and SATriggerLevel setters. It starts as External1.
      /// </summary>
      private SATriggerSource triggersource = SATriggerSource.External1;
      #region constructors

      /// <summary>
      /// Chains to the address constructor with an empty string, so this path also gets the 10
      /// second timeout.
      /// </summary>
      public VXT2()
         : this(string.Empty)
      {
      }

      /// <summary>
      /// The base constructor runs first, so the timeout assigned in the body replaces whatever
      /// default the base set.
      /// </summary>
      public VXT2(string address)
         : base(address)
      {
         // 10000 ms is the general I/O timeout for this instance; every constructor sets the same
         // value.
         TimeoutInMS = 10000;
      }

      /// <summary>
      /// Builds the instance from an existing hardware resource description, with the same 10
      /// second timeout.
      /// </summary>
      public VXT2(HardwareResource resource) : base(resource)
      {
          TimeoutInMS = 10000;
      }

      /// <summary>
      /// Builds the instance from a GPIB board number and bus address, with the same 10 second
      /// timeout.
      /// </summary>
      public VXT2(int gpibBoardNumber, int gpibAddress)
         : base(gpibBoardNumber, gpibAddress)
      {
         TimeoutInMS = 10000;
      }

      /// <summary>
      /// Wraps an already open I/O session, with the same 10 second timeout.
      /// </summary>
      public VXT2(Visa.InstrumentIOSession session)
         : base(session)
      {
         this.TimeoutInMS = 10000;
      }

      #endregion

      #region Instrument overrides
      /// <summary>
      /// Strips quote characters from both ends of the license list reply, then removes every
      /// space. For example, a reply of "\"A, B\"" becomes "A,B", ready to split on commas.
      /// </summary>
      public override string GetExternalOptions()
      {
         return Query(":SYSTem:LICense:EXTernal:LIST?").Trim(new char[] { '\"' }).Replace(" ", "");
      }
      /// <summary>
      /// Remembers the value before Ranges.QueryAndClip runs and warns with the setting's name if
      /// clipping changed it. The comparison is exact equality, so any change at all, however
      /// small, is reported.
      /// </summary>
      private void ClipRange(DoubleSetting setting, string command)
      {
         double value = setting.Value;
         Ranges.QueryAndClip(setting, this, command);
         if (value != setting.Value)
         {
            Log.Warning(setting.Name + " value was clipped");
         }
      }
      /// <summary>
      /// For generator models it selects BASIC mode when needed and then clips six settings against
      /// the limits of their SCPI roots. For analyzer models it reconnects if the resource reports
      /// disconnected, selects BASIC, and clips only the center frequency. The scpi argument is
      /// used only for that reconnect.
      /// </summary>
      public override void QueryRanges(InstrumentModel model, Instrument scpi)
      {
         VXT2_SGModel sg = model as VXT2_SGModel;
         VXT2_SAModel sa = model as VXT2_SAModel;
         if (sg != null)
         {
            // Comparison is an exact string match, so any reply that is not exactly BASIC causes
            // the mode switch to be sent before the range queries.
            string mode = Query("INST:SEL?");
            if (mode != "BASIC")
            {
               Send("INST:SEL BASIC");
            }

            ClipRange(sg.FrequencySetting, ":SOURce:FREQuency");
            ClipRange(sg.AmplitudeSetting, ":SOURce:POWer");
            ClipRange(sg.IQGainSetting, ":SOURce:RADio:ARB:IQADjustment:GAIN");
            ClipRange(sg.IQDelaySetting, ":SOURce:RADio:ARB:IQADjustment:DELay");
            ClipRange(sg.SampleClockSetting, ":SOURce:RADio:ARB:SCLock:RATE");
            ClipRange(sg.BaseBandPowerSetting, ":SOURce:RADio:ARB:BASeband:POWer");
         }

         if (sa != null)
         {
            // Reconnects before the analyzer queries so that the mode and range queries below go
            // to a live session.
            if (!HardwareResource.Connected)
            {
                HardwareResource.UpdateConnection(scpi);
            }
            string mode = Query("INST:SEL?");
            if (mode != "BASIC")
            {
               Send("INST:SEL BASIC");
            }

            ClipRange(sa.FrequencySetting, "[:SENSe]:FREQuency:CENTer");
         }
      }

      /// <summary>
      /// Calls the base connect only when IsConnected reports false, so a repeated call keeps the
      /// session already open.
      /// </summary>
      public override void Connect(HardwareResource resource)
      {
          if (!IsConnected())
          {
              base.Connect(resource);
          }
      }
      /// <summary>
      /// Returns true only when three things hold: the model is a generator or analyzer model of
      /// this class, its supported list contains "VXT2", and the scpi argument's resource reports
      /// one of the two accepted model numbers. The model number is read from scpi, not from this
      /// instance.
      /// </summary>
      public override bool IsMatch(InstrumentModel model, Instrument scpi)
      {
         VXT2_SGModel sg = model as VXT2_SGModel;
         VXT2_SAModel sa = model as VXT2_SAModel;
         if (sg == null && sa == null)
         {
            return false;
         }

         if (model.SupportedInstruments.Contains("VXT2"))
         {
            if (scpi.HardwareResource.ModelNumber == "M9410A" || scpi.HardwareResource.ModelNumber == "M9411A")
            {
               return true;
            }
         }

         // Reached both when the supported list lacks "VXT2" and when the model number differs,
         // although the warning text names only the model number. A model of the wrong type
         // returns false earlier without any warning.
         Log.Warning("Not M9410A or M9411A");
         return false;
      }


      #endregion

      #region Properties
      /// <summary>
      /// Any numeric reply other than exactly 1 reads as false; the setter sends 1 or 0.
      /// </summary>
      public bool ArbState
      {
          get
          {
              return QueryNumber(":SOUR:RAD:ARB?") == 1;
          }
          set
          {
              SendNumber(":SOUR:RAD:ARB", value ? 1 : 0);
          }
      }
      /// <summary>
      /// The value is appended after a space without validation. A null value throws
      /// NullReferenceException at ToString before anything is sent.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [Category(categoryBasic)]
      [DefaultValue("RFO")]
      [DisplayName("RF Output Port")]
      public virtual string RfOutputPortVxt2
      {
         get
         {
             return Query(":FEED:RF:PORT:OUTP?");
         }
         set
         {
            Send(":FEED:RF:PORT:OUTP " + value.ToString());
         }
      }
      /// <summary>
      /// Read back right after being written in UpdateModelToInstrument, so that a value the
      /// instrument adjusts on receipt can be detected as clipped.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [Category(categoryBasic)]
      [DefaultValue(6e9)]
      public virtual double Frequency
      {
          get
          {
              return QueryNumber(":SOURce:FREQuency?");
          }
          set
          {
              SendNumber(":SOURce:FREQuency", value);
          }
      }
      /// <summary>
      /// Same write-then-read-back pattern as Frequency; UpdateModelToInstrument warns when the two
      /// differ.
      /// </summary>
      [Category(categoryBasic)]
      [DefaultValue(-30d)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double Amplitude
      {
          get
          {
              return QueryNumber(":SOURce:POWer?");
          }
          set
          {
              SendNumber(":SOURce:POWer", value);
          }
      }

      /// <summary>
      /// UpdateModelToInstrument turns this on as its last generator step, after modulation and ARB
      /// playback are on.
      /// </summary>
      [Category(categoryBasic)]
      [DefaultValue(true)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DisplayName("RF Output")]
      public virtual bool RFOutputEnabled
      {
          get
          {
              return QueryNumber(":OUTPut?") == 1;
          }
          set
          {
              SendNumber(":OUTPut", value ? 1 : 0);
          }
      }

      /// <summary>
      /// Held only in memory: neither accessor sends or queries anything.
      /// </summary>
      public virtual bool DCCalibrationEnabled
      {
         get;
         set;
      }

      /// <summary>
      /// UpdateModelToInstrument reads this back after writing it and writes IQGain and IQDelay
      /// only if the instrument reports the adjustments as on.
      /// </summary>
      [Category(categoryIQ)]
      [DefaultValue(false)]
      [DisplayName("I/Q Adjustments")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual bool IQAdjustmentsEnabled
      {
         get
         {
              return QueryNumber(":SOURce:RADio:ARB:IQADjustment?") == 1;
         }
         set
         {
             SendNumber(":SOURce:RADio:ARB:IQADjustment", value ? 1 : 0);
         }
      }

      /// <summary>
      /// Only written by UpdateModelToInstrument when I/Q adjustments read back as enabled; its
      /// range is clipped in InitializeRanges and QueryRanges.
      /// </summary>
      [Category(categoryIQ)]
      [DefaultValue(0d)]
      [DisplayName("I/Q Gain")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double IQGain
      {
         get
         {
             return QueryNumber(":SOURce:RADio:ARB:IQADjustment:GAIN?");
         }
         set
         {
             SendNumber(":SOURce:RADio:ARB:IQADjustment:GAIN", value);
         }
      }

      /// <summary>
      /// Written under the same condition as IQGain, right after it.
      /// </summary>
      [Category(categoryIQ)]
      [DefaultValue(0d)]
      [DisplayName("I/Q Delay")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double IQDelay
      {
         get
         {
             return QueryNumber(":SOURce:RADio:ARB:IQADjustment:DELay?");
         }
         set
         {
            SendNumber(":SOURce:RADio:ARB:IQADjustment:DELay", value);
         }
      }

      [Category(categoryAlc)]
      [DefaultValue(PowerSearchReference.FIX)]
      [DisplayName("Power Search Reference")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual PowerSearchReference PowerSearchReference
      {
         // Accepts the short and long forms of each reply. Matching here is case-sensitive, with
         // no upper-casing, so any reply that is not listed, such as "MODULATED" in full capitals,
         // falls to the FIX result. FIX is also the default.
         get
         {
            string tmp = Query(":SOUR:POWer:ALC:SEARch:REFerence?");
            switch (tmp)
            {
               case "RMS"  : return PowerSearchReference.RMS;
               case "FIXed":
               case "FIX"  : return PowerSearchReference.FIX;
               case "MODulated":
               case "MOD"  : return PowerSearchReference.MOD;
            }
            return PowerSearchReference.FIX;
         }
         // Always sends the short form; an enum value outside the three known ones is sent as FIX.
         set
         {
            string powerSearchScpi;

            switch (value)
            {
               case PowerSearchReference.RMS:
                  powerSearchScpi = "RMS";
                  break;

               case PowerSearchReference.FIX:
                  powerSearchScpi = "FIX";
                  break;

               case PowerSearchReference.MOD:
                  powerSearchScpi = "MOD";
                  break;
               default:
                  powerSearchScpi = "FIX";
                  break;
            }

            Send(":SOUR:POWer:ALC:SEARch:REFerence " + powerSearchScpi);
         }
      }

      /// <summary>
      /// Its range is clipped against the instrument limits, and UpdateModelToInstrument warns when
      /// the read-back differs from the model value.
      /// </summary>
      [Category(categoryBaseband)]
      [DefaultValue(100e6)]
      [DisplayName("Sample Clock")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double SampleClock
      {
         get
         {
            return QueryNumber(":SOURce:RADio:ARB:SCLock:RATE?");
         }
         set
         {
            SendNumber(":SOURce:RADio:ARB:SCLock:RATE", value);
         }
      }

      /// <summary>
      /// Plain query and send; UpdateModelToInstrument does not set this value.
      /// </summary>
      [Category(categoryBaseband)]
      [DefaultValue(70d)]
      [DisplayName("Waveform Runtime Scaling")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double RuntimeScaling
      {
         get
         {
            return QueryNumber(":SOUR:RAD:ARB:RSCaling?");
         }
         set 
         {
            SendNumber(":SOUR:RAD:ARB:RSCaling", value);
         }
      }
            
      /// <summary>
      /// Plain query and send of the baseband frequency offset; no range clipping is applied to it.
      /// </summary>
      [Category(categoryBaseband)]
      [DefaultValue(0)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double BasebandFrequencyOffset
      {
          get
          {
              return QueryNumber(":SOURce:RADio:ARB:BASeband:FREQuency:OFFSet?");
          }
          set
          {
              SendNumber(":SOURce:RADio:ARB:BASeband:FREQuency:OFFSet", value);
          }
      }
      /// <summary>
      /// Clipped with the BaseBandPowerSetting range, and checked by read-back in
      /// UpdateModelToInstrument.
      /// </summary>
      [Category(categoryBaseband)]
      [DefaultValue(0)]
      [DisplayName("Baseband Power")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double BasebandPower
      {
          get
          {
              return QueryNumber(":SOURce:RADio:ARB:BASeband:POWer?");
          }
          set
          {
              SendNumber(":SOURce:RADio:ARB:BASeband:POWer", value);
          }
      }
      #region VCO Clock
      /// <summary>
      /// FPGA sample clock mode of VCO mode
      /// </summary>
      [DefaultValue(VcoClock.Internal)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual VcoClock VcoClock
      {
          // Every read first fetches the full option list through IsOptionInstalled("HEC"); index
          // 0 is the flag for that one requested option. Without the option the getter returns
          // Internal and never queries the clock source.
          get
          {
              
              bool isInstalled = this.IsOptionInstalled("HEC")[0];
              if (isInstalled)
              {
                  // The reply is upper-cased with the invariant culture, so any capitalization of
                  // INT/INTERNAL or EXT/EXTERNAL matches. Unrecognized replies map to Internal.
                  string res = Query(":SOUR:RAD:ARB:VCO:CLOCK:SOURCE?").ToUpper(CultureInfo.InvariantCulture);
                  VcoClock result;
                  switch (res)
                  {
                      case "INT":
                      case "INTERNAL":
                          result = VcoClock.Internal;
                          break;
                      case "EXT":
                      case "EXTERNAL":
                          result = VcoClock.External;
                          break;
                      default:
                          result = VcoClock.Internal;
                          break;
                  }
                  return result;
              }
              else
              {
                  return VcoClock.Internal;
              }
            
          }
          // Without the option the setter returns without sending anything, so the assignment is
          // silently dropped. With it, Internal sends INT and External sends EXT.
          set
          {
              
              bool isInstalled = this.IsOptionInstalled("HEC")[0];
              if (isInstalled)
              {
                  string sentence = ":SOUR:RAD:ARB:VCO:CLOCK:SOURCE ";
                  switch (value)
                  {
                      case VcoClock.Internal:
                          sentence = sentence + "INT";
                          break;
                      case VcoClock.External:
                          sentence = sentence + "EXT";
                          break;
                  }
                  Send(sentence);
              }
          }
      }
      #endregion

      /// <summary>
      /// Converts through MarkerEnumToScpi and MarkerScpiToEnum, so only M1 to M4 and NONE can
      /// round-trip.
      /// </summary>
      [Category(categoryMarker)]
      [DefaultValue(MarkerRouting.NONE)]
      [DisplayName("Pulse/RF Blanking")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual MarkerRouting MarkerRoutingPulse
      {
          get
          {
              return MarkerScpiToEnum(Query(":SOURce:RADio:ARB:MDEStination:PULSe?"));
          }
          set
          {
              Send(":SOURce:RADio:ARB:MDEStination:PULSe " + MarkerEnumToScpi(value));
          }
      }

      // Maker Routing for ALC Hold
      [Category(categoryMarker)]
      [DefaultValue(MarkerRouting.NONE)]
      [DisplayName("ALC Hold")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual MarkerRouting MarkerRoutingAlcHold
      {
          // Same marker conversion as MarkerRoutingPulse, applied to the ALC hold destination.
          get
          {
              return MarkerScpiToEnum(Query(":SOURce:RADio:ARB:MDEStination:ALCHold?"));
          }
          set
          {
              Send(":SOURce:RADio:ARB:MDEStination:ALCHold " + MarkerEnumToScpi(value));
          }
      }
      /// <summary>
      /// M1 to M4 map to their own names; NONE and any other enum value become "NONE".
      /// </summary>
      private static string MarkerEnumToScpi(MarkerRouting m)
      {
          switch (m)
          {
              case MarkerRouting.M1:
                  return "M1";
              case MarkerRouting.M2:
                  return "M2";
              case MarkerRouting.M3:
                  return "M3";
              case MarkerRouting.M4:
                  return "M4";
              default:
                  return "NONE";
          }
      }
      /// <summary>
      /// Upper-cases with the invariant culture, so "m2" maps to M2. Any unrecognized reply, "NONE"
      /// included, maps to NONE; a null argument throws at ToUpper.
      /// </summary>
      private static MarkerRouting MarkerScpiToEnum(string s)
      {
          switch (s.ToUpper(CultureInfo.InvariantCulture))
          {                  
              case "M1":
                  return MarkerRouting.M1;
              case "M2":
                  return MarkerRouting.M2;
              case "M3":
                  return MarkerRouting.M3;
              case "M4":
                  return MarkerRouting.M4;
              default:
                  return MarkerRouting.NONE;
          }
      }
      /// <summary>
      /// Unknown enum values are sent as "POS", the same result as Polarity.POS.
      /// </summary>
      private static string PolarityEnumToScpi(Polarity m)
      {
          switch (m)
          {
              case Polarity.POS:
                  return "POS";
              case Polarity.NEG:
                  return "NEG";
              default:
                  return "POS";
          }
      }
      /// <summary>
      /// Accepts short and long forms in any case; anything unrecognized becomes POS.
      /// </summary>
      private static Polarity PolarityScpiToEnum(string s)
      {
          switch (s.ToUpper(CultureInfo.InvariantCulture))
          {
              case "POS":
              case "POSITIVE":
                  return Polarity.POS;
              case "NEG":
              case "NEGATIVE":
                  return Polarity.NEG;
              default:
                  return Polarity.POS;
          }
      }

      [Category(categoryTrig)]
      [DefaultValue(TriggerType.Continuous)]
      [DisplayName("Trigger Type")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
      public virtual TriggerType TriggerType
      {
          // Accepts short and long forms, upper-cased first. CONT, CONTINUOUS and every
          // unrecognized reply become Continuous. SING maps to Triggered and SADV to StepAdvanced.
          get
          {
              string recallmode = Query(":SOUR:RAD:ARB:TRIG:TYPE?");
              TriggerType triggerType;

              switch (recallmode.ToUpper(CultureInfo.InvariantCulture))
              {
                  case "SING":
                  case "SINGLE":
                      triggerType = TriggerType.Triggered;
                      break;
                  case "GATE":
                      triggerType = TriggerType.Gated;
                      break;
                  case "SADV":
                  case "SADVANCE":
                      triggerType = TriggerType.StepAdvanced;
                      break;
                  case "CONT":
                  case "CONTINUOUS":
                  default:
                      triggerType = TriggerType.Continuous;
                      break;
              }
              return triggerType;
          }
          // Triggered is sent as SING; Continuous and any value outside the four known ones are
          // sent as CONT.
          set 
          {
              string modevalue = "CONT";
              switch (value)
              {

                  case TriggerType.Triggered:
                      modevalue = "SING";
                      break;
                  case TriggerType.Gated:
                      modevalue = "GATE";
                      break;
                  case TriggerType.StepAdvanced:
                      modevalue = "SADV";
                      break;
                  case TriggerType.Continuous:
                  default:
                      modevalue = "CONT";
                      break;
              }
              Send(":SOUR:RAD:ARB:TRIG:TYPE " + modevalue);
          }
      }
      [Category(categoryTrig)]
      [DefaultValue(Continuous.Free)]
      [DisplayName("Continuous")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] 
      public virtual Continuous Continuous
      {
          // FREE and unrecognized replies give Free; TRIG/TRIGGER give Triggered; RES/RESET give
          // Resetted.
          get
          {
              string recallmode = Query(":SOUR:RAD:ARB:TRIG:TYPE:CONT?");
              Continuous continuous;

              switch (recallmode.ToUpper(CultureInfo.InvariantCulture))
              {
                  case "FREE":
                      continuous = Continuous.Free;
                      break;
                  case "TRIG":
                  case "TRIGGER":
                      continuous = Continuous.Triggered;
                      break;
                  case "RES":
                  case "RESET":
                      continuous = Continuous.Resetted;
                      break;
                  default:
                      continuous = Continuous.Free;
                      break;
              }
              return continuous;
          }
          // UpdateModelToInstrument reads this back after setting it and sends a trigger command
          // whenever the result is not Free.
          set
          {
              string continuousvalue = "FREE";
              switch (value)
              {

                  case Continuous.Triggered:
                      continuousvalue = "TRIG";
                      break;
                  case Continuous.Resetted:
                      continuousvalue = "RES";
                      break;
                  case Continuous.Free:
                  default:
                      continuousvalue = "FREE";
                      break;
              }
              Send(":SOUR:RAD:ARB:TRIG:TYPE:CONT " + continuousvalue);
          }
      }
       #region Trigger Source

      [Category(categoryTrig)]
      [DefaultValue(Vxt2TriggerSource.Bus)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DisplayName("Trigger Source")]
      public virtual Vxt2TriggerSource TriggerSource
      {
          // Besides returning the source, the getter overwrites the mode cache. Only BUS and EXT1
          // are matched, so EXT2 and any unexpected reply both become External2. After that,
          // ExternalPolarity and ExternalDelayTime address connector 2.
          get
          {
              string recallmode = Query(":SOUR:RAD:ARB:TRIG:SOUR?");
              
              switch (recallmode.ToUpper(CultureInfo.InvariantCulture))
              {
                  case "BUS":
                      mode = Vxt2TriggerSource.Bus;
                      break;
                  case "EXT1":
                      mode = Vxt2TriggerSource.External1;
                      break;
                  default:
                      mode = Vxt2TriggerSource.External2;
                      break;
              }
              return mode;
          }
          // The value is cached in mode before sending, so mode follows the request even if the
          // instrument rejects it. An unknown enum value is cached as given but sent as BUS.
          set
          {
              string modevalue = "EXT";
              mode = value;
              switch (value)
              {
                  case Vxt2TriggerSource.Bus:
                      modevalue = "BUS";
                      break;
                  case Vxt2TriggerSource.External1:
                      modevalue = "EXT1";
                      break;
                  case Vxt2TriggerSource.External2:
                      modevalue = "EXT2";
                      break;
                  default:
                      modevalue = "BUS";
                      break;
              }
              Send(":SOUR:RAD:ARB:TRIG:SOUR " + modevalue);
          }
      }

      #region External Polarity
      [Category(categoryTrig)]
      [DefaultValue(Polarity.NEG)]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DisplayName("External Polarity")]
      public virtual Polarity ExternalPolarity
      {
          // The connector is chosen from the cached mode, not queried: External1 reads the EXT1
          // slope, and any other cached mode, Bus included, reads EXT2. The reply is then mapped
          // like PolarityScpiToEnum and cached in polarity.
          get
          {

              string recall = mode == Vxt2TriggerSource.External1 ? ":SOUR:RAD:ARB:TRIGger:EXT1:SLOP?" : "SOUR:RAD:ARB:TRIGger:EXT2:SLOP?";
              string recallPolarity = Query(recall);

              switch (recallPolarity.ToUpper(CultureInfo.InvariantCulture))
              {
                  case "POS":
                  case "POSITIVE":
                      polarity = Polarity.POS;
                      break;
                  case "NEG":
                  case "NEGATIVE":
                      polarity = Polarity.NEG;
                      break;
                  default:
                      polarity = Polarity.POS;
                      break;
              }
              return polarity;
          }
          // The setter chooses EXT2 only when mode is External2; every other cached mode writes
          // the EXT1 slope.
          set
          {
              string polarityValue = "POS";
              switch (value)
              {
                  case Polarity.NEG:
                      polarityValue = "NEG";
                      break;
                  case Polarity.POS:
                      polarityValue = "POS";
                      break;
                  default:
                      polarityValue = "POS";
                      break;
              }

              polarity = value;
              string setTriggerSlope = ":SOUR:RAD:ARB:TRIGger:EXT1:SLOP " + polarityValue;
              if (mode == Vxt2TriggerSource.External2)
              {
                  setTriggerSlope = ":SOUR:RAD:ARB:TRIGger:EXT2:SLOP " + polarityValue;
              }
              Send(setTriggerSlope);
          }
      }
      #endregion

      #region External Delay Time
      [Category(categoryTrig)]
      [DefaultValue(0)]
      [DisplayName("External Delay Time")]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double ExternalDelayTime
      {
          // External1 reads the EXT1 delay; every other cached mode reads EXT2. The getter does
          // not change the delay state.
          get
          {

              double recallDelayTime;
              if (mode == Vxt2TriggerSource.External1)
              {
                  recallDelayTime = QueryNumber(":SOUR:RAD:ARB:TRIG:EXT1:DEL?");
              }
              else
              {
                  recallDelayTime = QueryNumber(":SOUR:RAD:ARB:TRIG:EXT2:DEL?");
              }
              return recallDelayTime;
          }
          // Enables the delay state on the chosen connector before writing the delay value, with
          // the same External1 versus other split as the getter.
          set
          {
              if (mode == Vxt2TriggerSource.External1)
              {
                  Send(":SOURce:RADio:ARB:TRIG:EXT1:DELay:STATe 1");
                  SendNumber(":SOUR:RAD:ARB:TRIG:EXT1:DEL", value);
              }
              else
              {
                  Send(":SOURce:RADio:ARB:TRIG:EXT2:DELay:STATe 1");
                  SendNumber(":SOUR:RAD:ARB:TRIG:EXT2:DEL", value);
              }
          }
      }
      #endregion

      #endregion

      /// <summary>
      /// Turned on by UpdateModelToInstrument just before ARB playback and RF output.
      /// </summary>
      public virtual bool ModulationEnabled
      {
          get
          {
            return QueryNumber(":OUTPut:MODulation[:STATe]?") == 1;
          }
          set
          {
              SendNumber(":OUTPut:MODulation[:STATe]", value ? 1 : 0);
          }
      }

      /// <summary>
      /// The generator branch sets the output port to RFO, then writes each numeric setting and
      /// reads it back to detect instrument clipping. Next it applies the trigger settings, and it
      /// enables modulation, ARB playback and RF output last. The analyzer branch reconnects, sets
      /// center frequency, IF auto and sample rate with pauses, then the trigger source, delay and
      /// level. Every read-back is an extra query round trip.
      /// </summary>
      public override void UpdateModelToInstrument(InstrumentModel model)
      {
         VXT2_SGModel sg = model as VXT2_SGModel;
         VXT2_SAModel sa = model as VXT2_SAModel;
         if (sg != null)
         {
            RfOutputPortVxt2 = RfOutputPortTypeVxt.RFO.ToString();
            
               Frequency = sg.Frequency;
               // Exact equality is used, so any value the instrument rounds or limits on receipt
               // is logged as clipped.
               if (Frequency != sg.Frequency)
               {
                   Log.Warning("Frequency was clipped");
               }

               Amplitude = sg.Amplitude;
               if (Amplitude != sg.Amplitude)
               {
                   Log.Warning("Amplitude was clipped");
               }

               IQAdjustmentsEnabled = sg.IQAdjustmentsEnabled;
               // The getter queries the instrument here, so the gain and delay are written only
               // when the instrument itself reports I/Q adjustments as enabled.
               if (IQAdjustmentsEnabled)
               {
                   IQGain = sg.IQGain;
                   IQDelay = sg.IQDelay;
               }

               SampleClock = sg.SampleClock;
               if (SampleClock != sg.SampleClock)
               {
                   Log.Warning("Sample clock of signal generator was clipped");
               }

               BasebandPower = sg.BasebandPower;
               if (BasebandPower != sg.BasebandPower)
               {
                   Log.Warning("Baseband power was clipped");
               }
            
            TriggerType = sg.TriggerType;
            Continuous = sg.Continuous;
            TriggerSource = sg.TriggerSource;
            // Reading TriggerSource here queries the instrument and refreshes mode, so polarity
            // and delay go to the connector the instrument reports. With Bus they are skipped.
            if (TriggerSource != Vxt2TriggerSource.Bus)
            {
               ExternalPolarity = sg.ExternalPolarity;
               ExternalDelayTime = sg.ExternalDelayTime;
            }
            // Continuous is read back from the instrument; any mode other than Free gets one
            // trigger command.
            if (Continuous != Continuous.Free)
            {
               Send("Trig");
            }
            // The internal trigger output routing is set on every generator update, right before
            // the output enables.
            Send("TRIG:INT:SOUR:OUTP S1M");
            ModulationEnabled = true;
            ArbState = true;
            RFOutputEnabled = true;
         }
         // The analyzer branch reconnects unconditionally, whereas other methods reconnect only
         // when the resource reports disconnected.
         if (sa != null)
         {
            HardwareResource.UpdateConnection(this);
            SAFrequency = sa.SAFrequency;
            if (SAFrequency != sa.SAFrequency)
            {
               Log.Warning("Frequency of signal analyzer was clipped");
            }
            // IF auto is switched on, followed by a 500 ms pause before the sample rate is
            // written.
            Send("IFP:AUTO ON");
            Thread.Sleep(500);
            
            SASampleRate = sa.SASampleRate;
            if (SASampleRate != sa.SASampleRate)
            {
                Log.Warning("Sample clock of signal analyzer was clipped");
            }
            Thread.Sleep(500);
            // The source must be written before delay and level, because both setters read the
            // current source to choose commands. Both return early, with only a warning, when the
            // source is Free.
            SATriggerSource = sa.SATriggerSource;
            SATriggerDelay = sa.SATriggerDelay;
            SATriggerLevel = sa.SATriggerLevel;
         }
      }

      /// <summary>
      /// Only analyzer models are affected. The reference power setting is visible only in Manual
      /// mode; ClipValues then runs with that visibility; finally the trigger level setting is made
      /// visible unconditionally. Generator models pass through unchanged.
      /// </summary>
      public override void Couple(InstrumentModel model, Setting currentSetting)
      {

         VXT2_SGModel sg = model as VXT2_SGModel;
         VXT2_SAModel sa = model as VXT2_SAModel;
         if (sa != null)
         {
            sa.RefPowerSetting.Visible = sa.RefPowerMode == AutoManual.Manual;
            ClipValues(model);
            sa.TriggerLevelSetting.Visible = true;
         }
      }

      public override object Clone()
      {
         return this;
      }

      /// <summary>
      /// Sends the IEEE 488.2 reset command; no settings held by this object are cleared.
      /// </summary>
      public override void Reset()
      {
         Send("*RST");
      }
      /// <summary>
      /// Returns one flag per requested option, in the same order. The option list is split on
      /// commas and matched exactly, so surrounding spaces prevent a match. For example, options
      /// "HEC,EA3" with a request of ("EA3", "X") give [true, false]. An empty request gives an
      /// empty array.
      /// </summary>
      private bool[] IsOptionInstalled(params string[] option)
      {
          bool[] ret = new bool[option.Length];
          string[] installedOptions = this.GetOptions().Split(',');
          foreach (string item in installedOptions)
          {
              for (int i = 0; i < option.Length; i++)
              {
                  if (item == option[i])
                  {
                      ret[i] = true;
                  }
              }
          }
          return ret;
      }
    #endregion
      #region Singleton
      /// <summary>
      /// Returns the existing instance whatever address it was built with, and creates one with an
      /// empty address only when none exists. The address field is left unchanged.
      /// </summary>
      public static VXT2 CreateInstance()
      {
          lock (instanceLock)
          {
              //control the instance.
              if (instance == null)
              {
                  instance = new VXT2();
                  return instance;
              }
              return instance;
          }
      }
      /// <summary>
      /// With no instance, it creates one and records the address. With the same exact address, it
      /// reuses the instance. Otherwise it closes the old instance and replaces it. For example, an
      /// instance built for "A" is closed by a call with "B", and any caller still holding it keeps
      /// a closed object.
      /// </summary>
      public static VXT2 CreateInstance(string Address)
      {
          lock (instanceLock)
          {
              if (instance == null)
              {
                  instance = new VXT2(Address);
                  address = Address;
                  return instance;
              }
              if (address == Address)
              {
                  return instance;
              }
              else
              {
                  instance.Close();
                  instance = new VXT2(Address);
                  address = Address;
                  return instance;
              }
          }
      }
      /// <summary>
      /// Returns null until one of the CreateInstance methods has run.
      /// </summary>
      public static VXT2 getInstance()
      {
          lock (instanceLock)
          {
              return instance;
          }
      }
      #endregion

      #region Analyzer
      /// <summary>
      /// Plain stored flag that does not consult HardwareResource or the session.
      /// </summary>
      public bool Connected
      {
          get
          { 
              return connected;
          }
          set
          {
              connected = value;
          }
      }
      
      #region SA
      /// <summary>
      /// Analyzer center frequency, written and read back by the analyzer branch of
      /// UpdateModelToInstrument.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double SAFrequency
      {
         get
         {
            return QueryNumber("[:SENSe]:FREQuency:CENTer?");
         }
         set
         {
            SendNumber("[:SENSe]:FREQuency:CENTer", value);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual bool PreamplifierEnabled
      {
         // Only an exact reply of "1" reads as enabled; "ON" or "1 " read as false.
         get
         {
            string ret = Query(":POW:GAIN?");
            return ret == "1";
         }
         // Reconnects first when needed. With option EA3, electronic attenuation is switched off
         // before the preamp state is sent, because ElectronicAttenuationEnabled does the reverse
         // and the two are kept apart.
         set
         {
             if (!HardwareResource.Connected)
             {
                 HardwareResource.UpdateConnection(this);
             }
             if (HardwareResource.Has(EA3))
             {
                if (ElectronicAttenuationEnabled)
                {
                Send("[:SENSe]:POWer[:RF]:EATTenuation:STATe 0");
                }
             }
            
            // The gain command goes out only if at least one of the nine listed option codes is
            // present; otherwise the assignment sends nothing.
            bool isP03 = HardwareResource.Has("P03");
            bool isP07 = HardwareResource.Has("P07");
            bool isP08 = HardwareResource.Has("P08");
            bool isP13 = HardwareResource.Has("P13");
            bool isP26 = HardwareResource.Has("P26");
            bool isP32 = HardwareResource.Has("P32");
            bool isP43 = HardwareResource.Has("P43");
            bool isP44 = HardwareResource.Has("P44");
            bool isP50 = HardwareResource.Has("P50");
            bool isOption = isP08 || isP13 || isP26 || isP43 || isP44 || isP50 || isP07 || isP32;

            if (isOption || isP03)
            {
                Send(":POW:GAIN " + (value ? "ON" : "OFF"));
            }

         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual Preamplifier Preamplifier
      {
         // Only an exact "LOW" reply maps to Low; every other reply, including an empty one, maps
         // to High.
         get
         {
            string ret = Query(":POW:GAIN:BAND?");
            return ret == "LOW" ? Preamplifier.Low : Preamplifier.High;
         }
         // The enum member name is sent as the SCPI parameter text.
         set
         {
            Send(":POW:GAIN:BAND " + value.ToString());
         }
      }
      /// <summary>
      /// Exact "1" reply means auto attenuation; the setter sends ON or OFF.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual bool AttenuationAuto
      {
         get
         {
            string ret = Query("[:SENSe]:POWer[:RF]:ATTenuation:AUTO?");
            return ret == "1";
         }
         set
         {
            Send("[:SENSe]:POWer[:RF]:ATTenuation:AUTO " + (value ? "ON" : "OFF"));
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual bool ElectronicAttenuationEnabled
      {
         get
         {
            string ret = Query("[:SENSe]:POWer[:RF]:EATTenuation:STATe?");
            return ret == "1";
         }
         // Checking PreamplifierEnabled costs one query. The preamp is turned off whenever it is
         // on, even when attenuation is being disabled.
         set
         {
             if (PreamplifierEnabled)
             {
                 Send(":POW:GAIN 0");
             }
             
            Send("[:SENSe]:POWer[:RF]:EATTenuation:STATe " + (value ? "ON" : "OFF"));
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual int ElectronicAttenuation
      {
         get
         {
            string ret = Query("[:SENSe]:POWer[:RF]:EATTenuation?");
            // The cast to int truncates toward zero, so a reply of 10.9 becomes 10.
            return (int)ret.ToDouble(0);
         }
         set
         {
            Send("[:SENSe]:POWer[:RF]:EATTenuation " + value);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual int MechanicalAttenuationStep
      {
         get
         {
            string ret = Query("[:SENSe]:POWer[:RF]:ATTenuation:STEP[:INCRement]?");
            return (int)ret.ToDouble(10);
         }
         set
         {
            Send("[:SENSe]:POWer[:RF]:ATTenuation:STEP[:INCRement] " + value);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual int MechanicalAttenuation
      {
         get
         {
            string ret = Query("[:SENSe]:POWer[:RF]:ATTenuation?");
            // Same parse and truncation as ElectronicAttenuation.
            return (int)ret.ToDouble(0);
         }
         set
         {
            Send("[:SENSe]:POWer[:RF]:ATTenuation " + value);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual IFGain SpectrumIFGain
      {
         get
         {
            string ret = Query("[:SENSe]:SPECtrum:IF:GAIN?");
            // EnumScpi.Parse is given GainLow as the fallback result.
            return EnumScpi.Parse(ret, IFGain.GainLow);
         }
         set
         {
            Send("[:SENSe]:SPECtrum:IF:GAIN " + value);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual SATriggerSource SATriggerSource
      {
         get
         {
            // The current measurement name from CONF? decides where the source query goes. An
            // empty reply returns Free without any further query.
            string recallmode = Query("CONF?");
            if (recallmode.Length == 0)
            {
               return SATriggerSource.Free;
            }
            string ret = string.Empty;
            // SAN uses the plain trigger source command; any other measurement name is embedded in
            // the path. For example, "ACP" becomes ":TRIG:ACP:SOUR?".
            if (recallmode.Trim().ToUpper() == "SAN")
               ret = Query(":TRIG:SOUR?");
            else
               ret = Query(string.Format(":TRIG:{0}:SOUR?", recallmode));
            // INT is mapped to Immediate before the generic enum parse, which falls back to Free.
            if (ret == "INT")
               return  SATriggerSource.Immediate;
            return EnumScpi.Parse(ret, SATriggerSource.Free);
            
         }
         set
         {
            // The requested source is cached before anything else, so the cache changes even when
            // CONF? is empty and nothing is sent.
            triggersource = value;
            string recallmode = Query("CONF?");
            if (recallmode.Length == 0)
            {
               return;
            }
            if (Log != null)
            {
                // Matches the raw reply exactly, while the command path below trims and
                // upper-cases it, so the log line and the command can treat padded replies
                // differently.
                switch (recallmode)
                {
                    case "SAN":
                        Log.WriteLine(TraceLevel.Info, "Attention! Current measurement mode is:  Normal Swept SA");
                        break;
                    case "ACP":
                        Log.WriteLine(TraceLevel.Info, "Attention! Current measurement mode is:  ACP");
                        break;
                }
            }
            // Immediate is sent as INT and every other source as its enum name. For example,
            // Immediate under ACP sends ":TRIG:ACP:SOUR INT".
            string label = value == SATriggerSource.Immediate ? "INT" : value.ToString();
            if (recallmode.Trim().ToUpper() == "SAN")
               Send(":TRIG:SOUR " + label);
            else
               Send(string.Format(":TRIG:{0}:SOUR ", recallmode) + label);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double SATriggerDelay
      {
         get
         {
            double ret = 0.0;

            // Reading SATriggerSource queries CONF? and the source, then the delay of that source
            // is read. Free and unlisted sources give 0.
            switch (SATriggerSource)
            {
               case SATriggerSource.External1:
                   Send("TRIG:EXT1:DEL:STAT ON");
                  ret = QueryNumber("TRIG:EXT1:DEL?");
                  break;
               case SATriggerSource.External2:
                  ret = QueryNumber("TRIG:EXT2:DEL?");
                  break;
               case SATriggerSource.External3:
                  ret = QueryNumber("TRIG:EXT3:DEL?");
                  break;
               case SATriggerSource.Video:
                  ret = QueryNumber("TRIG:VID:DEL?");
                  break;
               case SATriggerSource.Line:
                  ret = QueryNumber("TRIG:LINE:DEL?");
                  break;
               case SATriggerSource.Rfburst:
                  ret = QueryNumber("TRIG:RFB:DEL?");
                  break;
               case SATriggerSource.Framing:
                  ret = QueryNumber("TRIG:FRAM:DEL?");
                  break;
               case SATriggerSource.Immediate:
                  ret = QueryNumber("TRIG:INT:DEL?");
                  break;
               default:
                  ret = 0.0;
                  break;
            }

            return ret;
         }
         set
         {
             // If the configuration is not WAV, BASIC is selected and the code waits 300 ms before
             // the trigger source is read.
             string mode = Query("CONF?");
             if (mode != "WAV")
             {
                 Log.WriteLine(TraceLevel.Verbose, "Put signal anzlyer into IQ Basic mode");
                 Send("INST BASIC");
                 Thread.Sleep(300);
             }
            // SATriggerSource is read here and again in the switch below, so each write costs two
            // rounds of CONF? and source queries.
            triggersource = SATriggerSource;
            if (triggersource == SATriggerSource.Free)
            {
               Log.Warning("Current signal analyer is \"Free Run\", trigger level is meaningless");
               return;
            }
            Log.WriteLine(TraceLevel.Info, "Changing trigger delay of current trigger source: " + triggersource);
            // For each listed source the delay state is enabled before the value is written;
            // unlisted sources send nothing.
            switch (SATriggerSource)
            {
               case SATriggerSource.External1:
                   Send("TRIG:EXT1:DEL:STAT ON");
                   SendNumber("TRIG:EXT1:DEL", value);
                  break;
               case SATriggerSource.External2:
                   Send("TRIG:EXT2:DEL:STAT ON");
                   SendNumber("TRIG:EXT2:DEL", value);
                  break;
               case SATriggerSource.External3:
                   Send("TRIG:EXT3:DEL:STAT ON");
                   SendNumber("TRIG:EXT3:DEL", value);
                  break;
               case SATriggerSource.Video:
                   Send("TRIG:VID:DEL:STAT ON");
                   SendNumber("TRIG:VID:DEL", value);
                  break;
               case SATriggerSource.Line:
                   Send("TRIG:LINE:DEL:STAT ON");
                   SendNumber("TRIG:LINE:DEL", value);
                  break;
               case SATriggerSource.Rfburst:
                   Send("TRIG:RFB:DEL:STAT ON");
                   SendNumber("TRIG:RFB:DEL", value);
                  break;
               case SATriggerSource.Framing:
                   Send("TRIG:FRAM:DEL:STAT ON");
                   SendNumber("TRIG:FRAM:DEL", value);
                  break;
               case SATriggerSource.Immediate:
                   Send("TRIG:INT:DEL:STAT ON");
                   SendNumber("TRIG:INT:DEL", value);
                  break;
               default:
                  break;
            }
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double SASampleRate
      {
         get
         {
            // Sample rate of the waveform measurement; its range is clipped in InitializeRanges,
            // and it is checked by read-back in UpdateModelToInstrument.
            return QueryNumber("[:SENSe]:WAVeform:SRATe?");
         }
         set
         {
            SendNumber("[:SENSe]:WAVeform:SRATe", value);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual WaveformFilterType WaveformFilterType
      {
         get
         {
            string ret = Query("[:SENSe]:WAVeform:DIF:FILTer:TYPE?");
            // EnumScpi.Parse is given Chan as the fallback result.
            return EnumScpi.Parse(ret, WaveformFilterType.Chan);
         }
         set
         {
            Send("[:SENSe]:WAVeform:DIF:FILTer:TYPE " + value);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double WaveformSweepTime
      {
         get
         {
            return QueryNumber("[:SENSe]:WAVeform:SWEep:TIME?");
         }
         set
         {
            SendNumber("[:SENSe]:WAVeform:SWEep:TIME", value);
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double RefLevelOffset
      {
         get
         {
            return QueryNumber(":DISPlay:WINDow:TRACe:Y:RLEVel:OFFSet?");
         }
         set
         {
            // Formatted with the invariant culture so the decimal separator is always a point; for
            // example, 1.5 is sent as "1.5" even under a locale that writes "1,5".
            Send(":DISPlay:WINDow:TRACe:Y:RLEVel:OFFSet " + value.ToString(CultureInfo.InvariantCulture));
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual bool SAContinuous
      {
         get
         {
            // Exact "1" reply means continuous sweep; the setter sends 1 or 0.
            string ret = Query(":INITiate:CONTinuous?");
            return ret == "1";
         }
         set
         {
            Send(":INITiate:CONTinuous " + (value ? "1" : "0"));
         }
      }
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public virtual double SATriggerLevel
      {
         get
         {
            // The getter always reads the internal trigger level, whatever source is active.
            return QueryNumber("TRIG:INT:LEV?");
         }
          set
          {
              // Has the same WAV check, BASIC switch and Free early return as the SATriggerDelay
              // setter; past those, it always writes the internal trigger level.
              string mode = Query("CONF?");
              if (mode != "WAV")
              {
                  Log.WriteLine(TraceLevel.Verbose, "Put signal anzlyer into IQ Basic mode");
                  Send("INST BASIC");
                  Thread.Sleep(300);
              }
              triggersource = SATriggerSource;
              if (triggersource == SATriggerSource.Free)
              {
                  Log.Warning("Current signal analyer is \"Free Run\", trigger level is meaningless");
                  return;
              }
              Log.WriteLine(TraceLevel.Info, "Changing trigger level of current trigger source: " + triggersource);
              Send("TRIG:INT:LEV " + value.ToString(CultureInfo.InvariantCulture));
          }
      }
      #endregion

      public virtual bool AdjustRange(int peakPower, string measurement)
      {
         // Prepares the waveform view: averaging off, zero gain correction, continuous sweeps, and
         // a fixed second-window scale, before the range search starts.
         Send(":SENS:WAV:AVER:STAT OFF");
         SendNumber("CORR:SA:GAIN ", 0);   
         Send(":INIT:CONT ON");
         Send("DISP:WAV:VIEW:WIND:TRAC:Y:COUP 0");
         Send("DISP:WAV:VIEW2:WIND:TRAC:Y:RLEV 0");
         Send("DISP:WAV:VIEW2:WIND:TRAC:Y:PDIV 1");
         Send("DISP:WAV:VIEW2:WIND:TRAC:Y:RPOS CENT");
         
         // The search starts 5 above peakPower and rises in steps of 5 while the ADC reports
         // overrange and the step is below the maximum. For example, with peakPower -10 and a
         // maximum of 17 it tries -5, 0, 5, 10, 15 and then 20. The last try can exceed the
         // maximum. Each try waits at least 2 s inside IsAdcOverrange.
         double step = peakPower;
         double maxRange = QueryNumber(":POW:RANG? MAX");
         bool adjustFlag = true;
         do
         {
            step += 5.0;
            Send(":POW:RANG " + step.ToString());
            adjustFlag = IsAdcOverrange("INIT:WAV");            
         } while (adjustFlag && step < maxRange);
         // Resends the final range, the same value the last loop pass sent.
         Send(":POW:RANG " + step.ToString());
         Log.WriteLine(TraceLevel.Info, "reference level adjusted: " + step + "dBm");
         // After the search the trigger is set to Immediate; a warning is logged if, 200 ms later,
         // the instrument still waits for a trigger.
         SATriggerSource = SATriggerSource.Immediate;
         Thread.Sleep(200);
         if (IsWaitingForTrigger())
         {
            Log.Warning("Detecting trigger signal");
         }         
        
         // True means the last measurement did not overrange, so the range found is usable.
         return !adjustFlag;
      }

      private bool CanUseElectronicAttenuator(double freq)
      {
         // True only with option EA3 and a frequency at or below the threshold; for example, 3.6e9
         // gives false even with the option.
         bool ret = this.HardwareResource.Has(VXT2.EA3);
         if (ret)
         {
            ret = freq <= 3590000000.0; // 3.59 GHz
         }
         return ret;
      }
      public bool IsAdcOverrange(string measurement)
      {
         // A null or empty measurement command falls back to a plain :INIT.
         if (!string.IsNullOrEmpty(measurement))
         {
            Send(measurement);
         }
         else
         {
            Send(":INIT");
         }
         // A fixed 2 s pause comes before the operation-complete query, which is given 15000 as
         // its second argument.
         Thread.Sleep(2000);
         Query("*OPC?", 15000);

         // Int32.Parse throws on a non-integer reply. The result tests bit 0x10: a reply of 18,
         // which is 0x12, gives true, and 8 gives false.
         int n = Int32.Parse(Query(":STATus:QUEStionable:INTegrity:CONDition?"));
         return (n & 0x10) > 0;
      }      

      //automatically change reference level untill overrange not occurs
      public virtual bool AutoRange(int refPower, string command)
      {
         // Runs AdjustRange up to six times, raising the starting power by 3 on each retry. For
         // example, refPower -10 tries -10, -7, -4, -1, 2 and 5. The meaning is inverted from
         // AdjustRange: true here means overrange persisted after every try.
         int initialPower = refPower;
         int trial = 0;
         bool overrangeOccurs = !AdjustRange(initialPower, command);
         while (overrangeOccurs && trial < 5)
         {
            trial++;
             initialPower += 3;
            overrangeOccurs = !AdjustRange(initialPower, command);
         }
         return overrangeOccurs;
      }

      public virtual void ConfigIQWaveform()
      {
         // Selects BASIC mode, then switches the measurement to waveform only if CONF? does not
         // already report WAV.
         Send("INST:SEL BASIC");
         string recallmode = Query("CONF?");
         if (recallmode != "WAV")
         {
            Send("CONF:WAV");
         }
      }
      /// <summary>
      /// Rounds a value up to the next multiple of step: Ceil(10, 4) is 12 because 10 % 4 is 2, and
      /// Ceil(8, 4) stays 8. Any negative value returns 0, and a step of 0 throws
      /// DivideByZeroException.
      /// </summary>
      private static int Ceil(int value, int step)
      {
         int result = value;
         int compare = value % step;
         if (compare != 0)
            result = value + step - compare;
         if (value < 0)
            result = 0;
         return result;
      }

      #endregion
      /// <summary>
      /// The float buffer must be a nonzero multiple of 4 long. DoCapture treats each pair of
      /// floats as one sample, so a length of 8 holds 4 samples.
      /// </summary>
      public virtual int Capture(float[] buffer)
      {
         if (buffer == null)
         {
            throw new ArgumentNullException("buffer");
         }
         if (buffer.Length % 4 != 0 || buffer.Length == 0)
         {
            throw new ArgumentException("Invalid buffer Length.");
         }

         return DoCapture(buffer);
      }

      /// <summary>
      /// The complex buffer must have a nonzero even length; each element holds one sample.
      /// </summary>
      public virtual int Capture(ComplexF[] buffer)
      {
         if (buffer == null)
         {
            throw new ArgumentNullException("buffer");
         }
         if (buffer.Length % 2 != 0 || buffer.Length == 0)
         {
            throw new ArgumentException("Invalid buffer Length.");
         }

         return DoCapture(buffer);
      }
                    
      /// <summary>
      /// Reconnects if needed and forces auto calibration off, which throws if it stays on. It then
      /// sets 32-bit real format, remembering whether the format was changed, and sets the byte
      /// order, remembering whether the original was not SWAP. After one waveform acquisition and
      /// block fetch, only the format settings that were changed are restored.
      /// </summary>
      private int DoCapture(System.Array buffer)
      {
         float[] fbuf = buffer as float[];
         ComplexF[] cbuf = buffer as ComplexF[];

         if (fbuf == null && cbuf == null)
         {
            throw new InvalidOperationException("The buffer should be array of float or ComplexF.");
         }

         if (!HardwareResource.Connected)
         {
             HardwareResource.UpdateConnection(this);
         }

         CalibrationOff();

         string strFormatData = Query(":FORMat:DATA?");
         bool bSetFormatData = false;

         if (strFormatData != "REAL,32")
         {
             Send(":FORMat:DATA REAL,32");
             bSetFormatData = true;
         }

         string strFormatBorder = Query(":FORMat:BORDer?");
         bool bSetFormatBorder = strFormatBorder != "SWAP";

            Send(":FORMat:BORDer NORM");
            Send(":FORMat:BORDer SWAP");

         Send("INITiate:WAVeform");

         int numberReturned = 0;
         // A null block, or one of 8 bytes or fewer, leaves numberReturned at 0, and the buffer is
         // left untouched.
         byte[] fetchBlock = QueryBlock("FETCh:WAVeform0?", 0);
         if (fetchBlock != null && fetchBlock.Length > 8)
         {
             // Each sample occupies 8 bytes of the block. For example, an 800-byte block holds 100
             // samples; a float buffer of 120 holds 60, so 60 samples, or 480 bytes, are copied.
             int length = fetchBlock.Length >> 3;
             int size = fbuf != null ? fbuf.Length >> 1 : 0;
             size = cbuf != null ? cbuf.Length : size;
             numberReturned = Math.Min(length, size);

             if (fbuf != null)
             {
                 // Raw byte copy of numberReturned times 8 bytes into the float array, which fills
                 // two floats per sample.
                 Buffer.BlockCopy(fetchBlock, 0, fbuf, 0, numberReturned << 3);
             }
             else
             {
                 // Function.Copy fills the complex buffer with the same byte count as the float
                 // path.
                 Function.Copy(fetchBlock, 0, cbuf, 0, numberReturned << 3);
             }
         }
            
         #region Recovery

         // Sends back the byte order reply recorded earlier, but only when it was not SWAP.
         if (bSetFormatBorder)
         {
            Send( ":FORMat:BORDer " + strFormatBorder);
         }

         // Restores the original data format only if it had been changed to REAL,32.
         if (bSetFormatData)
         {
            Send(":FORMat:DATA " + strFormatData);
         }
         #endregion
         return numberReturned;
      }

      public virtual void CalibrationOff()
      {
         Send(":CALibration:AUTO OFF");
         // The state is read back with 60000 passed as the second argument; any reply other than
         // exactly OFF throws InvalidOperationException before the alert setting is sent.
         string ret = Query(":CALibration:AUTO?", 60000);
         if (ret != "OFF")
         {
            throw new InvalidOperationException(":CALibration:AUTO should be off.");
         }
         Send(":CALibration:AUTO:ALERt NONE");
      }

      public virtual void ConfigAcp()
      {
         // Switches to the SA mode and configures the ACP measurement, with no checks or
         // read-back.
         Send("INST:SEL SA");
         Send("CONF:ACP");
      }

      /// <summary>
      /// Same generator and analyzer steps as QueryRanges, but it never reconnects and it also
      /// clips the analyzer sample rate setting.
      /// </summary>
      public override void InitializeRanges(InstrumentModel model)
      {
         VXT2_SGModel sg = model as VXT2_SGModel;
         VXT2_SAModel sa = model as VXT2_SAModel;
         if (sg != null)
         {
            string mode = Query("INST:SEL?");
            if (mode != "BASIC")
            {
               Send("INST:SEL BASIC");
            }

            ClipRange(sg.FrequencySetting, ":SOURce:FREQuency");
            ClipRange(sg.AmplitudeSetting, ":SOURce:POWer");
            ClipRange(sg.IQGainSetting, ":SOURce:RADio:ARB:IQADjustment:GAIN");
            ClipRange(sg.IQDelaySetting, ":SOURce:RADio:ARB:IQADjustment:DELay");
            ClipRange(sg.SampleClockSetting, ":SOURce:RADio:ARB:SCLock:RATE");
            ClipRange(sg.BaseBandPowerSetting, ":SOURce:RADio:ARB:BASeband:POWer");
         }

         if (sa != null)
         {
            string mode = Query("INST:SEL?");
            if (mode != "BASIC")
            {
               Send("INST:SEL BASIC");
            }

            ClipRange(sa.FrequencySetting, "[:SENSe]:FREQuency:CENTer");
            ClipRange(sa.SampleRateSetting, "[:SENSe]:WAVeform:SRATe");
         }
      }

      public virtual void CheckWaveformCapability(WaveformProfile waveformProfile)
      {
         // Queries the instrument maxima for sample clock rate, frequency and power first. A
         // sample rate above the maximum throws, while power or frequency above their maxima only
         // warn, since the instrument clips them on write. All comparisons are strict, so a value
         // equal to the maximum passes.
         double sampleRate = QueryNumber(":SOURce:RADio:ARB:SCLock:RATE? MAX");
         double freq = QueryNumber(":SOURce:FREQuency? MAX");
         double power = QueryNumber(":SOURce:POWer? MAX");

         if (waveformProfile.SampleRate > sampleRate)
         {
            throw new Exception("Waveform sample rate exceeds maxmial value of VXT2");
         }

         if (waveformProfile.SgPower > power)
         {
            Log.Warning("Amplitude value exceeds maxmial value of VXT2 and will be clipped");
         }

         if (waveformProfile.SgFrequency > freq)
         {
            Log.Warning("Frequency value exceeds maxmial value of VXT2 and will be clipped");
         }
      }

      public Hardware.Capture.AcpResult MeasureAcp()
      {
         Hardware.Capture.AcpResult result = new Hardware.Capture.AcpResult();
         return result;
      }
   }
}

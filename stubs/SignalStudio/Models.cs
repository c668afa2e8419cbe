// Stand-in for the signal-studio host framework: models, the application with its services, and the log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SignalStudio
{
   #region ModelBase

   public abstract class ModelBase
   {
      protected Log log;
      private List<Setting> settingList;
      private bool coupling;

      public string Name { get; set; }

      public string DisplayName { get; set; }

      public ModelBase Parent { get; private set; }

      /// <summary>The settings of the model: its public setting fields, unless another list was handed over.</summary>
      public IList<Setting> SettingList
      {
         get
         {
            if (this.settingList == null)
            {
               this.settingList = this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                  .Where(x => typeof(Setting).IsAssignableFrom(x.FieldType))
                  .Select(x => (Setting)x.GetValue(this))
                  .Where(x => x != null)
                  .ToList();
            }
            return this.settingList;
         }
      }

      public static Setting<TSub> CreateModelSetting<TModel, TSub>(Expression<Func<TModel, TSub>> property, TSub value)
         where TSub : ModelBase
      {
         var setting = new Setting<TSub>(((MemberExpression)property.Body).Member.Name) { Visible = false };
         setting.Init(value);
         return setting;
      }

      public Setting<TSub> CreateModelSetting<TModel, TSub>(Expression<Func<TModel, TSub>> property)
         where TSub : ModelBase
      {
         return CreateModelSetting(property, null);
      }

      public void UpdateSettingList(IList<Setting> settings)
      {
         this.settingList = settings.ToList();
      }

      public IEnumerable<Setting> SortedSettings()
      {
         return this.SettingList.OrderBy(x => x.Category).ThenBy(x => x.DisplayIndex);
      }

      /// <summary>Puts the model under a parent: its settings and sub-models then couple through the top model.</summary>
      public void Attach(ModelBase parent)
      {
         this.Parent = parent;
         foreach (var setting in this.SettingList)
         {
            setting.PropertyChanged += (sender, e) =>
            {
               if (e.PropertyName == "Value")
                  this.OnSettingChanged((Setting)sender);
            };
            var subModel = setting.ObjectValue as ModelBase;
            if (subModel != null)
               subModel.Attach(this);
         }
      }

      public T Ancestor<T>() where T : class
      {
         for (var model = this.Parent; model != null; model = model.Parent)
         {
            var found = model as T;
            if (found != null)
               return found;
         }
         return null;
      }

      public T Get<T>() where T : class
      {
         var application = this as ApplicationBase ?? this.Ancestor<ApplicationBase>();
         return application == null ? null : application.GetService(typeof(T)) as T;
      }

      public IDisposable BeginEdit(MethodBase method = null, params object[] arguments)
      {
         return new EditScope(this, method);
      }

      public virtual void Couple(Setting currentSetting)
      {
         // a model without rules of its own has nothing to couple
      }

      private void OnSettingChanged(Setting setting)
      {
         var top = this;
         while (top.Parent != null && !(top.Parent is ApplicationBase))
            top = top.Parent;
         if (top.coupling)
            return;
         top.coupling = true;
         try
         {
            top.Couple(setting);
         }
         finally
         {
            top.coupling = false;
         }
      }

      /// <summary>Traces the begin and end of an edit of the model.</summary>
      private sealed class EditScope : IDisposable
      {
         private readonly Log log;
         private readonly string name;

         public EditScope(ModelBase model, MethodBase method)
         {
            this.log = model.Get<Log>();
            this.name = model.GetType().Name + (method == null ? string.Empty : "." + method.Name);
            this.log?.WriteLine(TraceLevel.Verbose, "begin " + this.name);
         }

         public void Dispose()
         {
            this.log?.WriteLine(TraceLevel.Verbose, "end " + this.name);
         }
      }
   }

   #endregion

   #region Application

   public class ApplicationBase : ModelBase, IServiceProvider
   {
      private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

      public void AddService(Type type, object service)
      {
         this.services[type] = service;
      }

      public object GetService(Type serviceType)
      {
         object service;
         return this.services.TryGetValue(serviceType, out service) ? service : null;
      }
   }

   public class InstrumentService
   {
      public InstrumentService(IEnumerable<Instrument> instruments)
      {
         this.Instruments = instruments.ToList();
      }

      public IEnumerable<Instrument> Instruments { get; private set; }
   }

   #endregion

   #region InstrumentModel

   public abstract class InstrumentModel : ModelBase
   {
      private Instrument driver;

      public Setting<string> AddressSetting = new Setting<string>("Address") { DisplayName = "Address", Category = "1. Instrument" }.Init(string.Empty);
      public Setting<string> IdentitySetting = new Setting<string>("Identity") { DisplayName = "Identity", Category = "1. Instrument", IsReadOnly = true };
      public BoolSetting IsConnectedSetting = new BoolSetting("IsConnected") { DisplayName = "Connected", Category = "1. Instrument", Visible = false };

      public abstract IEnumerable<string> SupportedInstruments { get; }

      public string Address
      {
         get { return this.AddressSetting.Value; }
         set { this.AddressSetting.Value = value; }
      }

      public string Identity
      {
         get { return this.IdentitySetting.Value; }
         set { this.IdentitySetting.Value = value; }
      }

      public bool IsConnected
      {
         get { return this.IsConnectedSetting.Value; }
         set { this.IsConnectedSetting.Value = value; }
      }

      /// <summary>A clone of the application's driver that supports this model.</summary>
      public Instrument DefaultDriver
      {
         get
         {
            var service = this.Get<InstrumentService>();
            var instrument = service == null ? null : service.Instruments.FirstOrDefault(x => this.SupportedInstruments.Contains(x.GetType().Name));
            return instrument == null ? null : instrument.Clone() as Instrument;
         }
      }

      public Instrument Driver
      {
         get { return this.driver ?? (this.driver = this.DefaultDriver); }
         set { this.driver = value; }
      }

      public virtual void Connect(Instrument instrument = null)
      {
         using (this.BeginEdit(MethodBase.GetCurrentMethod(), instrument))
         {
            this.DoConnect(instrument ?? this.Driver);
         }
      }

      protected abstract void DoConnect(Instrument instrument);

      public override void Couple(Setting currentSetting)
      {
         base.Couple(currentSetting);
         this.Driver?.Couple(this, currentSetting);
      }
   }

   /// <summary>The host's model of a plain RF signal generator.</summary>
   public class RFSignalGeneratorModel : InstrumentModel
   {
      public Setting<string> ConfigurationTypeSetting = new Setting<string>("ConfigurationType") { DisplayName = "Configuration" }.Init(string.Empty);

      public string ConfigurationType
      {
         get { return this.ConfigurationTypeSetting.Value; }
         set { this.ConfigurationTypeSetting.Value = value; }
      }

      public override IEnumerable<string> SupportedInstruments
      {
         get { return new[] { this.ConfigurationType }; }
      }

      protected override void DoConnect(Instrument instrument)
      {
         instrument.HardwareResource.UpdateConnection(instrument);
         this.IsConnected = instrument.HardwareResource.Connected;
         this.Identity = instrument.HardwareResource.Identity;
      }
   }

   #endregion

   #region Log

   public class Log
   {
      private readonly TextWriter writer;

      public Log(TextWriter writer)
      {
         this.writer = writer;
         this.Level = TraceLevel.Info;
      }

      public TraceLevel Level { get; set; }

      public void WriteLine(TraceLevel level, string text)
      {
         if (level == TraceLevel.Off || level > this.Level)
            return;
         lock (this.writer)
         {
            this.writer.WriteLine("[" + level + "] " + text);
            this.writer.Flush();
         }
      }

      public void Info(string format, params object[] args)
      {
         this.WriteLine(TraceLevel.Info, args.Length == 0 ? format : string.Format(format, args));
      }

      public void Warning(string text)
      {
         this.WriteLine(TraceLevel.Warning, text);
      }

      public void Error(Exception exception)
      {
         this.WriteLine(TraceLevel.Error, exception.Message);
      }
   }

   #endregion

   #region Enumerations

   public enum SATriggerSource
   {
      Auto, Free, Immediate, Video, Line, Rfburst, Framing, External1, External2, External3, Ext1, Ext2, Ext3, Intif
   }

   public enum AutoManual { Auto, Manual }

   public enum PowerSearchReference { FIX, RMS, MOD, Average }

   public enum MarkerRouting { NONE, M1, M2, M3, M4, RfBlank, AlcHold }

   public enum TriggerType { Continuous, Triggered, Gated, StepAdvanced, Level, Edge }

   public enum Continuous { Free, Triggered, Resetted, Continuous }

   public enum Polarity { POS, NEG, Positive = POS, Negative = NEG }

   public enum VcoClock { Internal, External }

   public enum Preamplifier { Low, High }

   public enum IFGain { GainLow, GainHigh }

   public enum WaveformFilterType { Normal, Chan }

   public enum ErrorLevel { None, Warning, Error }

   public enum Channel { Channel1, Channel2 }

   #endregion
}

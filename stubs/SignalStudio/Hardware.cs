// Stand-in for the signal-studio host framework: capture and playback models, connections and engines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SignalStudio.Engine;
using SignalStudio.Engine.Base;
using SignalStudio.Hardware.Capture;

namespace SignalStudio
{
   /// <summary>The instruments that a hardware model hands to its engines, by type.</summary>
   public class Connection : IServiceProvider, IDisposable
   {
      private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

      public SignalAnalyzer SA
      {
         get { return this.Get<SignalAnalyzer>(); }
      }

      public void AddService(Type type, object service)
      {
         this.services[type] = service;
      }

      public T Get<T>() where T : class
      {
         return this.GetService(typeof(T)) as T;
      }

      public object GetService(Type serviceType)
      {
         object service;
         return this.services.TryGetValue(serviceType, out service) ? service : null;
      }

      public void Dispose()
      {
         foreach (var service in this.services.Values.OfType<IDisposable>())
            service.Dispose();
         this.services.Clear();
      }
   }

   public abstract class WaveformCapture
   {
      protected WaveformCapture(IServiceProvider serviceProvider, double frequency, SATriggerSource triggerSource, double triggerDelay, double sampleRate,
         AutoManual refPowerMode, int refPower, long capturedLength, bool mirrorSpectrumEnabled, bool fastCaptureEnabled, double triggerLevel)
      {
         this.Log = (Log)serviceProvider.GetService(typeof(Log));
         this.Frequency = frequency;
         this.TriggerSource = triggerSource;
         this.TriggerDelay = triggerDelay;
         this.SampleRate = sampleRate;
         this.MirrorSpectrumEnabled = mirrorSpectrumEnabled;
      }

      public Log Log { get; private set; }
      public double Frequency { get; private set; }
      public SATriggerSource TriggerSource { get; private set; }
      public double TriggerDelay { get; private set; }
      public double SampleRate { get; private set; }
      public bool MirrorSpectrumEnabled { get; private set; }

      /// <summary>Peak power (dBm) of the signal measured by the last capture.</summary>
      public double IQMeasurePeakPower { get; protected set; }

      public abstract Complex[] CaptureIQWaveform(Connection connection, int numSamples);
   }
}

namespace SignalStudio.Engine.Base
{
   /// <summary>A measurement or processing step that runs on a connection.</summary>
   public abstract class EngineBase
   {
      public Log Log { get; set; }

      public abstract void Run(Connection connection = null);
   }
}

namespace SignalStudio.Hardware
{
   #region HardwareModel

   public abstract class HardwareModel : ModelBase
   {
      public int Sequence { get; set; }
      public abstract string Address { get; set; }
      public abstract bool IsConnected { get; }
      public abstract bool IsScpi { get; }
      public abstract double Frequency { get; set; }

      public abstract IEnumerable<InstrumentModel> SubModels();
      public abstract bool Connect(Connection connection = null);
      public abstract void Disconnect(Connection connection = null);
      public abstract Connection Build(Connection connection);
      public abstract object CreateViewModel();
      public abstract void UpdateToModel(InstrumentModel destModel);
   }

   #endregion

   #region CaptureModel

   public abstract class CaptureModel : HardwareModel
   {
      private readonly Dictionary<Type, EngineBase> engines = new Dictionary<Type, EngineBase>();
      private bool enginesInitialized;

      public abstract long CaptureLength { get; set; }
      public abstract int RefPower { get; set; }
      public abstract AutoManual RefPowerMode { get; set; }
      public abstract double SampleRate { get; set; }
      public abstract SATriggerSource TriggerSource { get; set; }
      public abstract double TriggerDelay { get; set; }

      /// <summary>Peak power (dBm) that the last Capture measured.</summary>
      public double IQMeasurePeakPower { get; private set; }

      public abstract WaveformCapture CreateIQCapture();
      public abstract void UpdateModelToInstrument(Connection connection);
      public abstract void RunAcp(Acp acp);
      protected abstract void InitializeEngines();

      protected void AddEngine(Type type, EngineBase engine)
      {
         this.engines[type] = engine;
      }

      public T GetEngine<T>() where T : EngineBase
      {
         if (!this.enginesInitialized)
         {
            this.enginesInitialized = true;
            this.InitializeEngines();
         }
         EngineBase engine;
         return this.engines.TryGetValue(typeof(T), out engine) ? (T)engine : null;
      }

      /// <summary>Applies the model to the instrument and captures CaptureLength I/Q samples.</summary>
      public Complex[] Capture()
      {
         using (var connection = this.Build(null))
         {
            this.UpdateModelToInstrument(connection);
            var capture = this.CreateIQCapture();
            var samples = capture.CaptureIQWaveform(connection, (int)this.CaptureLength);
            this.IQMeasurePeakPower = capture.IQMeasurePeakPower;
            return samples;
         }
      }
   }

   #endregion

   #region PlaybackModel

   public abstract class PlaybackModel : HardwareModel
   {
      public bool MirrorSpectrumEnabled { get; set; }
      public abstract double Amplitude { get; set; }
      public abstract double SampleClock { get; set; }
      public abstract Instrument Driver { get; set; }

      public abstract DoubleSetting GetFrequencySetting();
      public abstract bool CanSupportAmplitude();
      public abstract bool CanSupportVoltage();
      public abstract bool CanSupportPowerSweep();
      public abstract bool CanSupportPowerServo();
      public abstract bool CanSupportBurstShapeMasking();
      public abstract bool CanSupportEnvelopeTracking();
      public abstract bool CanSupportRealtime();
      public abstract void Prepare(Connection connection);
      public abstract bool Download(Complex[] iqWaveform, string instrumentFileName);
      public abstract bool Download(string pcFileName, string instrumentFileName);
      public abstract void SelectWaveform(Connection connection, string waveformName);
      public abstract bool Play(Connection connection, double rms);
      public abstract IQDownloader CreateDownloader();
      public abstract string GetExtOptions();
      public abstract string CheckError(CaptureModel capture);

      /// <summary>Takes the instrument's ranges into the sub-models' settings.</summary>
      public void UpdateLocalSettings()
      {
         foreach (var model in this.SubModels())
            model.Driver.InitializeRanges(model);
      }
   }

   #endregion

   #region Downloading

   public abstract class IQDownloader : EngineBase
   {
      protected IQDownloader(ExportServiceBase exportService)
      {
         this.ExportService = exportService;
      }

      public ExportServiceBase ExportService { get; private set; }

      public bool MirrorSpectrumEnabled { get; set; }

      public SmallWaveform64 Waveform { get; set; }
   }

   public class DownloadProgressReportEventArgs : EventArgs
   {
      public DownloadProgressReportEventArgs(double progress)
      {
         this.Progress = progress;
      }

      public double Progress { get; private set; }

      public bool Cancel { get; set; }
   }

   public class FileDownloader
   {
      public event EventHandler<DownloadProgressReportEventArgs> DownloadProgressReport;

      public bool CurrentDownloadCanceled { get; set; }

      /// <summary>Reports progress; false when a listener cancelled the download.</summary>
      public bool OnDownloadProgressReport(object sender, DownloadProgressReportEventArgs args)
      {
         this.DownloadProgressReport?.Invoke(sender, args);
         return !args.Cancel;
      }
   }

   #endregion
}

namespace SignalStudio.Hardware.Capture
{
   #region Engines

   public abstract class Acp : EngineBase
   {
      protected Acp(IServiceProvider provider)
      {
         this.Log = (Log)provider.GetService(typeof(Log));
         this.Result = new AcpResult();
         this.ReferenceBW = 3.84e6;
         this.OffsetFrequencies = new List<double> { 5e6, 10e6 };
         this.OffsetBandwidths = new List<double> { 3.84e6, 3.84e6 };
      }

      public AcpResult Result { get; private set; }
      public bool IsResultValid { get; protected set; }
      public double RefLevelOffset { get; set; }
      public double ReferenceBW { get; set; }
      public List<double> OffsetFrequencies { get; private set; }
      public List<double> OffsetBandwidths { get; private set; }

      protected string GetOffsetStates()
      {
         return string.Join(",", this.OffsetFrequencies.Select(x => "1"));
      }

      protected string GetOffsetFreq()
      {
         return string.Join(",", this.OffsetFrequencies.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
      }

      protected string GetOffsetBWs()
      {
         return string.Join(",", this.OffsetBandwidths.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
      }

      /// <summary>A span that holds the carrier and the outermost offset band.</summary>
      protected double GetSpan()
      {
         return 2 * this.OffsetFrequencies.Select((f, i) => f + this.OffsetBandwidths[i] / 2).Concat(new[] { this.ReferenceBW / 2 }).Max();
      }
   }

   public abstract class Ranger : EngineBase
   {
      protected Ranger(CaptureModel model)
      {
         this.CaptureModel = model;
         this.Log = model.Get<Log>();
      }

      public CaptureModel CaptureModel { get; private set; }
   }

   public class AcpResult
   {
      public ExtendedResults ExtendedResults { get; set; }
   }

   public class ExtendedResults
   {
      public string ACP_1_result { get; set; }
      public string ACP_2_result { get; set; }
      public string ACP_3_result { get; set; }
      public string ACP_4_result { get; set; }
      public string ACP_7_result { get; set; }
      public double ACP_CF_result { get; set; }
      public double ACP_Span_result { get; set; }
      public double ACP_Ref_result { get; set; }
      public double RBW { get; set; }
      public double VBW { get; set; }
      public double ST { get; set; }
   }

   #endregion
}

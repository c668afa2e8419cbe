// The host's part, and no more: builds the application with its services, composes the plug-in's
// models through MEF, attaches them and runs the commands that the host's screens would make.
// Usage: Vxt2Host <address> <command>... (connect, options, capture <samples> <rate> [file.csv], range,
//        acp, download <file.wfm|file.csv> <name>, play, check, disconnect)
using System;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SignalStudio;
using SignalStudio.Engine;
using SignalStudio.Framework.Results;
using SignalStudio.Hardware;
using SignalStudio.Hardware.Capture;

namespace Vxt2Host
{
   /// <summary>
   /// Composes the plug-in's capture and playback models into one application and replays text
   /// commands against them; Setup has to build the object before Run, because every command goes
   /// through the models, services and output writer it sets.
   /// </summary>
   public class Host
   {
      public ApplicationBase Application { get; private set; }

      public CaptureModel Capture { get; private set; }

      public PlaybackModel Playback { get; private set; }

      public TextWriter Output { get; private set; }

      #region Setup

      public static Host Setup(string address, TextWriter output)
      {
         Type[] types;
         try
         {
            // GetTypes throws ReflectionTypeLoadException if any type fails to load. The
            // exception's Types array then holds null for each failed type, so dropping the nulls
            // keeps every type that did load for the catalog.
            types = typeof(VXT2).Assembly.GetTypes();
         }
         catch (ReflectionTypeLoadException e)
         {
            // under Mono the WPF views do not load; the rest does
            types = e.Types.Where(t => t != null).ToArray();
         }
         var container = new CompositionContainer(new TypeCatalog(types));

         var application = new ApplicationBase { Name = "Signal Studio" };
         application.AddService(typeof(Log), new Log(output));
         application.AddService(typeof(InstrumentService), new InstrumentService(container.GetExportedValues<Instrument>()));
         application.AddService(typeof(ExportServiceBase), new ExportServiceBase());
         application.AddService(typeof(WaveformReader), new WaveformReader());
         application.AddService(typeof(MatlabModel), new MatlabModel());

         // Single() throws unless the catalog exports exactly one CaptureModel and one
         // PlaybackModel. Both models are attached only after every service is registered on the
         // application.
         var host = new Host
         {
            Application = application,
            Capture = container.GetExportedValues<CaptureModel>().Single(),
            Playback = container.GetExportedValues<PlaybackModel>().Single(),
            Output = output
         };
         host.Capture.Attach(application);
         host.Playback.Attach(application);
         // The analyzer side and the generator side get the same address, so both talk to the one
         // instrument named on the command line.
         host.Capture.Address = address;
         host.Playback.Address = address;
         return host;
      }

      #endregion

      #region Commands

      /// <summary>
      /// Commands run left to right, and the first exception stops the rest. Capture and download
      /// consume their parameters by advancing i. For capture 1000 1e6 out.csv play, the loop reads
      /// capture at 0, its parameters at 1 to 3 and play at 4. A missing parameter throws
      /// IndexOutOfRangeException.
      /// </summary>
      public void Run(string[] commands)
      {
         for (var i = 0; i < commands.Length; i++)
         {
            switch (commands[i])
            {
               case "connect":
                  this.Output.WriteLine("analyzer connected: " + this.Capture.Connect());
                  this.Output.WriteLine("generator connected: " + this.Playback.Connect());
                  this.Output.WriteLine("identity: " + this.Playback.Driver.HardwareResource.Identity);
                  break;
               case "options":
                  this.Output.WriteLine("options: \"" + this.Playback.Driver.HardwareResource.Options + "\", external options: \"" + this.Playback.GetExtOptions() + "\"");
                  break;
               case "capture":
                  // Invariant culture makes 1e6 or 2.5 parse the same on any system locale.
                  this.Capture.CaptureLength = long.Parse(commands[++i], CultureInfo.InvariantCulture);
                  this.Capture.SampleRate = double.Parse(commands[++i], CultureInfo.InvariantCulture);
                  var samples = this.Capture.Capture();
                  // Only the average power from this call is printed; the peak comes from the
                  // capture model's own property.
                  StaticMethods.CalculatePAPR(samples, out double papr, out double averagePower);
                  this.Output.WriteLine("captured {0} samples, average power {1:F2} dBm, peak power {2:F2} dBm", samples.Length, averagePower, this.Capture.IQMeasurePeakPower);
                  // The file name is taken only when the next word ends in .csv, in any case. So
                  // capture 1000 1e6 play leaves play to run as the next command.
                  if (i + 1 < commands.Length && commands[i + 1].EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                     new IQTextFile(commands[++i]).WriteComplex64(samples);
                  break;
               case "range":
                  this.RunEngine(this.Capture.GetEngine<Ranger>());
                  // The range is read back by a query straight to the instrument singleton, not
                  // from the Ranger engine.
                  this.Output.WriteLine("range: {0} dBm", VXT2.getInstance().QueryNumber(":POWer:RANGe?"));
                  break;
               case "acp":
                  var acp = this.Capture.GetEngine<Acp>();
                  this.RunEngine(acp);
                  var r = acp.Result.ExtendedResults;
                  this.Output.WriteLine(acp.IsResultValid
                     ? string.Format(CultureInfo.InvariantCulture, "ACP: {0} | {1} | {2} | {3} | {4}; CF {5} Hz, span {6} Hz, ref {7} dBm, RBW {8} Hz, VBW {9} Hz, sweep {10} s", r.ACP_1_result, r.ACP_2_result, r.ACP_3_result, r.ACP_4_result, r.ACP_7_result, r.ACP_CF_result, r.ACP_Span_result, r.ACP_Ref_result, r.RBW, r.VBW, r.ST)
                     : "ACP: no result");
                  break;
               case "download":
                  var file = commands[++i];
                  var name = commands[++i];
                  // A .wfm path is handed to the generator as a file; anything else is read as
                  // text I/Q samples and sent as data. The query afterwards shows which waveform
                  // the generator has selected.
                  var stored = file.EndsWith(".wfm", StringComparison.OrdinalIgnoreCase)
                     ? this.Playback.Download(file, name)
                     : this.Playback.Download(new IQTextFile(file).ReadComplex64(), name);
                  this.Output.WriteLine("downloaded {0} as {1}: {2}, selected {3}", file, name, stored, VXT2.getInstance().Query("SOURce:RADio:ARB:WAVeform?"));
                  break;
               case "play":
                  // The connection from Build is disposed as soon as Play returns or throws.
                  using (var connection = this.Playback.Build(null))
                  {
                     this.Output.WriteLine("playing: " + this.Playback.Play(connection, 0));
                  }
                  break;
               case "check":
                  var error = this.Playback.CheckError(this.Capture);
                  this.Output.WriteLine("check: " + (error.Length == 0 ? "analyzer and generator match" : error));
                  break;
               case "disconnect":
                  this.Capture.Disconnect();
                  this.Playback.Disconnect();
                  this.Output.WriteLine("disconnected: analyzer {0}, generator {1}", !this.Capture.IsConnected, !this.Playback.IsConnected);
                  break;
               default:
                  throw new ArgumentException("Unknown command: " + commands[i]);
            }
         }
      }

      /// <summary>
      /// Opens a connection from the capture model for one engine run and disposes it when Run
      /// returns or throws; range and acp both go through here.
      /// </summary>
      private void RunEngine(SignalStudio.Engine.Base.EngineBase engine)
      {
         using (var connection = this.Capture.Build(null))
         {
            engine.Run(connection);
         }
      }

      #endregion

      /// <summary>
      /// Returns exit code 2 with no arguments, 1 when a command throws, and 0 otherwise. The first
      /// argument is the address and the rest are commands.
      /// </summary>
      public static int Main(string[] args)
      {
         if (args.Length < 1)
         {
            Console.Error.WriteLine("usage: Vxt2Host <address> <command>...");
            return 2;
         }
         var host = Setup(args[0], Console.Out);
         try
         {
            host.Run(args.Skip(1).ToArray());
         }
         catch (Exception e)
         {
            // The failure goes to the Log service that Setup created over Console.Out; exceptions
            // thrown by Setup itself fall outside this try.
            host.Application.Get<Log>().Error(e);
            return 1;
         }
         return 0;
      }
   }
}

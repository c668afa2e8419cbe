// Stand-in of the VXT2 instrument (M9410A/M9411A) for tests and the example; not the real instrument firmware.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Vxt2Simulator
{
   /// <summary>
   /// The device state shared by all connections, and the handling of every SCPI command and query.
   /// Every public member takes the one lock.
   /// </summary>
   internal sealed partial class Instrument
   {
      private const string DefaultDirectory = @"D:\Users\Instrument\Documents\Waveforms";
      private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

      private readonly object sync = new object();
      private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
      private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
      private readonly List<PlayWaveform> playMemory = new List<PlayWaveform>();
      private string selectedWaveform = string.Empty;
      private bool saLicensed;
      private long arbMemoryBytes = 512L * 1024 * 1024;

      public Instrument()
      {
         Reset();
      }

      #region Tables

      private sealed class Range
      {
         public double Default;
         public double Min;
         public double Max;
      }

      private static readonly Dictionary<string, Range> Numeric = new Dictionary<string, Range>(StringComparer.Ordinal)
      {
         { "SOUR:FREQ", new Range { Default = 1e9, Min = 380e6, Max = 6e9 } },
         { "SOUR:POW", new Range { Default = -10, Min = -150, Max = 20 } },
         { "SOUR:RAD:ARB:IQAD:GAIN", new Range { Default = 0, Min = -1, Max = 1 } },
         { "SOUR:RAD:ARB:IQAD:DEL", new Range { Default = 0, Min = -4e-7, Max = 4e-7 } },
         { "SOUR:RAD:ARB:SCL:RATE", new Range { Default = 100e6, Min = 1e3, Max = 1.25e9 } },
         { "SOUR:RAD:ARB:BAS:POW", new Range { Default = 0, Min = -50, Max = 0 } },
         { "SOUR:RAD:ARB:RSC", new Range { Default = 70, Min = 1, Max = 100 } },
         { "FREQ:CENT", new Range { Default = 1e9, Min = 330e6, Max = 6e9 } },
         { "WAV:SRAT", new Range { Default = 10e6, Min = 1e3, Max = 300e6 } },
         { "WAV:SWE:TIME", new Range { Default = 1e-3, Min = 1e-6, Max = 10 } },
         { "POW:RANG", new Range { Default = 0, Min = -160, Max = 30 } },
      };

      private static readonly Dictionary<string, string> TextDefaults = new Dictionary<string, string>(StringComparer.Ordinal)
      {
         { "INST:SEL", "BASIC" },
         { "CONF", "SAN" },
         { "FORM:DATA", "ASC,8" },
         { "FORM:BORD", "NORM" },
         { "CAL:AUTO", "ON" },
         { "OUTP", "0" },
         { "OUTP:MOD", "0" },
         { "SOUR:RAD:ARB", "0" },
         { "SOUR:RAD:ARB:TRIG:TYPE", "CONT" },
         { "DISP:ACP:VIEW:WIND:TRAC:Y:RLEV", "0" },
         { "ACP:CARR:LIST:WIDT", "5000000" },
         { "ACP:CARR:LIST:BAND", "5000000" },
         { "ACP:OFFS:LIST", "5000000,10000000" },
         { "ACP:OFFS:LIST:BAND", "5000000,5000000" },
         { "ACP:OFFS:LIST:STAT", "1,1" },
         { "ACP:FREQ:SPAN", "30000000" },
         { "ACP:BAND:AUTO", "1" },
         { "ACP:BAND", "30000" },
         { "ACP:BAND:VID:AUTO", "1" },
         { "ACP:BAND:VID", "300000" },
         { "ACP:SWE:TIME:AUTO", "1" },
         { "ACP:SWE:TIME", "0.1" },
      };

      #endregion

      #region Licence and memory

      public long ArbMemoryBytes
      {
         get { lock (sync) { return arbMemoryBytes; } }
         set { lock (sync) { arbMemoryBytes = value; } }
      }

      public void InstallSaLicense()
      {
         lock (sync)
         {
            saLicensed = true;
         }
      }

      private void Reset()
      {
         values.Clear();
         foreach (var pair in TextDefaults)
         {
            values[pair.Key] = pair.Value;
         }
         foreach (var pair in Numeric)
         {
            values[pair.Key] = Format(pair.Value.Default);
         }
      }

      #endregion

      #region Dispatch

      public Reply Execute(string header, string argument, byte[] block, bool isQuery)
      {
         var key = ScpiHeader.Normalize(header);
         lock (sync)
         {
            return isQuery ? Query(key, argument) : Command(key, argument, block);
         }
      }

      private Reply Query(string key, string argument)
      {
         var arg = argument.Trim().ToUpperInvariant();
         if (Numeric.TryGetValue(key, out var range) && (arg.StartsWith("MIN") || arg.StartsWith("MAX")))
         {
            return Text(Format(arg.StartsWith("MIN") ? range.Min : range.Max));
         }

         switch (key)
         {
            case "*IDN":
               // The identity is one fixed string whatever the hardware, whereas a real
               // instrument's *IDN? reply carries its own model, serial number and firmware.
               return Text("Keysight Technologies,M9410A,MY00000042,A.14.52");
            case "*OPT":
            case "SYST:LIC:EXT:LIST":
               // The option and licence lists always come back as an empty quoted string, even
               // after InstallSaLicense, whereas a real instrument lists what is installed.
               return Text("\"\"");
            case "*OPC":
               return Text("1");
            case "SYST:ERR":
               // SYST:ERR? always answers no error, while a SCPI instrument returns the oldest
               // queued error. Nothing is queued here, so none of these leave a trace: unknown
               // headers, unparsable or clamped numbers, or refused commands such as an unlicensed
               // INST:SEL SA, a missing file or a full ARB memory.
               return Text("+0,\"No error\"");
            case "SOUR:RAD:ARB:CAT":
               var used = playMemory.Sum(w => (long)w.Size);
               return Text(used.ToString(Inv) + "," + Math.Max(0, arbMemoryBytes - used).ToString(Inv));
            case "SOUR:RAD:ARB:FCAT":
               return Text(string.Join(",", playMemory.Select(w => "\"" + w.Name + "\"")));
            case "SOUR:RAD:ARB:WAV":
               return Text("\"" + selectedWaveform + "\"");
            case "SOUR:RAD:ARB:DEF:DIR":
               return Text("\"" + DefaultDirectory + "\"");
            case "STAT:OPER:COND":
               return Text(IsWaitingForTrigger() ? "32" : "0");
            case "STAT:QUES:INT:COND":
               return Text(GetDouble("POW:RANG") < PeakDbm(CaptureWaveform()) ? "16" : "0");
            case "FETC:WAV0":
               return Reply.FromBlock(EncodeSamples(CaptureWaveform()));
            case "ACP:BAND":
               return Text(Format(ResolutionBandwidth()));
            case "ACP:BAND:VID":
               return Text(Format(IsOn("ACP:BAND:VID:AUTO") ? 10 * ResolutionBandwidth() : GetDouble(key)));
            case "ACP:SWE:TIME":
               return Text(Format(IsOn("ACP:SWE:TIME:AUTO") ? AutoSweepTime() : GetDouble(key)));
         }

         if (key.StartsWith("FETC:ACP", StringComparison.Ordinal))
         {
            var suffix = key.Substring(8);
            return Text(AcpResult(suffix.Length == 0 ? 1 : int.Parse(suffix, Inv)));
         }

         // An unknown header answers 0 here, where a SCPI instrument would queue an error and send
         // no reply.
         return Text(values.TryGetValue(key, out var stored) ? stored : "0");
      }

      private Reply Command(string key, string argument, byte[] block)
      {
         switch (key)
         {
            case "*RST":
               Reset();
               return null;
            case "INST:SEL":
               SelectApplication(Unquote(argument).ToUpperInvariant());
               return null;
            case "MEM:DATA":
               StoreFile(argument, block, false);
               return null;
            case "MEM:DATA:APP":
               StoreFile(argument, block, true);
               return null;
            case "SOUR:RAD:ARB:LOAD":
               LoadWaveform(argument);
               return null;
            case "SOUR:RAD:ARB:WAV":
               SelectWaveform(argument);
               return null;
            case "SOUR:RAD:ARB:DEL":
               DeleteWaveform(FileKey(argument));
               return null;
            case "MMEM:DEL":
               files.Remove(FileKey(argument));
               return null;
            case "POW:RANG:OPT":
               OptimizeRange();
               return null;
         }

         if (key.StartsWith("CONF:", StringComparison.Ordinal) && argument.Length == 0)
         {
            values["CONF"] = key.Substring(5);
            return null;
         }
         // Commands without an argument, such as INIT or TRIG, change nothing. Measurement data
         // are computed from the current settings when the FETC queries arrive, not by an
         // initiated measurement.
         if (argument.Length == 0)
         {
            // *CLS, TRIG, INIT, INIT:WAV, INIT:ACP, ...: events without a value.
            return null;
         }

         if (Numeric.TryGetValue(key, out var range))
         {
            var number = ParseNumber(argument, range);
            if (number.HasValue)
            {
               values[key] = Format(Math.Max(range.Min, Math.Min(range.Max, number.Value)));
            }
            return null;
         }

         values[key] = ConvertValue(key, argument);

         // Setting a value by hand turns its automatic mode off.
         if (key == "ACP:BAND" || key == "ACP:BAND:VID" || key == "ACP:SWE:TIME")
         {
            values[key + ":AUTO"] = "0";
         }
         return null;
      }

      private void SelectApplication(string application)
      {
         if (application == "BASIC" || (application == "SA" && saLicensed))
         {
            values["INST:SEL"] = application;
            values["CONF"] = "SAN";
         }
      }

      #endregion

      #region ARB storage

      private sealed class PlayWaveform
      {
         public string Name;
         public int Size;
         public short[] IQ;
         public double MeanPower;
      }

      /// <summary>The file name a path or memory name refers to: its last part after '\', '/' or ':'.</summary>
      private static string FileKey(string argument)
      {
         var name = Unquote(argument.Split(',')[0].Trim());
         var cut = name.LastIndexOfAny(new[] { '\\', '/', ':' });
         return cut >= 0 ? name.Substring(cut + 1) : name;
      }

      private void StoreFile(string argument, byte[] block, bool append)
      {
         var name = FileKey(argument);
         if (name.Length == 0)
         {
            return;
         }
         block = block ?? new byte[0];
         if (append && files.TryGetValue(name, out var existing))
         {
            var joined = new byte[existing.Length + block.Length];
            Buffer.BlockCopy(existing, 0, joined, 0, existing.Length);
            Buffer.BlockCopy(block, 0, joined, existing.Length, block.Length);
            files[name] = joined;
         }
         else
         {
            files[name] = block;
         }
      }

      private void LoadWaveform(string argument)
      {
         var name = FileKey(argument);
         if (!files.TryGetValue(name, out var data))
         {
            return;
         }
         var old = playMemory.FindIndex(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
         var used = playMemory.Where((w, i) => i != old).Sum(w => (long)w.Size);
         if (used + data.Length > arbMemoryBytes)
         {
            return;
         }

         var iq = new short[data.Length / 4 * 2];
         var sum = 0.0;
         for (var i = 0; i < iq.Length; i++)
         {
            iq[i] = (short)((data[2 * i] << 8) | data[2 * i + 1]);
            var v = iq[i] / 32767.0;
            sum += v * v;
         }
         var waveform = new PlayWaveform
         {
            Name = name,
            Size = data.Length,
            IQ = iq,
            MeanPower = iq.Length > 0 ? sum / (iq.Length / 2) : 0,
         };
         if (old >= 0)
         {
            playMemory[old] = waveform;
         }
         else
         {
            playMemory.Add(waveform);
         }
      }

      private void SelectWaveform(string argument)
      {
         var name = Unquote(argument.Trim());
         var key = FileKey(name);
         if (playMemory.Any(w => string.Equals(w.Name, key, StringComparison.OrdinalIgnoreCase)))
         {
            selectedWaveform = name;
         }
      }

      private void DeleteWaveform(string name)
      {
         playMemory.RemoveAll(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
         if (string.Equals(FileKey(selectedWaveform), name, StringComparison.OrdinalIgnoreCase))
         {
            selectedWaveform = string.Empty;
         }
      }

      private PlayWaveform SelectedPlayWaveform()
      {
         if (selectedWaveform.Length == 0)
         {
            return null;
         }
         var key = FileKey(selectedWaveform);
         return playMemory.FirstOrDefault(w => string.Equals(w.Name, key, StringComparison.OrdinalIgnoreCase));
      }

      /// <summary>The ARB trigger system waits for a trigger in single, gated and step-advance modes.</summary>
      private bool IsWaitingForTrigger()
      {
         var type = GetText("SOUR:RAD:ARB:TRIG:TYPE");
         return type.StartsWith("SING") || type.StartsWith("GATE") || type.StartsWith("SADV");
      }

      #endregion

      #region Values

      private static Reply Text(string text) => Reply.FromText(text);

      private static string Format(double value) => (value == 0 ? 0.0 : value).ToString("R", Inv);

      private static string Unquote(string text)
      {
         text = text.Trim();
         if (text.Length >= 2 && (text[0] == '\'' || text[0] == '"') && text[text.Length - 1] == text[0])
         {
            return text.Substring(1, text.Length - 2);
         }
         return text;
      }

      /// <summary>Stored form of a value: ON/OFF as 1/0, character data upper-cased, quoted strings as sent.</summary>
      private static string ConvertValue(string key, string argument)
      {
         var parts = SplitList(argument).Select(part =>
         {
            var p = part.Trim();
            if (p.Length > 0 && (p[0] == '\'' || p[0] == '"'))
            {
               return Unquote(p);
            }
            var upper = p.ToUpperInvariant();
            if (key != "CAL:AUTO" && (upper == "ON" || upper == "OFF"))
            {
               return upper == "ON" ? "1" : "0";
            }
            return double.TryParse(p, NumberStyles.Float, Inv, out _) ? p : upper;
         });
         return string.Join(",", parts);
      }

      private static List<string> SplitList(string text)
      {
         var parts = new List<string>();
         var current = new StringBuilder();
         var quote = '\0';
         foreach (var c in text)
         {
            if (quote != '\0')
            {
               if (c == quote)
               {
                  quote = '\0';
               }
            }
            else if (c == '\'' || c == '"')
            {
               quote = c;
            }
            else if (c == ',')
            {
               parts.Add(current.ToString());
               current.Clear();
               continue;
            }
            current.Append(c);
         }
         parts.Add(current.ToString());
         return parts;
      }

      /// <summary>A number (or MIN/MAX), or null when it is none.</summary>
      private static double? ParseNumber(string argument, Range range)
      {
         var text = argument.Trim().ToUpperInvariant();
         if (text.StartsWith("MIN"))
         {
            return range.Min;
         }
         if (text.StartsWith("MAX"))
         {
            return range.Max;
         }
         if (double.TryParse(text, NumberStyles.Float, Inv, out var value))
         {
            return value;
         }
         return null;
      }

      private string GetText(string key) => values.TryGetValue(key, out var v) ? v : "0";

      private double GetDouble(string key)
      {
         return double.TryParse(GetText(key), NumberStyles.Float, Inv, out var v) ? v : 0;
      }

      private bool IsOn(string key) => GetText(key) == "1";

      /// <summary>A stored comma list as numbers; unparsable items become NaN.</summary>
      private List<double> GetList(string key)
      {
         return SplitList(GetText(key))
            .Select(s => double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var v) ? v : double.NaN)
            .ToList();
      }

      #endregion
   }
}

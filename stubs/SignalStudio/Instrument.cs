// Stand-in for the signal-studio host framework: the instrument driver base, its I/O session
// (SCPI over TCP for TCPIP0::host::port::SOCKET addresses) and the hardware resource.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SignalStudio
{
   #region Instrument

   public abstract class Instrument : ICloneable, IDisposable
   {
      private readonly Visa.InstrumentIOSession session;

      protected Instrument(string address)
         : this(new HardwareResource(address))
      {
      }

      protected Instrument(HardwareResource resource)
      {
         this.HardwareResource = resource;
         this.session = new Visa.InstrumentIOSession(resource.Address) { Log = new Log(Console.Out) };
         this.TimeoutInMS = 5000;
      }

      protected Instrument(int gpibBoardNumber, int gpibAddress)
         : this(string.Format(CultureInfo.InvariantCulture, "GPIB{0}::{1}::INSTR", gpibBoardNumber, gpibAddress))
      {
      }

      protected Instrument(Visa.InstrumentIOSession session)
      {
         this.HardwareResource = new HardwareResource(session.Address);
         this.session = session;
         this.session.Log = session.Log ?? new Log(Console.Out);
         this.TimeoutInMS = 5000;
      }

      /// <summary>Where the driver and its I/O session report; the console's until the host hands over its own.</summary>
      public Log Log
      {
         get { return this.session.Log; }
         set { this.session.Log = value; }
      }

      public int TimeoutInMS { get; set; }

      public HardwareResource HardwareResource { get; private set; }

      #region I/O

      /// <summary>The I/O session; it opens on first use and again after Close.</summary>
      public Visa.InstrumentIOSession CurrentSession()
      {
         this.session.TimeoutInMS = this.TimeoutInMS;
         return this.session;
      }

      public void Send(string command)
      {
         this.CurrentSession().Write(Scpi(command));
      }

      public string Query(string command)
      {
         return this.Query(command, this.TimeoutInMS);
      }

      public string Query(string command, int timeoutInMS)
      {
         var io = this.CurrentSession();
         io.TimeoutInMS = timeoutInMS;
         io.Write(Scpi(command));
         return io.ReadLine().Trim();
      }

      public double QueryNumber(string command)
      {
         return double.Parse(this.Query(command), NumberStyles.Float, CultureInfo.InvariantCulture);
      }

      public void SendNumber(string command, double value)
      {
         this.Send(command + " " + value.ToString("R", CultureInfo.InvariantCulture));
      }

      public void SendBlock(string command, byte[] data, int chunkSize)
      {
         this.CurrentSession().WriteBlock(Scpi(command), data, chunkSize);
      }

      public byte[] QueryBlock(string command, int timeoutInMS)
      {
         var io = this.CurrentSession();
         io.TimeoutInMS = timeoutInMS > 0 ? timeoutInMS : this.TimeoutInMS;
         io.Write(Scpi(command));
         return io.ReadBlock();
      }

      public void Close()
      {
         this.session.Dispose();
      }

      public void Dispose()
      {
         this.Close();
      }

      /// <summary>Leaves the bracketed optional nodes ([:SENSe], [:RF], ...) out of a command.</summary>
      private static string Scpi(string command)
      {
         return Regex.Replace(command, @"\[[^\]]*\]", string.Empty);
      }

      #endregion

      #region Driver

      public bool IsConnected()
      {
         return this.HardwareResource.Connected;
      }

      /// <summary>Takes over a connected resource (its address and identity).</summary>
      public virtual void Connect(HardwareResource resource)
      {
         this.Close();
         this.session.Address = resource.Address;
         this.HardwareResource = resource;
      }

      public virtual bool IsMatch(InstrumentModel model, Instrument scpi)
      {
         return model.SupportedInstruments.Contains(this.GetType().Name);
      }

      public virtual object Clone()
      {
         return this.MemberwiseClone();
      }

      public virtual void Reset()
      {
         this.Send("*RST");
      }

      /// <summary>The licences installed outside *OPT?; a plain instrument has none.</summary>
      public virtual string GetExternalOptions()
      {
         return string.Empty;
      }

      public string GetOptions()
      {
         return this.Query("*OPT?").Trim('"');
      }

      public bool IsWaitingForTrigger()
      {
         const int waitingForTrigger = 32;
         return ((int)this.QueryNumber(":STATus:OPERation:CONDition?") & waitingForTrigger) != 0;
      }

      public void ClipValues(InstrumentModel model)
      {
         foreach (var setting in model.SettingList)
            setting.Clip();
      }

      public abstract void QueryRanges(InstrumentModel model, Instrument scpi);

      public abstract void InitializeRanges(InstrumentModel model);

      public abstract void UpdateModelToInstrument(InstrumentModel model);

      public abstract void Couple(InstrumentModel model, Setting currentSetting);

      #endregion
   }

   /// <summary>The host's plain signal analyzer driver.</summary>
   public class SignalAnalyzer : Instrument
   {
      public SignalAnalyzer(string address)
         : base(address)
      {
      }

      public void AdjustRange(int peakPower)
      {
         this.SendNumber("[:SENSe]:POWer[:RF]:RANGe", peakPower);
      }

      // a plain analyzer has no model settings of its own
      public override void QueryRanges(InstrumentModel model, Instrument scpi) { }

      public override void InitializeRanges(InstrumentModel model) { }

      public override void UpdateModelToInstrument(InstrumentModel model) { }

      public override void Couple(InstrumentModel model, Setting currentSetting) { }
   }

   #endregion

   #region HardwareResource

   public class HardwareResource
   {
      public HardwareResource(string address)
      {
         this.Address = address;
         this.ClearData();
      }

      public string Address { get; private set; }

      public bool Connected { get; private set; }

      public string Identity { get; private set; }

      public string ModelNumber { get; private set; }

      public string FirmwareRevision { get; private set; }

      public string Options { get; private set; }

      public string ExtOptions { get; private set; }

      public void UpdateConnection(Instrument instrument)
      {
         try
         {
            this.Identity = instrument.Query("*IDN?");
            var fields = this.Identity.Split(',');
            this.ModelNumber = fields.Length > 1 ? fields[1].Trim() : string.Empty;
            this.FirmwareRevision = fields.Length > 3 ? fields[3].Trim() : string.Empty;
            this.Options = instrument.GetOptions();
            this.ExtOptions = instrument.GetExternalOptions();
            this.Connected = true;
         }
         catch (Exception e) when (e is IOException || e is SocketException || e is NotSupportedException)
         {
            instrument.Close();
            this.ClearData();
            instrument.Log.Warning(this.Address + ": " + e.Message);
         }
      }

      public bool Has(string option)
      {
         return (this.Options + "," + this.ExtOptions).Split(',').Any(x => x.Trim() == option);
      }

      public void ClearData()
      {
         this.Identity = this.ModelNumber = this.FirmwareRevision = this.Options = this.ExtOptions = string.Empty;
         this.Connected = false;
      }
   }

   #endregion

   #region Ranges and SCPI helpers

   public static class Ranges
   {
      /// <summary>Asks the instrument for the range of a command, sets it on the setting and clips its value.</summary>
      public static void QueryAndClip(DoubleSetting setting, Instrument instrument, string command)
      {
         var min = instrument.QueryNumber(command + "? MIN");
         var max = instrument.QueryNumber(command + "? MAX");
         setting.Min = min;
         setting.Max = max;
      }
   }

   public static class EnumScpi
   {
      /// <summary>Parses an enumeration from its name or its SCPI short form (RFBurst -> RFB).</summary>
      public static T Parse<T>(string text, T defaultValue) where T : struct
      {
         text = text.Trim().Trim('"').ToUpperInvariant();
         var names = Enum.GetNames(typeof(T));
         var name = names.FirstOrDefault(x => x.ToUpperInvariant() == text) ?? names.FirstOrDefault(x => ShortForm(x) == text);
         return name == null ? defaultValue : (T)Enum.Parse(typeof(T), name);
      }

      private static string ShortForm(string mnemonic)
      {
         var upper = mnemonic.ToUpperInvariant();
         var letters = upper.TrimEnd("0123456789".ToCharArray());
         var suffix = upper.Substring(letters.Length);
         if (letters.Length > 4)
            letters = "AEIOU".IndexOf(letters[3]) >= 0 ? letters.Substring(0, 3) : letters.Substring(0, 4);
         return letters + suffix;
      }
   }

   public class WaveformProfile
   {
      public double SampleRate { get; set; }

      public double SgPower { get; set; }

      public double SgFrequency { get; set; }
   }

   #endregion
}

namespace SignalStudio.Visa
{
   /// <summary>SCPI over a TCP socket (TCPIP0::host::port::SOCKET), IEEE 488.2 definite-length blocks.
   /// The socket opens on first use and again after Dispose.</summary>
   public class InstrumentIOSession : IDisposable
   {
      private TcpClient client;
      private Stream stream;

      public InstrumentIOSession(string address)
      {
         this.Address = address;
         this.TimeoutInMS = 5000;
      }

      public string Address { get; set; }

      public Log Log { get; set; }

      public int TimeoutInMS { get; set; }

      public void Write(string command)
      {
         this.Log?.WriteLine(System.Diagnostics.TraceLevel.Verbose, "-> " + command);
         this.WriteBytes(Encoding.ASCII.GetBytes(command + "\n"));
         this.stream.Flush();
      }

      public void WriteBlock(string command, byte[] data, int chunkSize)
      {
         this.WriteManyBlocksStart(command, new byte[0], data.Length);
         for (var offset = 0; offset < data.Length; offset += chunkSize)
            this.stream.Write(data, offset, Math.Min(chunkSize, data.Length - offset));
         this.WriteManyBlocksEnd();
      }

      public void WriteManyBlocksStart(string command, byte[] data, int totalLength)
      {
         var length = totalLength.ToString(CultureInfo.InvariantCulture);
         this.WriteBytes(Encoding.ASCII.GetBytes(command + "#" + length.Length + length));
         this.WriteManyBlocks(data);
      }

      public void WriteManyBlocks(byte[] data)
      {
         this.WriteBytes(data);
      }

      public void WriteManyBlocksEnd()
      {
         this.WriteBytes(new[] { (byte)'\n' });
         this.stream.Flush();
      }

      public string ReadLine()
      {
         var line = new StringBuilder();
         for (var b = this.ReadByte(); b != '\n'; b = this.ReadByte())
            line.Append((char)b);
         return line.ToString();
      }

      public byte[] ReadBlock()
      {
         if (this.ReadByte() != '#')
            throw new IOException("A definite-length block was expected.");
         var digits = this.ReadByte() - '0';
         var length = 0;
         for (var i = 0; i < digits; i++)
            length = length * 10 + this.ReadByte() - '0';
         var data = new byte[length];
         for (var read = 0; read < length;)
         {
            var n = this.stream.Read(data, read, length - read);
            if (n <= 0)
               throw new IOException("The instrument closed the connection.");
            read += n;
         }
         this.ReadLine();
         return data;
      }

      public void Dispose()
      {
         if (this.client != null)
            this.client.Close();
         this.client = null;
      }

      private void Open()
      {
         if (this.client != null)
         {
            this.client.ReceiveTimeout = this.TimeoutInMS;
            return;
         }
         var parts = this.Address.Split(new[] { "::" }, StringSplitOptions.None);
         if (parts.Length != 4 || !parts[0].StartsWith("TCPIP", StringComparison.OrdinalIgnoreCase) || !parts[3].Equals("SOCKET", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Only TCPIP0::host::port::SOCKET addresses are supported: " + this.Address);
         var tcp = new TcpClient { ReceiveTimeout = this.TimeoutInMS };
         tcp.Connect(parts[1], int.Parse(parts[2], CultureInfo.InvariantCulture));
         this.client = tcp;
         this.stream = new BufferedStream(tcp.GetStream());
      }

      private void WriteBytes(byte[] data)
      {
         this.Open();
         this.stream.Write(data, 0, data.Length);
      }

      private int ReadByte()
      {
         this.Open();
         var b = this.stream.ReadByte();
         if (b < 0)
            throw new IOException("The instrument closed the connection.");
         return b;
      }
   }
}

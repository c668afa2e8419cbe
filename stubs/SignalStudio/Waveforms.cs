// Stand-in for the signal-studio host framework: waveforms, the plain .wfm export and reader,
// and the I/Q files (text, two text files, MAT v5).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SignalStudio.Engine;
using SignalStudio.Engine.Base;
using SignalStudio.Framework.Results;

namespace SignalStudio
{
   /// <summary>Writes waveforms as plain .wfm files: I/Q interleaved, signed 16-bit big-endian, scaled to full scale.</summary>
   public class ExportServiceBase
   {
      public string TempFolder
      {
         get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SignalStudio")).FullName; }
      }

      public void Export(SmallWaveform64 waveform, string fileName)
      {
         var peak = waveform.Samples.Max(x => Math.Max(Math.Abs(x.Real), Math.Abs(x.Imaginary)));
         var scale = peak > 0 ? short.MaxValue / peak : 0;
         using (var stream = File.Create(fileName))
         {
            foreach (var sample in waveform.Samples)
            {
               WriteInt16(stream, (short)Math.Round(sample.Real * scale));
               WriteInt16(stream, (short)Math.Round(sample.Imaginary * scale));
            }
         }
      }

      private static void WriteInt16(Stream stream, short value)
      {
         stream.WriteByte((byte)(value >> 8));
         stream.WriteByte((byte)value);
      }
   }
}

namespace SignalStudio.Engine
{
   public class SmallWaveform64
   {
      public SmallWaveform64(Complex[] samples)
      {
         this.Samples = samples;
         this.MarkerBits = Enumerable.Range(0, 4).Select(x => new byte[samples.Length]).ToArray();
      }

      public Complex[] Samples { get; private set; }
      public byte[][] MarkerBits { get; private set; }
      public double SampleRate { get; set; }
      public string WaveformName { get; set; }
      public string OutputFileName { get; private set; }
      public double PeakValue { get; private set; }
      public double Rms { get; private set; }
      public ExportServiceBase ExportService { get; private set; }

      /// <summary>A waveform may go to an instrument once the host's export service can write it.</summary>
      public bool IsSecure
      {
         get { return this.ExportService != null; }
      }

      public void UpdateExportService(ExportServiceBase exportService)
      {
         this.ExportService = exportService;
      }

      public void CalculatePeakValue()
      {
         this.PeakValue = Math.Sqrt(this.Samples.Max(x => x.Real * x.Real + x.Imaginary * x.Imaginary));
      }

      public void CalculateRms()
      {
         this.Rms = Math.Sqrt(this.Samples.Average(x => x.Real * x.Real + x.Imaginary * x.Imaginary));
      }

      /// <summary>Exports to a file named after the waveform in the temporary folder; returns its path.</summary>
      public string ExportToTempFile(string name)
      {
         var path = Path.Combine(this.ExportService.TempFolder, string.IsNullOrEmpty(name) ? this.WaveformName : name);
         this.ExportService.Export(this, path);
         this.OutputFileName = path;
         return path;
      }
   }

   /// <summary>Reads a plain .wfm file (see ExportServiceBase).</summary>
   public class WaveformReader : EngineBase
   {
      public string FileName { get; set; }

      public SmallWaveform64 Output { get; protected set; }

      public override void Run(Connection connection = null)
      {
         var bytes = File.ReadAllBytes(this.FileName);
         var samples = new Complex[bytes.Length / 4];
         for (var i = 0; i < samples.Length; i++)
            samples[i] = new Complex(ReadInt16(bytes, 4 * i) / (double)short.MaxValue, ReadInt16(bytes, 4 * i + 2) / (double)short.MaxValue);
         this.Output = new SmallWaveform64(samples);
      }

      public WaveformReader Go()
      {
         this.Run(null);
         return this;
      }

      private static short ReadInt16(byte[] bytes, int offset)
      {
         return (short)(bytes[offset] << 8 | bytes[offset + 1]);
      }
   }
}

namespace SignalStudio.Framework
{
   /// <summary>Reads a waveform from a user's I/Q file.</summary>
   public class UserDefinedFileReader : WaveformReader
   {
      private readonly IQFile file;
      private readonly double sampleRate;

      public UserDefinedFileReader(IQFile file, double sampleRate)
      {
         this.file = file;
         this.sampleRate = sampleRate;
      }

      public override void Run(Connection connection = null)
      {
         this.Output = new SmallWaveform64(this.file.ReadComplex64()) { SampleRate = this.sampleRate };
      }
   }
}

namespace SignalStudio.Framework.Results
{
   public abstract class IQFile
   {
      protected IQFile(string fileName)
      {
         this.FileName = fileName;
      }

      public string FileName { get; private set; }

      public abstract void WriteComplex64(Complex[] data);

      public abstract Complex[] ReadComplex64();

      protected static double[] ReadNumbers(string line)
      {
         return line.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
      }
   }

   /// <summary>One sample a line: I,Q.</summary>
   public class IQTextFile : IQFile
   {
      public IQTextFile(string fileName)
         : base(fileName)
      {
      }

      public override void WriteComplex64(Complex[] data)
      {
         File.WriteAllLines(this.FileName, data.Select(x => x.Real.ToString("R", CultureInfo.InvariantCulture) + "," + x.Imaginary.ToString("R", CultureInfo.InvariantCulture)));
      }

      public override Complex[] ReadComplex64()
      {
         return File.ReadAllLines(this.FileName).Where(x => x.Trim().Length > 0).Select(ReadNumbers).Select(x => new Complex(x[0], x[1])).ToArray();
      }
   }

   /// <summary>I in one text file, Q in another: "iFile,qFile".</summary>
   public class IQTwoTextFiles : IQFile
   {
      public IQTwoTextFiles(string fileNames)
         : base(fileNames)
      {
      }

      public override void WriteComplex64(Complex[] data)
      {
         var names = this.FileName.Split(',');
         File.WriteAllLines(names[0], data.Select(x => x.Real.ToString("R", CultureInfo.InvariantCulture)));
         File.WriteAllLines(names[1], data.Select(x => x.Imaginary.ToString("R", CultureInfo.InvariantCulture)));
      }

      public override Complex[] ReadComplex64()
      {
         var parts = this.FileName.Split(',').Select(x => File.ReadAllLines(x).Where(l => l.Trim().Length > 0).Select(l => ReadNumbers(l)[0]).ToArray()).ToArray();
         return parts[0].Zip(parts[1], (i, q) => new Complex(i, q)).ToArray();
      }
   }

   /// <summary>A MAT v5 file holding a complex double vector.</summary>
   public class IQMatlabFile : IQFile
   {
      private const int miInt8 = 1, miInt32 = 5, miUInt32 = 6, miDouble = 9, miMatrix = 14;
      private const int mxDoubleClass = 6, complexFlag = 0x0800;
      private readonly string variableName;

      public IQMatlabFile(string fileName, string variableName)
         : base(fileName)
      {
         this.variableName = string.IsNullOrEmpty(variableName) ? "IQ" : variableName;
      }

      public override void WriteComplex64(Complex[] data)
      {
         var name = Encoding.ASCII.GetBytes(this.variableName);
         var matrix = new MemoryStream();
         using (var m = new BinaryWriter(matrix))
         {
            WriteElement(m, miUInt32, BitConverter.GetBytes(mxDoubleClass | complexFlag).Concat(new byte[4]).ToArray());
            WriteElement(m, miInt32, BitConverter.GetBytes(data.Length).Concat(BitConverter.GetBytes(1)).ToArray());
            WriteElement(m, miInt8, name);
            WriteElement(m, miDouble, data.SelectMany(x => BitConverter.GetBytes(x.Real)).ToArray());
            WriteElement(m, miDouble, data.SelectMany(x => BitConverter.GetBytes(x.Imaginary)).ToArray());
         }
         using (var w = new BinaryWriter(File.Create(this.FileName)))
         {
            w.Write(Encoding.ASCII.GetBytes("MATLAB 5.0 MAT-file, Created by SignalStudio".PadRight(116)));
            w.Write(new byte[8]);
            w.Write((short)0x0100);
            w.Write(Encoding.ASCII.GetBytes("IM"));
            WriteElement(w, miMatrix, matrix.ToArray());
         }
      }

      public override Complex[] ReadComplex64()
      {
         using (var r = new BinaryReader(File.OpenRead(this.FileName)))
         {
            r.BaseStream.Position = 128;
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
               var matrix = new BinaryReader(new MemoryStream(ReadElement(r, out int type)));
               if (type != miMatrix)
                  continue;
               ReadElement(matrix, out type);
               ReadElement(matrix, out type);
               var name = Encoding.ASCII.GetString(ReadElement(matrix, out type));
               var real = ToDoubles(ReadElement(matrix, out type));
               var imaginary = matrix.BaseStream.Position < matrix.BaseStream.Length ? ToDoubles(ReadElement(matrix, out type)) : new double[real.Length];
               if (name == this.variableName || this.variableName == "IQ")
                  return real.Zip(imaginary, (i, q) => new Complex(i, q)).ToArray();
            }
         }
         throw new InvalidDataException("No complex vector '" + this.variableName + "' in " + this.FileName);
      }

      private static void WriteElement(BinaryWriter writer, int type, byte[] data)
      {
         writer.Write(type);
         writer.Write(data.Length);
         writer.Write(data);
         writer.Write(new byte[(8 - data.Length % 8) % 8]);
      }

      private static byte[] ReadElement(BinaryReader reader, out int type)
      {
         type = reader.ReadInt32();
         if ((type >> 16) != 0)
         {
            var small = reader.ReadBytes(4).Take(type >> 16).ToArray();
            type &= 0xFFFF;
            return small;
         }
         var data = reader.ReadBytes(reader.ReadInt32());
         reader.ReadBytes((8 - data.Length % 8) % 8);
         return data;
      }

      private static double[] ToDoubles(byte[] data)
      {
         return Enumerable.Range(0, data.Length / 8).Select(i => BitConverter.ToDouble(data, 8 * i)).ToArray();
      }
   }
}

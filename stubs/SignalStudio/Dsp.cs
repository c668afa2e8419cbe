// Stand-in for the signal-studio host framework: complex samples, DSP helpers and small extensions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MathNet.Numerics.IntegralTransforms;

namespace SignalStudio
{
   public struct ComplexF
   {
      public float Real;
      public float Imaginary;
   }

   public static class Function
   {
      /// <summary>The fraction p/q nearest to value within tolerance (continued fractions).</summary>
      public static Tuple<int, int> RationalApproximate(double value, double tolerance)
      {
         int p0 = 0, q0 = 1, p1 = 1, q1 = 0;
         var x = value;
         while (true)
         {
            var a = (int)Math.Floor(x);
            int p2 = a * p1 + p0, q2 = a * q1 + q0;
            p0 = p1; q0 = q1; p1 = p2; q1 = q2;
            if (Math.Abs(value - (double)p1 / q1) <= tolerance * Math.Abs(value) || x - a < 1e-12)
               return Tuple.Create(p1, q1);
            x = 1.0 / (x - a);
         }
      }

      /// <summary>The prime factors of value, smallest first.</summary>
      public static int[] Factorize(int value)
      {
         var factors = new List<int>();
         for (var f = 2; value > 1 && f * f <= value; f++)
         {
            for (; value % f == 0; value /= f)
               factors.Add(f);
         }
         if (value > 1)
            factors.Add(value);
         return factors.ToArray();
      }

      /// <summary>What is left of value after dividing out the given factors as often as they go.</summary>
      public static int Divide(int value, int[] factors)
      {
         foreach (var f in factors)
         {
            while (value != 0 && value % f == 0)
               value /= f;
         }
         return value;
      }

      /// <summary>Copies little-endian float32 I/Q pairs into complex samples.</summary>
      public static void Copy(byte[] source, int sourceOffset, ComplexF[] destination, int destinationOffset, int byteCount)
      {
         for (var i = 0; i < byteCount / 8; i++)
         {
            destination[destinationOffset + i].Real = BitConverter.ToSingle(source, sourceOffset + i * 8);
            destination[destinationOffset + i].Imaginary = BitConverter.ToSingle(source, sourceOffset + i * 8 + 4);
         }
      }
   }

   public static class StaticMethods
   {
      /// <summary>|x|^2 is power in mW: average power in dBm and peak-to-average ratio in dB.</summary>
      public static void CalculatePAPR(Engine.Complex[] samples, out double papr, out double averagePower)
      {
         var powers = samples.Select(x => x.Real * x.Real + x.Imaginary * x.Imaginary).ToArray();
         averagePower = 10 * Math.Log10(powers.Average());
         papr = 10 * Math.Log10(powers.Max()) - averagePower;
      }

      /// <summary>Compares dotted versions (A.14.52 against A.14) part by part, numbers as numbers.</summary>
      public static int CompareVersion(string version, string other, bool ignoreCase)
      {
         var a = version.Split('.');
         var b = other.Split('.');
         for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
         {
            int x, y;
            var result = int.TryParse(a[i], out x) && int.TryParse(b[i], out y)
               ? x.CompareTo(y)
               : string.Compare(a[i], b[i], ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            if (result != 0)
               return result;
         }
         return a.Length.CompareTo(b.Length);
      }

      /// <summary>Worker threads format and parse numbers as the instrument does.</summary>
      public static void UpdateCulture()
      {
         Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
      }
   }

   public static class Extensions
   {
      public static T Do<T>(this T item, Action<T> action)
      {
         if (item != null)
            action(item);
         return item;
      }

      public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
      {
         foreach (var item in items)
            action(item);
      }

      public static string Join(this IEnumerable<string> items, string separator)
      {
         return string.Join(separator, items);
      }

      public static string Clip(this string text, int maxLength)
      {
         return text.Length > maxLength ? text.Substring(0, maxLength) : text;
      }

      public static double ToDouble(this string text, double failedValue)
      {
         double value;
         return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : failedValue;
      }
   }
}

namespace SignalStudio.Engine
{
   public struct Complex
   {
      public double Real;
      public double Imaginary;

      public Complex(double real, double imaginary)
      {
         this.Real = real;
         this.Imaginary = imaginary;
      }
   }

   public static class DspMethods
   {
      /// <summary>Resamples input to the length of output by zero-padding or cutting its spectrum.</summary>
      public static void Resample(Complex[] input, Complex[] output, double cutoff)
      {
         var spectrum = input.Select(x => new System.Numerics.Complex(x.Real, x.Imaginary)).ToArray();
         Fourier.Forward(spectrum, FourierOptions.NoScaling);
         var resampled = new System.Numerics.Complex[output.Length];
         var half = Math.Min(input.Length, output.Length) / 2;
         for (var i = 0; i < half; i++)
         {
            resampled[i] = spectrum[i];
            resampled[output.Length - 1 - i] = spectrum[input.Length - 1 - i];
         }
         Fourier.Inverse(resampled, FourierOptions.NoScaling);
         for (var i = 0; i < output.Length; i++)
            output[i] = new Complex(resampled[i].Real / input.Length, resampled[i].Imaginary / input.Length);
      }
   }
}

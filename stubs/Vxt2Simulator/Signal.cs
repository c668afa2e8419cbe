// Stand-in of the VXT2 instrument (M9410A/M9411A) for tests and the example; not the real instrument firmware.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vxt2Simulator
{
   /// <summary>
   /// What the analyzer sees: the ARB waveform looped back from the generator, or low noise;
   /// and the measurements computed from it (capture, overrange, ACP). Called with the lock held.
   /// </summary>
   internal sealed partial class Instrument
   {
      private const int MaxCaptureSamples = 1 << 23;
      private const int AcpSamples = 4096;
      private const double NoiseAmplitude = 1e-3;
      private const double FloorMilliwatts = 1e-20; // -200 dBm

      #region Signal

      /// <summary>I/Q of the signal sampled at the waveform capture settings (WAV:SWE:TIME × WAV:SRAT samples).</summary>
      private float[] CaptureWaveform()
      {
         var rate = GetDouble("WAV:SRAT");
         var count = Math.Round(GetDouble("WAV:SWE:TIME") * rate);
         var n = (int)Math.Max(1, Math.Min(MaxCaptureSamples, count));
         return Capture(n, rate);
      }

      /// <summary>n complex samples (I,Q interleaved, volts with |x|² in mW), sample k at t = k / rate.</summary>
      private float[] Capture(int n, double rate)
      {
         var iq = new float[2 * n];
         var waveform = SelectedPlayWaveform();
         // The analyzer sees the selected waveform only when ARB and RF output are both on. It is
         // fed straight back with no cable path, noise or impairment added, whereas a real
         // analyzer sees only what reaches its input.
         var playing = IsOn("SOUR:RAD:ARB") && IsOn("OUTP") && waveform != null && waveform.IQ.Length >= 2;
         if (!playing)
         {
            // Noise restarts from the same seed on every capture, so each capture without playback
            // returns identical samples, unlike real receiver noise.
            var state = 0x9E3779B97F4A7C15UL; // fixed seed, restarted for every capture
            for (var i = 0; i < iq.Length; i++)
            {
               state ^= state << 13;
               state ^= state >> 7;
               state ^= state << 17;
               var unit = (state >> 11) * (1.0 / (1UL << 53));
               iq[i] = (float)((2 * unit - 1) * NoiseAmplitude);
            }
            return iq;
         }

         var length = waveform.IQ.Length / 2;
         var scale = waveform.MeanPower > 0
            ? Math.Sqrt(Math.Pow(10, GetDouble("SOUR:POW") / 10) / waveform.MeanPower) / 32767.0
            : 0;
         var arbRate = GetDouble("SOUR:RAD:ARB:SCL:RATE");
         var offset = GetDouble("SOUR:FREQ") - GetDouble("FREQ:CENT");
         for (var k = 0; k < n; k++)
         {
            var index = (long)Math.Floor(k * arbRate / rate) % length;
            var i0 = waveform.IQ[2 * index] * scale;
            var q0 = waveform.IQ[2 * index + 1] * scale;
            var cycles = offset * k / rate;
            var phase = 2 * Math.PI * (cycles - Math.Floor(cycles));
            var c = Math.Cos(phase);
            var s = Math.Sin(phase);
            iq[2 * k] = (float)(i0 * c - q0 * s);
            iq[2 * k + 1] = (float)(i0 * s + q0 * c);
         }
         return iq;
      }

      private static double ToDbm(double milliwatts) => 10 * Math.Log10(Math.Max(milliwatts, FloorMilliwatts));

      private static double PeakDbm(float[] iq)
      {
         var peak = 0.0;
         for (var i = 0; i < iq.Length; i += 2)
         {
            peak = Math.Max(peak, (double)iq[i] * iq[i] + (double)iq[i + 1] * iq[i + 1]);
         }
         return ToDbm(peak);
      }

      /// <summary>float32 pairs, big-endian for FORM:BORD NORM, little-endian for SWAP.</summary>
      private byte[] EncodeSamples(float[] iq)
      {
         var bytes = new byte[iq.Length * 4];
         Buffer.BlockCopy(iq, 0, bytes, 0, bytes.Length);
         var wantLittle = GetText("FORM:BORD").StartsWith("SWAP", StringComparison.Ordinal);
         if (wantLittle != BitConverter.IsLittleEndian)
         {
            for (var i = 0; i < bytes.Length; i += 4)
            {
               var b0 = bytes[i];
               var b1 = bytes[i + 1];
               bytes[i] = bytes[i + 3];
               bytes[i + 1] = bytes[i + 2];
               bytes[i + 2] = b1;
               bytes[i + 3] = b0;
            }
         }
         return bytes;
      }

      /// <summary>POW:RANG:OPT IMM: range and ACP reference level to the peak power, rounded up to a whole dB.</summary>
      private void OptimizeRange()
      {
         var level = Math.Ceiling(PeakDbm(CaptureWaveform()));
         var range = Numeric["POW:RANG"];
         values["POW:RANG"] = Format(Math.Max(range.Min, Math.Min(range.Max, level)));
         values["DISP:ACP:VIEW:WIND:TRAC:Y:RLEV"] = Format(level);
      }

      #endregion

      #region ACP

      /// <summary>RBW: width/100 rounded down to a 1-2-5 step when automatic, else as set.</summary>
      private double ResolutionBandwidth()
      {
         if (!IsOn("ACP:BAND:AUTO"))
         {
            return GetDouble("ACP:BAND");
         }
         var wanted = GetDouble("ACP:CARR:LIST:WIDT") / 100;
         if (!(wanted >= 1))
         {
            return 1;
         }
         var decade = Math.Pow(10, Math.Floor(Math.Log10(wanted)));
         var mantissa = wanted / decade * (1 + 1e-9);
         var step = mantissa >= 5 ? 5 : mantissa >= 2 ? 2 : 1;
         return Math.Min(step * decade, 8e6);
      }

      private double AutoSweepTime()
      {
         var rbw = ResolutionBandwidth();
         return rbw > 0 ? 2.5 * GetDouble("ACP:FREQ:SPAN") / (rbw * rbw) : 0;
      }

      private sealed class AcpOffset
      {
         public double LowerDbm;
         public double UpperDbm;
      }

      private string AcpResult(int n)
      {
         var span = GetDouble("ACP:FREQ:SPAN");
         if (!(span > 0))
         {
            span = 30e6;
         }
         // Every ACP query captures and transforms a fresh 4096-sample block at the span rate.
         // RBW, VBW and sweep time change only what their own queries report, not this result,
         // whereas a real analyzer measures with them.
         var spectrum = PowerSpectrum(Capture(AcpSamples, span));
         var binWidth = span / AcpSamples;

         double BandPower(double center, double width)
         {
            var sum = 0.0;
            for (var k = 0; k < AcpSamples; k++)
            {
               var f = (k < AcpSamples / 2 ? k : k - AcpSamples) * binWidth;
               if (Math.Abs(f - center) <= width / 2)
               {
                  sum += spectrum[k];
               }
            }
            return sum;
         }

         var carrierWidth = GetDouble("ACP:CARR:LIST:WIDT");
         var carrierDbm = ToDbm(BandPower(0, carrierWidth));

         var frequencies = GetList("ACP:OFFS:LIST");
         var bandwidths = GetList("ACP:OFFS:LIST:BAND");
         var states = GetList("ACP:OFFS:LIST:STAT");
         var offsets = new List<AcpOffset>();
         for (var i = 0; i < frequencies.Count; i++)
         {
            var enabled = i >= states.Count || states[i] != 0;
            if (double.IsNaN(frequencies[i]) || !enabled)
            {
               continue;
            }
            var bw = i < bandwidths.Count && !double.IsNaN(bandwidths[i]) ? bandwidths[i]
               : bandwidths.Count > 0 && !double.IsNaN(bandwidths[bandwidths.Count - 1]) ? bandwidths[bandwidths.Count - 1]
               : carrierWidth;
            offsets.Add(new AcpOffset
            {
               LowerDbm = ToDbm(BandPower(-frequencies[i], bw)),
               UpperDbm = ToDbm(BandPower(frequencies[i], bw)),
            });
         }

         var result = new List<double>();
         switch (n)
         {
            case 1:
               result.Add(carrierDbm);
               foreach (var o in offsets)
               {
                  result.AddRange(new[] { o.LowerDbm - carrierDbm, o.LowerDbm, o.UpperDbm - carrierDbm, o.UpperDbm });
               }
               break;
            case 2:
               result.Add(carrierDbm);
               result.Add(carrierDbm - 10 * Math.Log10(Math.Max(carrierWidth, 1)));
               break;
            case 3:
               result.AddRange(offsets.Select(o => o.LowerDbm - carrierDbm));
               break;
            case 4:
               result.AddRange(offsets.Select(o => o.UpperDbm - carrierDbm));
               break;
            case 7:
               foreach (var o in offsets)
               {
                  result.Add(o.LowerDbm);
                  result.Add(o.UpperDbm);
               }
               break;
            default:
               result.Add(carrierDbm);
               break;
         }
         return string.Join(",", result.Select(Format));
      }

      /// <summary>Hann-windowed power per FFT bin in mW; the bins add up to the mean power of the block.</summary>
      private static double[] PowerSpectrum(float[] iq)
      {
         var n = iq.Length / 2;
         var re = new double[n];
         var im = new double[n];
         var windowEnergy = 0.0;
         for (var k = 0; k < n; k++)
         {
            var w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * k / n);
            re[k] = iq[2 * k] * w;
            im[k] = iq[2 * k + 1] * w;
            windowEnergy += w * w;
         }
         Fft(re, im);
         var power = new double[n];
         for (var k = 0; k < n; k++)
         {
            power[k] = (re[k] * re[k] + im[k] * im[k]) / (n * windowEnergy);
         }
         return power;
      }

      /// <summary>In-place iterative radix-2 FFT; the length must be a power of two.</summary>
      private static void Fft(double[] re, double[] im)
      {
         var n = re.Length;
         for (int i = 1, j = 0; i < n; i++)
         {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
            {
               j ^= bit;
            }
            j ^= bit;
            if (i < j)
            {
               (re[i], re[j]) = (re[j], re[i]);
               (im[i], im[j]) = (im[j], im[i]);
            }
         }
         for (var size = 2; size <= n; size <<= 1)
         {
            var angle = -2 * Math.PI / size;
            var wRe = Math.Cos(angle);
            var wIm = Math.Sin(angle);
            for (var start = 0; start < n; start += size)
            {
               var uRe = 1.0;
               var uIm = 0.0;
               for (var k = 0; k < size / 2; k++)
               {
                  var a = start + k;
                  var b = a + size / 2;
                  var tRe = re[b] * uRe - im[b] * uIm;
                  var tIm = re[b] * uIm + im[b] * uRe;
                  re[b] = re[a] - tRe;
                  im[b] = im[a] - tIm;
                  re[a] += tRe;
                  im[a] += tIm;
                  var next = uRe * wRe - uIm * wIm;
                  uIm = uRe * wIm + uIm * wRe;
                  uRe = next;
               }
            }
         }
      }

      #endregion
   }
}

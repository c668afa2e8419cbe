// Stand-in of the VXT2 instrument (M9410A/M9411A) for tests and the example; not the real instrument firmware.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vxt2Simulator
{
   /// <summary>
   /// Turns any spelling of a SCPI header into one key, so that
   /// ":SOURce:FREQuency", ":SOUR:FREQ" and "SOUR:FREQ" reach the same value.
   /// </summary>
   internal static class ScpiHeader
   {
      #region Aliases

      // Whole-key aliases for optional nodes the client may still send.
      private static readonly Dictionary<string, string> KeyAliases = new Dictionary<string, string>(StringComparer.Ordinal)
      {
         { "SOUR:FREQ:CW", "SOUR:FREQ" },
         { "SOUR:FREQ:FIX", "SOUR:FREQ" },
         { "SOUR:POW:LEV", "SOUR:POW" },
         { "SOUR:POW:LEV:IMM", "SOUR:POW" },
         { "SOUR:POW:LEV:IMM:AMPL", "SOUR:POW" },
         { "ACP:OFFS:LIST:FREQ", "ACP:OFFS:LIST" },
         { "INST", "INST:SEL" },
      };

      #endregion

      #region Normalisation

      /// <summary>Normalises a header (without the trailing '?').</summary>
      public static string Normalize(string header)
      {
         var text = header.Trim().TrimEnd('?').TrimStart(':').ToUpperInvariant();
         if (text.StartsWith("*", StringComparison.Ordinal))
         {
            return text;
         }

         var nodes = text.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(ShortForm)
                         .ToList();

         if (nodes.Count > 1 && nodes[0] == "SENS")
         {
            nodes.RemoveAt(0);
         }

         // BWIDth is the other spelling of BANDwidth; RESolution is BANDwidth's default node.
         for (var i = 0; i < nodes.Count; i++)
         {
            if (nodes[i] == "BWID")
            {
               nodes[i] = "BAND";
            }
         }
         for (var i = nodes.Count - 1; i > 0; i--)
         {
            if (nodes[i] == "RES" && nodes[i - 1] == "BAND")
            {
               nodes.RemoveAt(i);
            }
         }

         if (nodes.Count > 1 && nodes[nodes.Count - 1] == "STAT")
         {
            var parent = nodes[nodes.Count - 2];
            var joined = string.Join(":", nodes);
            if (parent != "DEL" && parent != "EATT" && joined != "ACP:OFFS:LIST:STAT")
            {
               nodes.RemoveAt(nodes.Count - 1);
            }
         }

         var key = string.Join(":", nodes);
         return KeyAliases.TryGetValue(key, out var alias) ? alias : key;
      }

      /// <summary>Short form of one node: letters cut to 4 (3 when the 4th is a vowel), digits kept.</summary>
      public static string ShortForm(string node)
      {
         var end = node.Length;
         while (end > 0 && char.IsDigit(node[end - 1]))
         {
            end--;
         }
         var letters = node.Substring(0, end);
         var digits = node.Substring(end);

         if (letters.Length > 4)
         {
            letters = "AEIOU".IndexOf(letters[3]) >= 0 ? letters.Substring(0, 3) : letters.Substring(0, 4);
         }
         return letters + digits;
      }

      #endregion
   }
}

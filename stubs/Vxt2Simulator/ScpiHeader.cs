// Stand-in of the VXT2 instrument (M9410A/M9411A) for tests and the example; not the real instrument firmware.
using System;
using System.Linq;

namespace Vxt2Simulator
{
   /// <summary>
   /// Turns any spelling of a SCPI header into one key, so that
   /// ":SOURce:FREQuency", ":SOUR:FREQ" and "SOUR:FREQ" reach the same value.
   /// </summary>
   internal static class ScpiHeader
   {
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
         return key == "INST" ? "INST:SEL" : key;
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

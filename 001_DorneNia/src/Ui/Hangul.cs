/*
 * Keeps Korean words from being split across lines. It inserts the invisible word-joiner character
 * U+2060 between adjacent non-space characters whenever either one is Hangul, which leaves spaces
 * as the only places a line can break. ApplyTo walks a logical tree and rewrites the text of each
 * wrapping TextBlock that has a literal Text value.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DorneNia.Ui
{
   internal static class Hangul
   {
      private const char WordJoiner = '\u2060';

      /// <summary>
      /// Covers three ranges: precomposed syllables, compatibility jamo and conjoining jamo.
      /// </summary>
      private static bool IsHangul(char c)
      {
         return
            (c >= '\uAC00' && c <= '\uD7A3') ||
            (c >= '\u3131' && c <= '\u318E') ||
            (c >= '\u1100' && c <= '\u11FF');
      }

      public static string KeepAll(string text)
      {
         // Text that already contains a joiner is returned unchanged. This keeps repeated calls,
         // for example ScanGuideData.Build followed by ApplyTo on the same strings, from doubling
         // the joiners.
         if (string.IsNullOrEmpty(text) || text.IndexOf(WordJoiner) >= 0)
         {
            return text;
         }

         StringBuilder builder = new StringBuilder(text.Length * 2);
         for (int i = 0; i < text.Length; i++)
         {
            char c = text[i];
            builder.Append(c);
            if (i + 1 >= text.Length)
            {
               break;
            }

            char next = text[i + 1];
            if (char.IsWhiteSpace(c) || char.IsWhiteSpace(next))
            {
               continue;
            }
            if (IsHangul(c) || IsHangul(next))
            {
               builder.Append(WordJoiner);
            }
         }

         return builder.ToString();
      }

      public static void ApplyTo(DependencyObject root)
      {
         if (root == null)
         {
            return;
         }

         TextBlock block = root as TextBlock;
         // NoWrap blocks cannot wrap, so they are skipped. Data-bound blocks are skipped because
         // assigning Text locally would replace the binding.
         if (block != null && block.TextWrapping != TextWrapping.NoWrap && !BindingOperations.IsDataBound(block, TextBlock.TextProperty))
         {
            string text = block.Text;
            if (!string.IsNullOrEmpty(text))
            {
               block.Text = KeepAll(text);
            }
         }

         // Walks the logical tree only, so content created by control templates is not reached.
         foreach (object child in LogicalTreeHelper.GetChildren(root))
         {
            DependencyObject dependency = child as DependencyObject;
            if (dependency != null)
            {
               ApplyTo(dependency);
            }
         }
      }
   }
}

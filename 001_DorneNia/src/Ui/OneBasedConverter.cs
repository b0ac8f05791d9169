/*
 * WPF value converter that shows a zero-based int as one-based text, so 0 becomes "1". Any value
 * that is not an int shows as an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DorneNia.Ui
{
   public sealed class OneBasedConverter : IValueConverter
   {
      /// <summary>
      /// Shared instance for use from code or x:Static, since the converter holds no state.
      /// </summary>
      public static readonly OneBasedConverter Instance = new OneBasedConverter();

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (!(value is int))
         {
            return "";
         }
         return ((int)value + 1).ToString(CultureInfo.InvariantCulture);
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         // Edits are never written back to the source.
         return Binding.DoNothing;
      }
   }
}

/*
 * Supplies a WPF binding converter that formats the bound value through App.ConvertTextDate, one
 * way only.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Management;
using System.Windows.Threading;
using System.Windows.Forms;

namespace PridaTix
{
    #region Converters

    public class DateConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
           
            return App.ConvertTextDate(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Bindings using it must be one-way, since writing back throws.
            throw new NotSupportedException();
        }
    }
    #endregion Converters



}

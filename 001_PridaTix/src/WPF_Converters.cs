/*
 * WPF one-way binding converters for a contact view. One turns a non-empty string into a mailto
 * link. Two cast a PhotoBuilder value to Photo and either render it framed at size 96 or report
 * whether it differs from the default Photo. One appends the binding parameter in parentheses to
 * non-blank text. Every ConvertBack throws NotImplementedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DP_Contacts;

namespace PridaTix
{
	public class MailtoConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value is cast to string, so a non-string value throws. A null or empty value
			// returns null, so the target gets no link.
			if (!String.IsNullOrEmpty((string)value))
			{
				return "mailto:" + (string)value;
			}
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

    /// <summary>
    /// Converter used to circle profile picture
    /// </summary>
	class FrameUserTileConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            // The value is converted PhotoBuilder to Photo by explicit casts before framing, so
            // the bound value must be a PhotoBuilder.
            return UserTile.GetFramedPhoto((Photo)(PhotoBuilder)value, 96);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
    
    /// <summary>
    /// Converter checks whether the profile picture is present
    /// </summary>
	class IsUserTilePresentConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			Photo photo = (PhotoBuilder)value;
			// The photo counts as present whenever it is not equal to the default Photo value.
			return !photo.Equals(default(Photo));
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

    /// <summary>
    /// Concat contact info with description of what it actually is (email, mobile phone, etc)
    /// </summary>
	public class HideableTextConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value is trimmed before appending, so " abc " with parameter "mobile" gives "abc
			// (mobile)".
			if (value != null)
			{
				string s = ((String)value).Trim();
				if (s.Length != 0)
				{
					s += " (" + (string)parameter + ")";
					return s;
				}
			}

			// Null or blank text returns DependencyProperty.UnsetValue, so the binding falls back
			// to its FallbackValue or the property default.
			return System.Windows.DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}

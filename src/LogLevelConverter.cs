/*
 * Converts a LogMessage.LogLevel into either an icon or a background brush for binding, choosing
 * by the binding's target type. For ImageSource it builds a BitmapImage from a pack URI under
 * Resources/Logimages. For Brush it returns one of the static system brushes. Conversion is
 * one-way only.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Globalization;

namespace PrtblBuilder
{
    public class LogLevelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // The target type is compared exactly, so a target typed as a subclass such as
                // BitmapSource falls through to the exception.
                if (targetType.Equals(typeof(ImageSource)))
                {
                    BitmapImage image = new BitmapImage();
                    try
                    {
                        // UriSource is set between BeginInit and EndInit, and it is applied at
                        // EndInit.
                        image.BeginInit();
                        // A value that cannot be unboxed to LogLevel throws inside the try, and
                        // the catch below leaves the image without a source.
                        LogMessage.LogLevel level = (LogMessage.LogLevel)value;
                        switch (level)
                        {
                            case LogMessage.LogLevel.Normal:
                                image.UriSource = new Uri("pack://application:,,,/PrtblBuilder;Component/Resources/Logimages/normal.png");
                                break;
                            case LogMessage.LogLevel.Info:
                                image.UriSource = new Uri("pack://application:,,,/PrtblBuilder;Component/Resources/Logimages/information.png");
                                break;
                            case LogMessage.LogLevel.Warning:
                                image.UriSource = new Uri("pack://application:,,,/PrtblBuilder;Component/Resources/Logimages/warning.png");
                                break;
                            case LogMessage.LogLevel.Error:
                                image.UriSource = new Uri("pack://application:,,,/PrtblBuilder;Component/Resources/Logimages/Error.png");
                                break;
                            case LogMessage.LogLevel.Debug:
                                image.UriSource = new Uri("pack://application:,,,/PrtblBuilder;Component/Resources/Logimages/Debug.png");
                                break;
                            // Values outside the enum, for example (LogLevel)7, get the Debug
                            // icon.
                            default:
                                image.UriSource = new Uri("pack://application:,,,/PrtblBuilder;Component/Resources/Logimages/Debug.png");
                                break;
                        }
                        image.EndInit();
                    }
                    catch { }
                    // Any failure during initialisation is swallowed, so the caller may receive an
                    // image with no source instead of an exception.
                    return image;
                }
                else if (targetType.Equals(typeof(Brush)))
                {
                    // Normal has no case here and falls to the default, so it shares White with
                    // Info.
                    switch ((LogMessage.LogLevel)value)
                    {
                        case LogMessage.LogLevel.Debug:
                            return Brushes.LightGray;
                        case LogMessage.LogLevel.Info:
                            return Brushes.White;
                        case LogMessage.LogLevel.Warning:
                            return Brushes.LightYellow;
                        case LogMessage.LogLevel.Error:
                            return Brushes.Pink;
                        default:
                            return Brushes.White;
                    }
                }
            }
            // Reached for a null value or for any target type other than ImageSource or Brush.
            throw new NotImplementedException("Неизвестный тип данных для конвертирования LogLevel");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back always throws, so bindings using this converter must be one-way.
            throw new NotImplementedException();
        }
    }
}

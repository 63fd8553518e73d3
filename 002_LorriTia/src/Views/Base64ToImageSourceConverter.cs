/*
 * Turns base64 binding values into images: the decoded bytes are loaded completely into a bitmap,
 * which is then frozen, and converting back always throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace LorriTia.Views
{
    /// <summary>
    /// Turns a base64 PNG string into a frozen BitmapImage. Null, empty or non-base64 text gives no
    /// image.
    /// </summary>
    public class Base64ToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            // Sized to the character count, which always covers the decoded length; null text
            // gives an empty buffer.
            byte[] bytes = new byte[text?.Length ?? 0];
            if (string.IsNullOrEmpty(text) || !System.Convert.TryFromBase64String(text, bytes, out int length))
            {
                return null;
            }

            BitmapImage image = new BitmapImage();
            using (MemoryStream stream = new MemoryStream(bytes, 0, length))
            {
                image.BeginInit();
                image.StreamSource = stream;
                // OnLoad makes EndInit read all the data, so the stream can be disposed when the
                // using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
            }
            // Freezing makes the image read-only and usable from any thread.
            image.Freeze();
            return image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

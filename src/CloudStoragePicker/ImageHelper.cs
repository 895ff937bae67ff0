using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CloudStoragePicker
{
	public static class ImageHelper
	{
		const int PropertyTagExifDTOrig = 0x9003;

		/// <summary>The EXIF date taken of a picture; DateTime.MinValue when the file has none or is no picture.</summary>
		public static DateTime GetDateTakenFromImage(string path)
		{
			try
			{
				// libgdiplus fills PropertyItems only for an image loaded from a file, not from a stream,
				// so the picture is loaded by the file name behind the opened stream.
				using (FileStream stream = File.OpenRead(path))
				using (Image image = Image.FromFile(stream.Name))
				{
					var item = image.PropertyItems.FirstOrDefault(p => p.Id == PropertyTagExifDTOrig);
					if (item != null && DateTime.TryParseExact(Encoding.ASCII.GetString(item.Value).TrimEnd('\0'), "yyyy:MM:dd HH:mm:ss",
						CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime taken))
						return taken;
				}
			}
			catch (Exception e) when (e is ArgumentException || e is OutOfMemoryException)
			{
			}
			return DateTime.MinValue;
		}
	}
}

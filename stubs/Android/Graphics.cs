// Stand-in of Android.Graphics and Android.Graphics.Drawables from Mono.Android, drawing with SkiaSharp.
using System;
using System.Globalization;
using SkiaSharp;

namespace Android.Graphics
{
	public class Bitmap : Java.Lang.Object
	{
		public enum CompressFormat
		{
			Png,
		}

		public enum Config
		{
			Argb8888,
		}

		internal SKBitmap Native { get; private set; }

		internal Bitmap (SKBitmap native)
		{
			Native = native;
			Width = native.Width;
			Height = native.Height;
		}

		public int Width { get; }

		public int Height { get; }

		public static Bitmap CreateBitmap (int width, int height, Config config)
		{
			if (width <= 0 || height <= 0)
				throw new ArgumentException ("width and height must be > 0");
			var native = new SKBitmap (new SKImageInfo (width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
			native.Erase (SKColors.Transparent);
			return new Bitmap (native);
		}

		public bool Compress (CompressFormat format, int quality, System.IO.Stream stream)
		{
			if (Native == null)
				throw new InvalidOperationException ("Can't compress a recycled bitmap");
			if (quality < 0 || quality > 100)
				throw new ArgumentException ("quality must be 0..100");
			if (stream == null)
				throw new ArgumentNullException (nameof (stream));
			return Native.Encode (stream, SKEncodedImageFormat.Png, quality);
		}

		public override void Dispose ()
		{
			Native?.Dispose ();
			Native = null;
		}
	}

	public static class BitmapFactory
	{
		public class Options
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
			public string OutMimeType { get; set; }
		}

		public static Bitmap DecodeFile (string pathName)
		{
			return DecodeFile (pathName, null);
		}

		// As on Android: null when the file is missing or no image, and always null with InJustDecodeBounds.
		public static Bitmap DecodeFile (string pathName, Options opts)
		{
			if (opts != null) {
				opts.OutWidth = -1;
				opts.OutHeight = -1;
				opts.OutMimeType = null;
			}
			try {
				using (var codec = SKCodec.Create (pathName)) {
					if (codec == null)
						return null;
					if (opts != null && opts.InJustDecodeBounds) {
						opts.OutWidth = codec.Info.Width;
						opts.OutHeight = codec.Info.Height;
						opts.OutMimeType = MimeType (codec.EncodedFormat);
						return null;
					}
					var info = new SKImageInfo (codec.Info.Width, codec.Info.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
					var native = SKBitmap.Decode (codec, info);
					if (native == null)
						return null;
					// Android rounds the sample size down to a power of 2 and each side down, to at least 1
					int sample = 1;
					while (opts != null && sample * 2 <= opts.InSampleSize)
						sample *= 2;
					// The image is decoded at full size and then scaled with linear filtering.
					// Android decodes straight to the reduced size, so sampled pixels can differ.
					if (sample > 1) {
						var scaled = native.Resize (new SKImageInfo (Math.Max (1, native.Width / sample), Math.Max (1, native.Height / sample), info.ColorType, info.AlphaType), new SKSamplingOptions (SKFilterMode.Linear, SKMipmapMode.Linear));
						native.Dispose ();
						native = scaled;
						if (native == null)
							return null;
					}
					if (opts != null) {
						opts.OutWidth = native.Width;
						opts.OutHeight = native.Height;
						opts.OutMimeType = MimeType (codec.EncodedFormat);
					}
					return new Bitmap (native);
				}
			} catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is ArgumentException) {
				return null;
			}
		}

		static string MimeType (SKEncodedImageFormat format)
		{
			switch (format) {
			case SKEncodedImageFormat.Png: return "image/png";
			case SKEncodedImageFormat.Jpeg: return "image/jpeg";
			case SKEncodedImageFormat.Gif: return "image/gif";
			case SKEncodedImageFormat.Bmp: return "image/bmp";
			case SKEncodedImageFormat.Webp: return "image/webp";
			case SKEncodedImageFormat.Ico: return "image/x-ico";
			case SKEncodedImageFormat.Wbmp: return "image/vnd.wap.wbmp";
			case SKEncodedImageFormat.Heif: return "image/heif";
			default: return null;
			}
		}
	}

	public class Canvas
	{
		readonly SKCanvas canvas;

		public Canvas (Bitmap bitmap)
		{
			if (bitmap?.Native == null)
				throw new ArgumentException ("Canvas needs a live bitmap");
			canvas = new SKCanvas (bitmap.Native);
		}

		public void DrawARGB (int a, int r, int g, int b)
		{
			canvas.DrawColor (new SKColor ((byte) r, (byte) g, (byte) b, (byte) a), SKBlendMode.SrcOver);
		}

		public void DrawRoundRect (RectF rect, float rx, float ry, Paint paint)
		{
			using (var p = paint.ToSkia ())
				canvas.DrawRoundRect (rect.ToSkia (), rx, ry, p);
		}

		public void DrawBitmap (Bitmap bitmap, Rect src, Rect dst, Paint paint)
		{
			var source = src != null ? src.ToSkia () : new SKRect (0, 0, bitmap.Width, bitmap.Height);
			using (var image = SKImage.FromBitmap (bitmap.Native))
			using (var p = paint != null ? paint.ToSkia () : new SKPaint ())
				canvas.DrawImage (image, source, dst.ToSkia (), new SKSamplingOptions (SKFilterMode.Linear), p);
		}
	}

	public class Paint
	{
		PorterDuffXfermode xfermode;

		public bool AntiAlias { get; set; }

		public Color Color { get; set; } = Color.Black;

		public PorterDuffXfermode SetXfermode (PorterDuffXfermode xfermode)
		{
			this.xfermode = xfermode;
			return xfermode;
		}

		internal SKPaint ToSkia ()
		{
			return new SKPaint {
				IsAntialias = AntiAlias,
				Color = new SKColor (Color.Argb),
				BlendMode = xfermode != null ? xfermode.BlendMode : SKBlendMode.SrcOver,
			};
		}
	}

	[Flags]
	public enum PaintFlags
	{
		UnderlineText = 8,
		StrikeThruText = 16,
	}

	public static class PorterDuff
	{
		public enum Mode
		{
			SrcIn,
		}
	}

	public class PorterDuffXfermode
	{
		public PorterDuffXfermode (PorterDuff.Mode mode)
		{
			switch (mode) {
			case PorterDuff.Mode.SrcIn:
				BlendMode = SKBlendMode.SrcIn;
				break;
			default:
				throw new ArgumentOutOfRangeException (nameof (mode));
			}
		}

		internal SKBlendMode BlendMode { get; }
	}

	public class Rect
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public Rect (int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		internal SKRect ToSkia () => new SKRect (Left, Top, Right, Bottom);
	}

	public class RectF
	{
		public float Left;
		public float Top;
		public float Right;
		public float Bottom;

		public RectF (Rect r)
		{
			Left = r.Left;
			Top = r.Top;
			Right = r.Right;
			Bottom = r.Bottom;
		}

		internal SKRect ToSkia () => new SKRect (Left, Top, Right, Bottom);
	}

	public struct Color
	{
		internal readonly uint Argb;

		Color (uint argb)
		{
			Argb = argb;
		}

		public Color (int r, int g, int b)
		{
			Argb = 0xFF000000u | (uint) (r & 0xFF) << 16 | (uint) (g & 0xFF) << 8 | (uint) (b & 0xFF);
		}

		public static Color Black => new Color (0xFF000000u);
		public static Color White => new Color (0xFFFFFFFFu);
		public static Color DeepPink => new Color (0xFFFF1493u);
		public static Color LightYellow => new Color (0xFFFFFFE0u);
		public static Color CornflowerBlue => new Color (0xFF6495EDu);
		public static Color DodgerBlue => new Color (0xFF1E90FFu);

		public static Color Rgb (int red, int green, int blue) => new Color (red, green, blue);

		// "#RRGGBB" or "#AARRGGBB"; anything else throws, as on Android.
		public static Color ParseColor (string colorString)
		{
			// Only hex forms pass here. Android's parseColor also accepts a set of color names
			// such as "red" or "gray", and all of those throw here.
			if (colorString != null && colorString.Length > 0 && colorString [0] == '#'
					&& (colorString.Length == 7 || colorString.Length == 9)
					&& uint.TryParse (colorString.Substring (1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
				return new Color (colorString.Length == 7 ? value | 0xFF000000u : value);
			throw new ArgumentException ("Unknown color");
		}

		public override string ToString () => "#" + Argb.ToString ("X8", CultureInfo.InvariantCulture);
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable (Color color)
		{
			Color = color;
		}

		public Color Color { get; }

		/// <summary>
		/// Gives the color as "#AARRGGBB". In Mono.Android this falls back to the Java object's own
		/// string.
		/// </summary>
		public override string ToString () => Color.ToString ();
	}
}

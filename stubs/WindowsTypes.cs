/*
 * Stand-in for the host editor's WPF value types and colour wrapper (not part of Elravo.Api):
 * points, sizes, ARGB colours and colour names, which this runtime lacks.
 */
namespace System.Windows
{
	public struct Point
	{
		public Point(double aX, double aY) { X = aX; Y = aY; }
		public double X { get; set; }
		public double Y { get; set; }
	}

	public struct Size
	{
		public Size(double aWidth, double aHeight) { Width = aWidth; Height = aHeight; }
		public double Width { get; set; }
		public double Height { get; set; }
	}
}

namespace System.Windows.Media
{
	using System.Globalization;

	public struct Color
	{
		public byte A { get; set; }
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }
	}

	public static class ColorConverter
	{
		/// <summary>A colour from a known name such as "Red", or from #RRGGBB or #AARRGGBB.</summary>
		public static object ConvertFromString(string aValue)
		{
			if (aValue.StartsWith("#"))
			{
				uint v = uint.Parse(aValue.Substring(1), NumberStyles.HexNumber);
				if (aValue.Length == 7)
					v |= 0xFF000000;
				else if (aValue.Length != 9)
					throw new FormatException(aValue);
				return new Color { A = (byte)(v >> 24), R = (byte)(v >> 16), G = (byte)(v >> 8), B = (byte)v };
			}
			var known = System.Drawing.Color.FromName(aValue);
			if (!known.IsKnownColor)
				throw new FormatException(aValue);
			return new Color { A = known.A, R = known.R, G = known.G, B = known.B };
		}
	}
}

namespace Elravo.ModelFramework.Types
{
	public class Color
	{
		public Color(System.Windows.Media.Color aNativeColor)
		{
			NativeColor = aNativeColor;
		}

		public System.Windows.Media.Color NativeColor { get; set; }
	}
}

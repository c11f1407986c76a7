/*
 * Stand-in for the host editor's WPF value types and colour wrapper (not part of Elravo.Api):
 * points, sizes and ARGB colours, which this runtime lacks.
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
	public struct Color
	{
		public byte A { get; set; }
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }
	}
}

namespace Elravo.ModelFramework.Types
{
	public class Color
	{
		public Color()
		{
		}

		public Color(System.Windows.Media.Color aNativeColor)
		{
			NativeColor = aNativeColor;
		}

		public System.Windows.Media.Color NativeColor { get; set; }
	}
}

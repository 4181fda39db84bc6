/*
 * Declares the integer-valued enumerations the image library uses as options, such as pixel
 * formats, resampling, drawing shapes, morphology elements, noise, snapping and mouse pointers.
 * Each member has an explicit value, so stored or exchanged integers keep their meaning if members
 * are reordered.
 */
namespace Altevan.ImageObjects
{
	public enum ImageChangeEvents
	{
		SizeChanged=0,
		ContentsChanged=1
	};

	public enum MousePointers
	{
		Default=0, 
		Arrow=1, 
		Cross=2,
		Ibeam=3, 
		Icon=4, 
		Size=5,
		SizeNESW=6, 
		SizeNS=7, 
		SizeNWSE=8, 
		SizeWE=9,
		UpArrow=10, 
		Hourglass=11, 
		NoDrop=12, 
		ArrowHourglass=13,
		ArrowQuestion=14,
		SizeAll=15,
		Custom=99
	};
	
	public enum NoiseTypes 
	{
		Exponential=0,
		Uniform=1,
		Gaussian=2
	};
	
	public enum OutputForms 
	{
		Phaseresidual=0,
		CrossCorrelation=1
	};

	/// <summary>
	/// Numbering of the pixel types starts at 1, so a zero-initialised PixelTypes field holds None.
	/// </summary>
	public enum PixelTypes
	{
		None=0,
		PixelBoolean=1,
		Pixel1Byte=2,
		Pixel1ByteSigned=3,
		Pixel2Byte=4,
		Pixel2ByteSigned=5,
		Pixel4Byte=6,
		Pixel4ByteSigned=7,
		PixelFloat=8,
		PixelDouble=9,
		PixelComplexFloat=10,
		PixelComplexDouble=11,
		Comp8=12,
		Comp16=13,
		RGBA8=14
	};

	public enum RangeModes
	{
		Manual=0, 
		Automatic=1
	};

	public enum ResamplingTypes
	{
		NearestNeighbour=0,
		Bicubic=1,
		Bilinear=2
	};

	public enum Shapes 
	{
		Rectangle=0,
		Square=1,
		Oval=2,
		Circle=3,
		RoundedRectangle=4,
		RoundedSquare=5,
		Line=6,
		Polygon=7,
		String=8,
		Arrow=9
	};

	/// <summary>
	/// The numbering differs from ResamplingTypes: Bilinear is 1 here but 2 there, so casting an
	/// integer between the two gives the wrong mode.
	/// </summary>
	public enum SimpleResamplingTypes 
	{
		Nneighbour=0, 
		Bilinear=1
	};

	public enum SnapModes
	{
		Synchronous=0, 
		Asynchronous=1,
		Off=2,
		Center=3
	};

	public enum StructuringShapes 
	{
		Octagon=0, 
		Square=1, 
		Diamond=2,
		Circle=3
	};

	/// <summary>
	/// The values have gaps (5, 6, 11 to 17 and 27 to 39 are unused), so members cannot be walked
	/// by incrementing or used as dense array indexes.
	/// </summary>
	public enum StructuringElementNames
	{
		GolayC4=0, 
		GolayC48=1, 
		GolayC8=2,
		GolayD4=3, 
		GolayD8=4, 
		GolayE4=7,
		GolayE8=8, 
		GolayF4=9, 
		GolayF8=10,
		GolayH4=18, 
		GolayH48=19, 
		GolayH8=20,
		GolayI4=21, 
		GolayI8=22, 
		GolayL4=23,
		GolayL8=24, 
		GolayM4=25, 
		GolayM8=26,
		ConvexHullDiamond=40, 
		ConvexHullOctagon=41, 
		ConvexHullSquare=42
	};

	public enum KernelShapes
	{
		Horizontal=0, 
		Vertical=1, 
		TwoDimensional=2,
		Square=3,
		Circle=4
	};

	public enum InsideOutsideTypes
	{
		Outside=0, 
		Inside=1
	};

	public enum MotifPositionSubsets
	{
		Odd=0, 
		Even=1, 
		OddAndEven=2
	};

}

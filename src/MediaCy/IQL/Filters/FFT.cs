/*
 * Declares a COM-imported FFT filter interface and its output-layout enum. Each member is reached
 * through its dispatch ID. The two-dimensional calls return new images, while the one-dimensional
 * calls write their result into a by-reference array.
 */
using System.Runtime.InteropServices;
using MediaCy.IQL.Engine;

namespace MediaCy.IQL.Filters
{
	[ComImport, Guid("13361958-C79E-11D3-A9E7-0050040ABF1C")]
	[TypeIdentifier]
	public interface IMcFFT
	{
		/// <summary>
		/// Output defaults to polar form and Flags to none, so calling this with no arguments
		/// transforms the default source in polar layout.
		/// </summary>
		[DispId(7251)]
		[return: MarshalAs(UnmanagedType.Interface)]
		McImage Forward([In, Optional, DefaultParameterValue(mcFFTForwardOutput.mcfoPolar)] mcFFTForwardOutput Output, [In, Optional, DefaultParameterValue(mcImageCreateFlags.mciNone)] mcImageCreateFlags Flags, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vSourceImg);

		[DispId(7252)]
		[return: MarshalAs(UnmanagedType.Interface)]
		McImage Inverse([In, Optional, DefaultParameterValue(null), MarshalAs(UnmanagedType.Interface)] McImage FFTImage, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vDestImg);

		/// <summary>
		/// vArrayOut is passed by reference, and the transformed values come back through it rather
		/// than as a return value.
		/// </summary>
		[DispId(7253)]
		void Forward1D([MarshalAs(UnmanagedType.Struct)] object vArrayIn, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object vArrayOut, mcFFTForwardOutput ForwardOutput = mcFFTForwardOutput.mcfoPolar);

		[DispId(7254)]
		void Inverse1D([MarshalAs(UnmanagedType.Struct)] object vArrayIn, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object vArrayOut, mcFFTForwardOutput ForwardOutput = mcFFTForwardOutput.mcfoPolar);
	}

	[TypeIdentifier("7aaaa926-1a80-11d3-a9c6-0050040abf1c", "MediaCy.IQL.Filters.mcFFTForwardOutput")]
	public enum mcFFTForwardOutput
	{
		/// <summary>
		/// The members have no explicit values, so they run from 0 (mcfoRealImaginary) to 3
		/// (mcfoPolarDouble).
		/// </summary>
		mcfoRealImaginary,
		mcfoPolar,
		mcfoRealImaginaryDouble,
		mcfoPolarDouble
	}
}

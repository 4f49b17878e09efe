/*
 * AnyImageCompositor renders an image by reading the file Module1 names for the given sequence and
 * image index. It throws CameraException when that read returns 0, and it reports every image
 * index as contained.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace Imaging.Model.Images
{
	public class AnyImageCompositor
		: AbstractCompositor
	{
		public override unsafe void RenderImage(int sequence, int image)
		{
			if (0 == Module1.ReadSequenceFromBitmapFile(Module1.GetImageName(sequence, image)))
				throw new CameraException();
		}

		public override IPixelEnumerator CreatePixelEnumerator(int sequence, int image)
		{
			// Uses the base class's simple pixel enumerator for the same sequence and image.
			return CreateSimplePixelEnumerator(sequence, image);
		}

		public override string Caption
		{
			get { return "Any Image"; }
		}

		[return: MarshalAs(UnmanagedType.I1)]
		public override bool ContainsImage(int image)
		{
			return true;
		}
	}
}

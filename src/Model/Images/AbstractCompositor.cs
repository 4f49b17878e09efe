/*
 * Base for compositors, with two helpers that build pixel enumerators over sequence images fetched
 * through Module1.GetSequenceImage: one over a single image and one that combines two images as a
 * ratio. The 16-bit value at byte offset 18 of the first bitmap picks byte or ushort enumerators.
 */
namespace Imaging.Model.Images
{
	public abstract class AbstractCompositor : IImageCompositor
	{
		public abstract string Caption { get; }
		public abstract bool ContainsImage (int image);
		public abstract void RenderImage (int sequence, int image);
		public abstract IPixelEnumerator CreatePixelEnumerator (int sequence, int image);

		protected unsafe IPixelEnumerator CreateSimplePixelEnumerator (int sequence, int image)
		{
			Data.Bitmap* bitmap = Module1.GetSequenceImage(sequence, image);
			// A null bitmap raises CameraException rather than returning an enumerator.
			if (null == bitmap)
				throw new CameraException();
			if (*(ushort*)((byte*)bitmap + 18) <= 8)
				return new BytePixelEnumerator(*bitmap);
			return new UShortPixelEnumerator(*bitmap);
		}

		protected unsafe IPixelEnumerator CreateRatioPixelEnumerator (int sequence, int image1, int ratio1, int image2, int ratio2)
		{
			Data.Bitmap* bitmap1 = Module1.GetSequenceImage(sequence, image1);
			// The second image is fetched only when the first exists, so one null check covers
			// both.
			Data.Bitmap* bitmap2 = null == bitmap1 ? null : Module1.GetSequenceImage(sequence, image2);
			if (null == bitmap2)
				throw new CameraException();
			// Only the first bitmap's header is read, and both bitmaps go to the same enumerator
			// type.
			if (*(ushort*)((byte*)bitmap1 + 18) <= 8)
				return new ByteRatioPixelEnumerator(*bitmap1, ratio1, *bitmap2, ratio2);
			return new UShortRatioPixelEnumerator(*bitmap1, ratio1, *bitmap2, ratio2);
		}
	}
}

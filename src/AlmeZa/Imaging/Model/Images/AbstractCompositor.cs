namespace Imaging.Model.Images
{
	public abstract class AbstractCompositor : IImageCompositor
	{
		public abstract string Caption { get; }
		public abstract bool ContainsImage (int image);
		public abstract void RenderImage (int sequence, int image);
		public abstract IPixelEnumerator CreatePixelEnumerator (int sequence, int image);
	}
}

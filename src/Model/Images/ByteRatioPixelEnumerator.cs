/*
 * Steps two byte enumerators over the same row span in lockstep and reports each pixel pair as a
 * scaled ratio clipped to 0..255. Bind and Reset are passed to both enumerators.
 */
using System;

namespace Imaging.Model.Images
{
internal class ByteRatioPixelEnumerator : IPixelEnumerator
{
	public unsafe ByteRatioPixelEnumerator (in Data.Bitmap image1, int ratio1, in Data.Bitmap image2, int ratio2)
	{
		mIterator0 = new BytePixelEnumerator(image1);
		mIterator1 = new BytePixelEnumerator(image2);
		mRatio0 = ratio1;
		mRatio1 = ratio2;
	}
	public virtual void Bind (int row, int left, int right)
	{
		mIterator0.Bind(row, left, right);
		mIterator1.Bind(row, left, right);
	}
	public virtual void Reset ()
	{
		mIterator0.Reset();
		mIterator1.Reset();
	}
	unsafe public virtual bool MoveNext ()
	{
		// Iteration stops as soon as either enumerator runs out; once the first is exhausted, the
		// second is not advanced.
		return mIterator0.MoveNext() && mIterator1.MoveNext();
	}
	public virtual int Current {
		get {
			int v0 = mIterator0.Current * mRatio0;
			int v1 = mIterator1.Current * mRatio1;
			// Example: pixels 100 and 200 with both ratios 1 give 100*255/200 = 127. A zero
			// denominator gives 0.
			int v = v1 != 0 ? (v0 * 255) / v1 : 0;
			return Math.Max(0, Math.Min(v, 255));
		}
	}
	System.Object System.Collections.IEnumerator.Current {
		get {
			return Current;
		}
	}
    public virtual int MinimumValue {
		get {
			return 0;
		}
	}
	public virtual int MaximumValue {
		get {
			return 255;
		}
	}
	unsafe protected virtual void Dispose (bool disposing)
	{
	}
	public void Dispose ()
	{
		Dispose (true);
		GC.SuppressFinalize (this);
	}
	unsafe private BytePixelEnumerator mIterator0;
	unsafe private BytePixelEnumerator mIterator1;
	private int mRatio0;
	private int mRatio1;
}
}

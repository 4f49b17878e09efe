/*
 * Same stepping as the byte enumerator, but over 16-bit pixels. Bind clamps the column span to the
 * image width and picks the row, MoveNext advances one pixel, and Current widens it to int. The
 * reported value range is 0..4095.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Imaging.Model.Images
{
internal class UShortPixelEnumerator : IPixelEnumerator
{
	public unsafe UShortPixelEnumerator (in Data.Bitmap image)
	{
		mImage = image;
		Bind (0, 0, 0);
	}
	public unsafe virtual void Bind (int row, int left, int right)
	{
		if (row >= 0)
			if (row < mImage.mHeight) {
				// The cast makes the pointer arithmetic below count ushort pixels rather than
				// bytes.
				mRow = (ushort*) mImage.GetRow(row);
				mByte0 = mRow + Math.Max(0, Math.Min(left, mImage.mWidth));
				// Right is inclusive; when left is past right, or the row is out of range,
				// MoveNext yields nothing.
				mByte1 = mRow + Math.Max(-1, Math.Min(right, mImage.mWidth - 1));
				mByte = mByte0;
			}
			else {
				mRow = null;
				mByte0 = mByte1 = null;
			}
		else {
			mRow = null;
			mByte0 = mByte1 = null;
		}
		Reset();
	}
	public unsafe virtual void Reset ()
	{
		// Positions one element before the span so the first MoveNext reads the first pixel.
		mByte = null == mByte0 ? null : mByte0 - 1;
	}
	unsafe public virtual bool MoveNext ()
	{
		if (mByte < mByte1) {
			++mByte;
			return true;
		}
		else
			return false;
	}
	public unsafe virtual int Current {
		get {
			return *mByte;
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
			return 4095;
		}
	}
	protected virtual void Dispose (bool disposing)
	{
	}
	public void Dispose ()
	{
		Dispose (true);
		GC.SuppressFinalize (this);
	}
	unsafe private Data.Bitmap mImage;
	unsafe private ushort* mRow;
	unsafe private ushort* mByte0;
	unsafe private ushort* mByte1;
	unsafe private ushort* mByte;
}
}

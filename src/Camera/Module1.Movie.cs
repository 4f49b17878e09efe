/*
 * Loads a movie stored as a folder of bitmap files named sequence_image.bmp and keeps the bitmaps
 * of one sequence in memory. It renders images into one shared current bitmap and keeps tables of
 * timestamps and lists of samples, all in native memory reached by byte offsets. OpenMovie makes
 * the folder the current directory and sets the counts. GetSequenceImage then reads each image's
 * file through ReadBitmapFile and ReadBitmap on first use and caches it until another sequence is
 * asked for, and RenderRatioImage combines two cached images into the current bitmap. Loading
 * failures are reported through ThrowError and show up as a return of 0 or null.
 */
using System;
using System.Runtime.InteropServices;
using Bitmap = Data.Bitmap;
using Imaging.Model;

// The module's errors, the open movie and its bitmap files, the sequence buffer, the timing
// table and the samples.
internal unsafe partial class Module1
{
    /// <summary>
    /// Seek origin for FileSeek: offsets count from the start of the file.
    /// </summary>
    private const uint FILE_BEGIN = 0;

    /// <summary>
    /// Set together with ErrorMessage by SetError and holds a CameraError as an int.
    /// </summary>
    internal static int ErrorCode;
    internal static string ErrorMessage;
    /// <summary>
    /// OpenMovie sets these two to one more than the highest sequence number and image number among
    /// the file names, so gaps in the numbering still count: 0000_00.bmp and 0002_04.bmp alone give
    /// 3 and 5.
    /// </summary>
    internal static int SequenceCount;
    internal static int ImagesPerSequence;
    internal static int Antialiasing;
    internal static int RelaxedCompatibility;

    /// <summary>
    /// The one bitmap that renders write into, created on first use by GetCurrentImage.
    /// </summary>
    private static Bitmap* currentImage;
    /// <summary>
    /// Cache of the bitmaps of one sequence; see GetSequenceImage and ClearSequenceBuffer.
    /// </summary>
    private static SequenceBuffer* sequenceBuffer;
    /// <summary>
    /// A 32-byte buffer reused by every GetImageName call.
    /// </summary>
    private static sbyte* imageName;
    /// <summary>
    /// ANSI copy of the location name used when Pixmap runs out of memory, allocated once and kept.
    /// </summary>
    private static readonly IntPtr pixmapLocation = Marshal.StringToHGlobalAnsi("Pixmap");

    /// <summary>
    /// The message is the location, a colon and the error name, plus the system error when that is
    /// non-zero, as in "0000_03.bmp: InvalidFile".
    /// </summary>
    internal static void SetError(sbyte* location, CameraError error, int systemError)
    {
        ErrorCode = (int)error;
        ErrorMessage = 0 == systemError
            ? string.Format("{0}: {1}", new string(location), error)
            : string.Format("{0}: {1} (system error {2})", new string(location), error, systemError);
    }

    internal static int OpenMovie(sbyte* folder)
    {
        // The folder becomes the process's current directory, so the scan below and every later
        // file name from GetImageName are relative to it.
        if (0 == SetCurrentDirectory(folder))
        {
            ThrowError(folder, CameraError.InvalidDirectory);
            return 0;
        }
        int sequences = 0, images = 0;
        foreach (var path in System.IO.Directory.GetFiles(".", "*.bmp"))
        {
            // The name is copied with a terminating zero so the native string routines can scan
            // it.
            var name = System.Text.Encoding.ASCII.GetBytes(System.IO.Path.GetFileName(path) + "\0");
            fixed (byte* p = name)
            {
                var first = (sbyte*)p;
                // Splits the name at its last dot and at the last underscore before that dot. A
                // name is skipped unless both parts are non-empty runs of digits, so x_01.bmp,
                // _01.bmp and 0001_.bmp are all skipped.
                var dot = StrRChr(first, null, (sbyte)'.');
                var underscore = StrRChr(first, dot - 1, (sbyte)'_');
                if (null == underscore || underscore == first || dot == underscore + 1
                    || 0 == IsAllDigits(first, underscore) || 0 == IsAllDigits(underscore + 1, dot))
                {
                    continue;
                }
                // Worked example: 0001_02.bmp raises sequences to at least 2 and images to at
                // least 3.
                sequences = Math.Max(sequences, int.Parse(new string(first, 0, (int)(underscore - first))) + 1);
                images = Math.Max(images, int.Parse(new string(underscore + 1, 0, (int)(dot - underscore - 1))) + 1);
            }
        }
        // A folder with no matching name is not a movie.
        if (0 == sequences)
        {
            ThrowError(folder, CameraError.InvalidMovie);
            return 0;
        }
        // Without this, bitmaps cached from the previous movie would be served for the new movie's
        // names.
        if (null != sequenceBuffer)
        {
            ClearSequenceBuffer(sequenceBuffer);
        }
        SequenceCount = sequences;
        ImagesPerSequence = images;
        return 1;
    }

    internal static sbyte* GetImageName(int sequence, int image)
    {
        // Allocated once, so the returned pointer is overwritten by the next call and callers must
        // use the name before asking for another; (1, 2) gives 0001_02.bmp.
        if (null == imageName)
        {
            imageName = (sbyte*)Marshal.AllocHGlobal(32);
        }
        var name = string.Format("{0:D4}_{1:D2}.bmp", sequence, image);
        for (var index = 0; index < name.Length; index++)
        {
            imageName[index] = (sbyte)name[index];
        }
        imageName[name.Length] = 0;
        return imageName;
    }

    internal static Bitmap* GetCurrentImage()
    {
        if (null == currentImage)
        {
            // Zeroed so the bits address at +16428 starts as 0.
            currentImage = (Bitmap*)@new((uint)sizeof(Bitmap));
            *currentImage = default(Bitmap);
        }
        return currentImage;
    }

    internal static int Pixmap(Bitmap* a, int width, int height, int depth)
    {
        // The existing bits address and compatibility are read before the header fields below are
        // overwritten, so IsCompatible compares the old header with the requested size.
        var bits = (uint)*(int*)((byte*)a + 16428);
        var keep = 0 != bits && 0 != IsCompatible(a, width, height, depth);
        *(int*)((byte*)a + 4) = 40;
        *(int*)((byte*)a + 8) = width;
        *(int*)((byte*)a + 12) = height;
        *(ushort*)((byte*)a + 16) = 1;
        *(ushort*)((byte*)a + 18) = (ushort)depth;
        *(int*)((byte*)a + 20) = 0;
        // The header above gets biSize 40, the width, height, one plane, the depth and no
        // compression. The size that CalculatePitch gives for it is stored at +24 as the byte
        // count of the bits.
        var size = CalculatePitch((tagBITMAPINFOHEADER*)((byte*)a + 4));
        *(int*)((byte*)a + 24) = (int)size;
        // A compatible existing buffer is kept as it is. Otherwise it is freed and a buffer of the
        // new size is allocated, with the address cleared first so a failed allocation leaves 0
        // rather than a freed address.
        if (keep)
        {
            return 1;
        }
        *(int*)((byte*)a + 16428) = 0;
        if (0 != bits)
        {
            delete((void*)bits);
        }
        var t = @new(size);
        if (null == t)
        {
            // On failure the bitmap keeps its new header but has no bits.
            ThrowError((sbyte*)pixmapLocation, CameraError.OutOfMemory);
            return 0;
        }
        *(int*)((byte*)a + 16428) = (int)t;
        return 1;
    }

    internal static int ReadSequenceFromBitmapFile(sbyte* fileName)
    {
        // Reads the file into the shared current bitmap, replacing what it held.
        return ReadBitmapFile(GetCurrentImage(), fileName);
    }

    private static int ReadBitmapFile(Bitmap* a, sbyte* fileName)
    {
        var file = default(File);
        // The file is opened for reading while sharing reads; one that cannot be opened, such as a
        // missing file, reports InvalidFile under its own name.
        if (0 == FileOpen(&file, fileName, File.AccessMode.Enum.Read, File.ShareMode.Enum.Read))
        {
            ThrowError(fileName, CameraError.InvalidFile);
            return 0;
        }
        var error = ReadBitmap(a, &file);
        // The file is closed before any reading error is reported, so it is closed on both paths.
        FileClose(&file);
        if (CameraError.None != error)
        {
            ThrowError(fileName, error);
            return 0;
        }
        return 1;
    }

    // A BITMAPFILEHEADER (14 bytes), a BITMAPINFOHEADER, the palette and the bits.
    private static CameraError ReadBitmap(Bitmap* a, File* file)
    {
        // 54 bytes: the 14-byte file header followed by a 40-byte info header.
        var header = stackalloc byte[54];
        // The Win32 handle stored at +4 of File.
        var handle = (void*)*(int*)((byte*)file + 4);
        uint read;
        if (0 == ReadFile(handle, header, 54, &read, null) || read < 54)
        {
            return CameraError.ShortRead;
        }
        var info = (tagBITMAPINFOHEADER*)(header + 14);
        int width = *(int*)(header + 18), height = *(int*)(header + 22), depth = *(ushort*)(header + 28);
        // Accepts only BM files with an info header of at least 40 bytes, no compression, a
        // positive width and height (bottom-up rows) and 8 or 16 bits per pixel; anything else is
        // FileFormat.
        if ('B' != header[0] || 'M' != header[1] || *(int*)(header + 14) < 40 || 0 != *(int*)(header + 30)
            || width <= 0 || height <= 0 || (8 != depth && 16 != depth))
        {
            return CameraError.FileFormat;
        }
        var offset = *(uint*)(header + 10);
        // The file must hold the bits from their offset onward, sized by CalculatePitch, before
        // the bitmap is touched.
        if (FileSize(file) < offset + CalculatePitch(info))
        {
            return CameraError.ShortRead;
        }
        // An incompatible buffer is freed and its address zeroed, so no buffer of the old size
        // survives the header copied next.
        if (0 == IsCompatible(a, width, height, depth))
        {
            delete((void*)*(int*)((byte*)a + 16428));
            *(int*)((byte*)a + 16428) = 0;
        }
        Buffer.MemoryCopy(info, (byte*)a + 4, 40, 40);
        if (0 == Pixmap(a))
        {
            return CameraError.OutOfMemory;
        }
        // biClrUsed of 0 means the full palette for depths up to 8, so an 8-bit file gives 256
        // entries, while a 16-bit file with 0 reads no palette.
        var colors = *(uint*)(header + 46);
        if (0 == colors && depth <= 8)
        {
            colors = 1u << depth;
        }
        // At most 4096 four-byte entries fit between +44 and +16428.
        colors = Math.Min(colors, 4096u);
        // The palette follows the info header, whose length biSize may exceed 40.
        FileSeek(file, 14 + *(uint*)(header + 14), FILE_BEGIN);
        if (0 == ReadFile(handle, (byte*)a + 44, colors * 4, &read, null) || read < colors * 4)
        {
            return CameraError.ShortRead;
        }
        // The byte count stored at +24, read starting at bfOffBits.
        var size = (uint)*(int*)((byte*)a + 24);
        FileSeek(file, offset, FILE_BEGIN);
        if (0 == ReadFile(handle, (void*)*(int*)((byte*)a + 16428), size, &read, null) || read < size)
        {
            return CameraError.ShortRead;
        }
        return CameraError.None;
    }

    private static void DeleteBitmap(Bitmap* a)
    {
        delete((void*)*(int*)((byte*)a + 16428));
        delete(a);
    }

    // The bitmap of an image of the sequence, read from its file once while the sequence stays;
    // null after ThrowError.
    internal static Bitmap* GetSequenceImage(int sequence, int image)
    {
        if (null == sequenceBuffer)
        {
            // Created on first use.
            sequenceBuffer = ConstructSequenceBuffer((SequenceBuffer*)@new((uint)sizeof(SequenceBuffer)));
        }
        var a = (byte*)sequenceBuffer;
        // Asking for another sequence drops every cached image of the current one, so alternating
        // between sequences rereads files.
        if (sequence != *(int*)(a + 8))
        {
            ClearSequenceBuffer(sequenceBuffer);
            *(int*)(a + 8) = sequence;
        }
        // This check comes after the sequence switch, so a negative image for a different sequence
        // still clears the cache.
        if (image < 0)
        {
            ThrowError(GetImageName(sequence, image), CameraError.OutOfRange);
            return null;
        }
        var count = *(int*)(a + 4);
        if (image >= count)
        {
            // The slot array grows to at least the movie's image count, copying the old slots and
            // zeroing the new ones; with ImagesPerSequence 3, image 5 gives 6 slots.
            var room = Math.Max(ImagesPerSequence, image + 1);
            var slots = (int*)@new((uint)(room * 4));
            for (var index = 0; index < room; index++)
            {
                slots[index] = index < count ? ((int*)*(int*)a)[index] : 0;
            }
            delete((void*)*(int*)a);
            *(int*)a = (int)slots;
            *(int*)(a + 4) = room;
        }
        var slot = (int*)*(int*)a + image;
        // An empty slot means the image is not read yet. A failed read frees the half-filled
        // bitmap and leaves the slot 0, so the next call tries the file again.
        if (0 == *slot)
        {
            var bitmap = (Bitmap*)@new((uint)sizeof(Bitmap));
            *bitmap = default(Bitmap);
            if (0 == ReadBitmapFile(bitmap, GetImageName(sequence, image)))
            {
                DeleteBitmap(bitmap);
                return null;
            }
            *slot = (int)bitmap;
        }
        // The bitmap stays owned by the buffer until ClearSequenceBuffer frees it.
        return (Bitmap*)*slot;
    }

    /// <summary>
    /// Frees every cached bitmap and the slot array, sets the count to 0 and marks no sequence with
    /// -1, so the next GetSequenceImage for any sequence from 0 up starts empty.
    /// </summary>
    internal static void ClearSequenceBuffer(SequenceBuffer* a)
    {
        var slots = (int*)*(int*)a;
        for (var index = 0; index < *(int*)((byte*)a + 4); index++)
        {
            if (0 != slots[index])
            {
                DeleteBitmap((Bitmap*)slots[index]);
            }
        }
        delete(slots);
        *(int*)a = 0;
        *(int*)((byte*)a + 4) = 0;
        *(int*)((byte*)a + 8) = -1;
    }

    internal static int RenderRatioImage(int sequence, int image1, int ratio1, int image2, int ratio2)
    {
        var first = GetSequenceImage(sequence, image1);
        // The second image is read only if the first was; either failure returns 0 with the error
        // already reported.
        var second = null == first ? null : GetSequenceImage(sequence, image2);
        if (null == second)
        {
            return 0;
        }
        var a = GetCurrentImage();
        // The current bitmap takes the first image's width, height and depth (+18 is biBitCount),
        // and below its whole palette.
        int width = first->mWidth, height = first->mHeight, depth = *(ushort*)((byte*)first + 18);
        if (0 == Pixmap(a, width, height, depth))
        {
            return 0;
        }
        Buffer.MemoryCopy((byte*)first + 44, (byte*)a + 44, 16384, 16384);
        // Depths up to 8 use byte pixels and 16 uses ushort ones; the enumerator computes each
        // ratio from both images.
        Imaging.Model.Images.IPixelEnumerator pixels = depth <= 8
            ? (Imaging.Model.Images.IPixelEnumerator)new Imaging.Model.Images.ByteRatioPixelEnumerator(*first, ratio1, *second, ratio2)
            : new Imaging.Model.Images.UShortRatioPixelEnumerator(*first, ratio1, *second, ratio2);
        for (var y = 0; y < height; y++)
        {
            var row = (byte*)GetLine(a, y);
            // Bind takes the first and last x inclusive, so 0 to width - 1 covers the whole row,
            // written left to right.
            pixels.Bind(y, 0, width - 1);
            var x = 0;
            while (pixels.MoveNext())
            {
                if (depth <= 8)
                {
                    row[x] = (byte)pixels.Current;
                }
                else
                {
                    ((ushort*)row)[x] = (ushort)pixels.Current;
                }
                x++;
            }
        }
        return 1;
    }

    // The timestamps: +12 sequences x images values, +16 the address of each sequence's row.
    internal static void AllocateTimestamps(Timing* a, int sequences, int images, int value)
    {
        // Frees any previous tables first.
        DestroyTables(a);
        // At least one int is allocated even for 0 sequences or images, so the table address is
        // non-zero and DestroyTables frees it.
        var table = (int*)@new((uint)(Math.Max(sequences * images, 1) * 4));
        var rows = (int*)@new((uint)(Math.Max(sequences, 1) * 4));
        for (var index = 0; index < sequences * images; index++)
        {
            table[index] = value;
        }
        // Each row entry points into the one table; with 3 images, sequence 2 starts at table + 6.
        for (var sequence = 0; sequence < sequences; sequence++)
        {
            rows[sequence] = (int)(table + sequence * images);
        }
        *(int*)((byte*)a + 4) = images;
        *(int*)((byte*)a + 8) = sequences;
        *(int*)((byte*)a + 12) = (int)table;
        *(int*)((byte*)a + 16) = (int)rows;
    }

    private static void DestroyTables(Timing* a)
    {
        if (0 != *(int*)((byte*)a + 12))
        {
            delete((void*)*(int*)((byte*)a + 12));
            delete((void*)*(int*)((byte*)a + 16));
        }
    }

    private static int* TimestampOf(Timing* a, int sequence, int image)
    {
        // The unsigned casts reject negatives in the same comparison: -1 becomes 4294967295, above
        // any count.
        if ((uint)sequence < (uint)*(int*)((byte*)a + 8) && (uint)image < (uint)*(int*)((byte*)a + 4))
        {
            return (int*)((int*)*(int*)((byte*)a + 16))[sequence] + image;
        }
        return null;
    }

    internal static int GetTimestamp(Timing* a, int sequence, int image)
    {
        var t = TimestampOf(a, sequence, image);
        // An index out of range reads as 0, the same as a stored 0.
        return null == t ? 0 : *t;
    }

    internal static void SetTimestamp(Timing* a, int sequence, int image, int value)
    {
        var t = TimestampOf(a, sequence, image);
        if (null != t)
        {
            *t = value;
            // +0 tracks one past the highest sequence written, so writing sequence 4 raises it to
            // 5 and lower writes leave it as it is.
            if (sequence >= *(int*)a)
            {
                *(int*)a = sequence + 1;
            }
        }
    }

    internal static void AddSample(SampleEventArgsIntern* e, int index, double value)
    {
        // +16 holds the samples filled, +20 the array and +24 its room; once the array is full,
        // further samples are dropped without an error.
        var filled = *(int*)((byte*)e + 16);
        if (filled < *(int*)((byte*)e + 24))
        {
            // Sample lays out an int then a double with Pack 4, 12 bytes, so the pointer steps by
            // 12.
            var sample = (SampleEventArgs.Sample*)*(int*)((byte*)e + 20) + filled;
            sample->Index = index;
            sample->Value = value;
            *(int*)((byte*)e + 16) = filled + 1;
        }
    }
}

/*
 * Exercises Module1's pointer-based helpers: error recording, bitmap layout and pixel access, 8-
 * and 16-bit conversions, file and directory wrappers, small numeric and string helpers, and a
 * modal compatibility prompt. The tests start Data.Bitmap, File and other structs as zeroed
 * defaults and write or read fields at fixed byte offsets. Module1.Pixmap then allocates the
 * pixels. Each offset assertion therefore ties the test to the struct layout the module uses.
 * Several tests touch process-wide state: the last error kept by CameraException, the current
 * directory, Module1.RelaxedCompatibility and Antialiasing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Imaging.Model;
using Xunit;

namespace Camera.Tests
{
    public unsafe class ModuleTests
    {
        [Fact]
        public void ThrowErrorRecordsCodeAndMessageForCameraException()
        {
            // ThrowError with a bare code records the code and a message statically. The message
            // is the prefix, a colon and the enum name. A CameraException built with no arguments
            // picks up those last recorded values.
            Module1.ThrowError(Helpers.Ansi("Grab"), CameraError.SensorError);
            Assert.Equal(CameraError.SensorError, CameraException.LastErrorCode);
            Assert.Equal("Grab: SensorError", CameraException.LastErrorMessage);
            var exception = new CameraException();
            Assert.Equal(CameraError.SensorError, exception.ErrorCode);
            Assert.Equal("Grab: SensorError", exception.Message);
            // Raise with no argument throws an exception carrying the recorded error.
            Assert.Throws<CameraException>(() => CameraException.Raise());

            // The RuntimeError's code is written at offset 4 and a system error number at offset
            // 8. When ThrowError gets this struct by pointer, it appends that number in
            // parentheses after the enum name.
            var error = default(RuntimeError);
            *(int*)((byte*)&error + 4) = (int)CameraError.InvalidArguments;
            *(int*)((byte*)&error + 8) = 87;
            Module1.ThrowError(Helpers.Ansi("Open"), &error);
            Assert.Equal(CameraError.InvalidArguments, CameraException.LastErrorCode);
            Assert.Equal("Open: InvalidArguments (system error 87)", CameraException.LastErrorMessage);
            // Raise with a string throws ArgumentException whose ParamName is that string, instead
            // of the recorded camera error.
            Assert.Equal("movie", Assert.Throws<ArgumentException>(() => CameraException.Raise("movie")).ParamName);
        }

        /// <summary>
        /// Writes width, height and bit depth into the header fields of a zeroed bitmap, then lets
        /// Module1.Pixmap allocate the pixels. Pixmap returns 1 on success, and every caller relies
        /// on that.
        /// </summary>
        static void Pixmap(Data.Bitmap* bitmap, int width, int height, int depth)
        {
            *(int*)((byte*)bitmap + 8) = width;
            *(int*)((byte*)bitmap + 12) = height;
            *(ushort*)((byte*)bitmap + 18) = (ushort)depth;
            Assert.Equal(1, Module1.Pixmap(bitmap));
        }

        [Fact]
        public void BitmapHelpersAddressRowsBottomUpAndPixelsByDepth()
        {
            Data.Bitmap bitmap = default(Data.Bitmap), other = default(Data.Bitmap);
            Pixmap(&bitmap, 3, 2, 24);
            // Each row is padded to a multiple of four bytes: 3 pixels at 24 bits are 9 bytes,
            // rounded up to 12. Times 2 rows that gives the 24 that CalculatePitch returns and
            // Pixmap stores in the header's image size field at offset 24.
            Assert.Equal(24u, Module1.CalculatePitch((tagBITMAPINFOHEADER*)((byte*)&bitmap + 4)));
            Assert.Equal(24, *(int*)((byte*)&bitmap + 24));
            // The pixel pointer is read as a 32-bit value at offset 16428, the same way throughout
            // these tests.
            byte* bits = (byte*)*(int*)((byte*)&bitmap + 16428);
            // Rows are bottom-up: row 0 is the second 12-byte row in memory and row 1 the first.
            // Rows outside 0 to height - 1 give null.
            Assert.True(Module1.GetLine(&bitmap, 0) == bits + 12);
            Assert.True(Module1.GetLine(&bitmap, 1) == bits);
            Assert.True(Module1.GetLine(&bitmap, 2) == null && Module1.GetLine(&bitmap, -1) == null);

            // Numbering the bytes 1 to 24 lets each pixel value show which bytes were read.
            for (int i = 0; i < 24; i++)
                bits[i] = (byte)(i + 1);
            // At 24 bits, pixel (1, 1) lies in the row at bits, 3 bytes in. Bytes 4, 5 and 6 read
            // little-endian give 0x060504. An x or y out of range returns 0.
            Assert.Equal(0x060504u, Module1.GetPixel(&bitmap, 1, 1));
            Assert.Equal(0u, Module1.GetPixel(&bitmap, 3, 1));
            Assert.Equal(0u, Module1.GetPixel(&bitmap, 0, 2));
            *(ushort*)((byte*)&bitmap + 18) = 8;
            Assert.Equal(2u, Module1.GetPixel(&bitmap, 1, 1));
            *(ushort*)((byte*)&bitmap + 18) = 16;
            Assert.Equal(0x0403u, Module1.GetPixel(&bitmap, 1, 1));
            *(ushort*)((byte*)&bitmap + 18) = 32;
            Assert.Equal(0x08070605u, Module1.GetPixel(&bitmap, 1, 1));

            Pixmap(&other, 3, 2, 32);
            // IsCompatible compares width, height and depth. The first bitmap's depth field is
            // still 32 here, so it matches the 32-bit other, while a height of 3 does not.
            Assert.Equal(1, Module1.IsCompatible(&bitmap, &other));
            Assert.Equal(1, Module1.IsCompatible(&bitmap, 3, 2, 32));
            Assert.Equal(0, Module1.IsCompatible(&bitmap, 3, 3, 32));
            *(ushort*)((byte*)&bitmap + 18) = 24;
            // With 24 bits restored, the two bitmaps differ only in depth, and that alone makes
            // them incompatible.
            Assert.Equal(0, Module1.IsCompatible(&bitmap, &other));
        }

        [Fact]
        public void ConversionsBetween8And16BitWithAndWithoutALookupTable()
        {
            Data.Bitmap wide = default(Data.Bitmap), narrow = default(Data.Bitmap), host = default(Data.Bitmap);
            // Both 2 x 1 pixmaps hold the same samples. The 16-bit one carries 12 significant bits
            // per sample.
            Pixmap(&wide, 2, 1, 16);
            Pixmap(&narrow, 2, 1, 8);
            ushort* words = (ushort*)*(int*)((byte*)&wide + 16428);
            byte* bytes = (byte*)*(int*)((byte*)&narrow + 16428);
            words[0] = 0x0FF0;
            words[1] = 0x0123;
            // Without a table, ConvertTo8Bit keeps the top 8 of 12 bits: 0x0FF0 becomes 0xFF and
            // 0x0123 becomes 0x12.
            Module1.ConvertTo8Bit(&narrow, &wide, null);
            Assert.Equal(new byte[] { 0xFF, 0x12 }, new[] { bytes[0], bytes[1] });
            // The 4096-entry table covers every 12-bit value and inverts it. It is applied before
            // the shift: 0x123 maps to 0xEDC and then 0xED, which is 0xFF - 0x12.
            int* lut = stackalloc int[4096];
            for (int i = 0; i < 4096; i++)
                lut[i] = 4095 - i;
            Module1.ConvertTo8Bit(&narrow, &wide, lut);
            Assert.Equal(new byte[] { 0xFF - 0xFF, 0xFF - 0x12 }, new[] { bytes[0], bytes[1] });

            bytes[0] = 0xAB;
            bytes[1] = 0x10;
            // Without a table, ConvertTo16Bit widens 8 bits to 12 by shifting left 4 and repeating
            // the top nibble: 0xAB becomes 0xABA and 0x10 becomes 0x101.
            Module1.ConvertTo16Bit(&wide, &narrow, null);
            Assert.Equal(new ushort[] { 0xABA, 0x101 }, new[] { words[0], words[1] });
            // With a table, the widened 12-bit value is then mapped through it.
            Module1.ConvertTo16Bit(&wide, &narrow, lut);
            Assert.Equal(new ushort[] { 4095 - 0xABA, 4095 - 0x101 }, new[] { words[0], words[1] });

            Pixmap(&host, 2, 1, 16);
            // ConvertToHostEndian maps each sample of wide through the table. Because this table
            // is its own inverse, the inverted samples come back as 0xABA and 0x101.
            Module1.ConvertToHostEndian(&host, &wide, lut);
            ushort* converted = (ushort*)*(int*)((byte*)&host + 16428);
            Assert.Equal(new ushort[] { 0xABA, 0x101 }, new[] { converted[0], converted[1] });
        }

        [Fact]
        public void FileHelpersCreateOpenMeasureAndDeleteFiles()
        {
            string folder = Helpers.NewFolder(), path = Path.Combine(folder, "data.bin");
            sbyte* name = Helpers.Ansi(path);
            var file = default(File);
            // FileCreate returns 1 with a new empty file. FileClose zeroes the handle field at
            // offset 4, so the struct can be opened again.
            Assert.Equal(1, Module1.FileCreate(&file, name, File.AccessMode.Enum.Write, File.ShareMode.Enum.Read));
            Assert.Equal(0u, Module1.FileSize(&file));
            Module1.FileClose(&file);
            Assert.Equal(0, *(int*)((byte*)&file + 4));
            // The content and write time are set from outside so FileSize and GetLastWriteTime
            // have known values to match.
            System.IO.File.WriteAllBytes(path, new byte[100]);
            System.IO.File.SetLastWriteTimeUtc(path, new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc));

            Assert.Equal(1, Module1.FileOpen(&file, name, File.AccessMode.Enum.Read, File.ShareMode.Enum.Read));
            Assert.Equal(100u, Module1.FileSize(&file));
            // FileSeek returns the new position. Origin 0 counts from the start, giving 40. Origin
            // 1 counts from the current position, so 50 more gives 90.
            Assert.Equal(40u, Module1.FileSeek(&file, 40, 0));
            Assert.Equal(90u, Module1.FileSeek(&file, 50, 1));
            var written = default(_FILETIME);
            Assert.Equal(1, Module1.GetLastWriteTime(&file, &written));
            // The FILETIME halves are joined as high << 32 | low and read as UTC.
            Assert.Equal(new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc),
                DateTime.FromFileTimeUtc((long)written.dwHighDateTime << 32 | written.dwLowDateTime));
            Module1.FileClose(&file);

            // FileExists is true only for a file and DirectoryExists only for a directory. A
            // deleted or null name gives 0.
            Assert.Equal(1, Module1.FileExists(name));
            Assert.Equal(0, Module1.DirectoryExists(name));
            Assert.Equal(1, Module1.DirectoryExists(Helpers.Ansi(folder)));
            Assert.Equal(1, Module1.DeleteFile(name));
            Assert.Equal(0, Module1.FileExists(name));
            Assert.Equal(0, Module1.FileExists(null));
        }

        [Fact]
        public void MissingFilesAndDirectoriesAreRefused()
        {
            string folder = Helpers.NewFolder();
            sbyte* missing = Helpers.Ansi(Path.Combine(folder, "missing", "data.bin"));
            var file = default(File);
            // A missing file, a missing parent folder, or a directory where a file is expected
            // each make the call return 0 rather than throw.
            Assert.Equal(0, Module1.FileOpen(&file, Helpers.Ansi(Path.Combine(folder, "none.bin")), File.AccessMode.Enum.Read, File.ShareMode.Enum.Read));
            Assert.Equal(0, Module1.FileCreate(&file, missing, File.AccessMode.Enum.Write, File.ShareMode.Enum.None));
            Assert.Equal(0, Module1.FileOpen(&file, Helpers.Ansi(folder), File.AccessMode.Enum.Read, File.ShareMode.Enum.Read));
            Assert.Equal(0, Module1.DirectoryExists(Helpers.Ansi(Path.Combine(folder, "missing"))));
            Assert.Equal(0, Module1.DeleteFile(missing));
            Assert.Equal(0, Module1.SetCurrentDirectory(Helpers.Ansi(Path.Combine(folder, "missing"))));

            // WritePermitted returns 1 for a writable path whether or not the file exists, and it
            // leaves an existing file's text unchanged. A missing folder, a directory or null
            // gives 0.
            Assert.Equal(1, Module1.WritePermitted(Helpers.Ansi(Path.Combine(folder, "probe"))));
            System.IO.File.WriteAllText(Path.Combine(folder, "probe"), "kept");
            Assert.Equal(1, Module1.WritePermitted(Helpers.Ansi(Path.Combine(folder, "probe"))));
            Assert.Equal("kept", System.IO.File.ReadAllText(Path.Combine(folder, "probe")));
            Assert.Equal(0, Module1.WritePermitted(missing));
            Assert.Equal(0, Module1.WritePermitted(Helpers.Ansi(folder)));
            Assert.Equal(0, Module1.WritePermitted(null));
        }

        [Fact]
        public void TheCurrentDirectoryIsTheMoviePath()
        {
            string folder = Helpers.NewFolder();
            // This changes the process's current directory, which GetMoviePath then returns in the
            // buffer as a full path.
            Assert.Equal(1, Module1.SetCurrentDirectory(Helpers.Ansi(folder)));
            sbyte* path = stackalloc sbyte[512];
            Assert.Equal(1, Module1.GetMoviePath(path, 512));
            Assert.Equal(Path.GetFullPath(folder), new string(path));
        }

        [Fact]
        public void SmallHelpers()
        {
            sbyte* text = Helpers.Ansi("0012_34.bmp");
            // IsAllDigits checks from the start up to the end pointer, exclusive. "0012" passes
            // and "0012_" fails.
            Assert.Equal(1, Module1.IsAllDigits(text, text + 4));
            Assert.Equal(0, Module1.IsAllDigits(text, text + 5));
            // StrRChr with a null end searches the whole string and finds the dot at index 7. An
            // end at index 6 stops before the dot, giving null, and so does a null string.
            Assert.True(Module1.StrRChr(text, null, (sbyte)'.') == text + 7);
            Assert.True(Module1.StrRChr(text, text + 6, (sbyte)'.') == null);
            Assert.True(Module1.StrRChr(null, null, (sbyte)'.') == null);

            // Pow takes an integer exponent: a negative one gives the reciprocal and 0 gives 1.
            Assert.Equal(1024.0, Module1.Pow(2, 10));
            Assert.Equal(0.25, Module1.Pow(2, -2));
            Assert.Equal(1.0, Module1.Pow(7, 0));
            int v = 12, low = 0, high = 10, other = 5;
            // Clamp and Min take their arguments by pointer. Clamp returns the value limited to
            // low through high: 12 gives 10 and -3 gives 0.
            Assert.Equal(10, Module1.Clamp(&v, &low, &high));
            Assert.Equal(5, Module1.Clamp(&other, &low, &high));
            v = -3;
            Assert.Equal(0, Module1.Clamp(&v, &low, &high));
            Assert.Equal(-3, Module1.Min(&v, &other));

            sbyte* memory = (sbyte*)Module1.@new(16);
            // FreePtr frees the block and sets the pointer to null, so calling it again on the
            // same pointer is accepted.
            Module1.FreePtr(&memory);
            Assert.True(memory == null);
            Module1.FreePtr(&memory);

            var context = default(RenderContext);
            var first = (BitmapRenderer*)Module1.@new(4);
            var second = (BitmapRenderer*)Module1.@new(4);
            // The context keeps its renderer pointer in its first field. Setting the same renderer
            // twice and then another leaves only the last one stored.
            Module1.SetBitmapRenderer(&context, first);
            Module1.SetBitmapRenderer(&context, first);
            Module1.SetBitmapRenderer(&context, second);
            Assert.Equal((int)second, *(int*)&context);

            Module1.SetAntialiasing(1);
            Assert.Equal(1, Module1.Antialiasing);
            Module1.InitializeAllocationCounter();

            var buffer = default(SequenceBuffer);
            // A constructed SequenceBuffer has -1 at offset 8. Destroying it zeroes the first two
            // fields and leaves that -1 in place.
            Module1.ConstructSequenceBuffer(&buffer);
            Assert.Equal(-1, *(int*)((byte*)&buffer + 8));
            Module1.DestroySequenceBuffer(&buffer);
            Assert.Equal(new[] { 0, 0, -1 }, new[] { *(int*)&buffer, *(int*)((byte*)&buffer + 4), *(int*)((byte*)&buffer + 8) });
        }

        // Answers the message box that the module shows with the button of this text.
        static void Answer(string button)
        {
            // A Windows Forms timer ticks only while a message loop runs, such as the modal box's
            // own. It clicks the first button whose text matches once mnemonic ampersands are
            // removed, then stops polling.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                    foreach (Control control in form.Controls)
                        if (control is Button && control.Text.Replace("&", "") == button)
                        {
                            timer.Stop();
                            ((Button)control).PerformClick();
                            return;
                        }
            };
            timer.Start();
        }

        [Fact]
        public void RelaxedCompatibilityIsAskedOnceAndAYesIsKept()
        {
            // RelaxedCompatibility is static, so it is reset first. A No returns 0 and leaves it
            // unset, so the question is asked again. A Yes returns 1 and is kept, so the third
            // call returns 1 without the No being used.
            Module1.RelaxedCompatibility = 0;
            Answer("No");
            Assert.Equal(0, Module1.QuerySaveOldFileFormat(Helpers.Ansi("Old format in "), Helpers.Ansi("movie.xml")));
            Answer("Yes");
            Assert.Equal(1, Module1.QuerySaveOldFileFormat(Helpers.Ansi("Old format in "), Helpers.Ansi("movie.xml")));
            Answer("No");
            Assert.Equal(1, Module1.QuerySaveOldFileFormat(Helpers.Ansi("Old format in "), Helpers.Ansi("movie.xml")));
        }
    }
}

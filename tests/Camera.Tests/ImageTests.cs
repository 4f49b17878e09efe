/*
 * Checks how Module1 opens a movie folder and how the compositors render images into the current
 * bitmap and enumerate their pixels. The tests cover counts and names, the single, any-image and
 * ratio compositors at 8 and 16 bits, zero divisors and clamping, the per-sequence cache, and the
 * errors for missing or broken files. Each test writes its own movie through Helpers, and the
 * expected numbers follow from the values Helpers gives each image.
 */
using System;
using System.IO;
using Imaging.Model;
using Imaging.Model.Images;
using Xunit;

namespace Camera.Tests
{
    public unsafe class ImageTests
    {
        static int[] Row(IPixelEnumerator pixels, int y)
        {
            var values = new System.Collections.Generic.List<int>();
            // Binds x 0 to 7, the whole width of the 8-pixel test images.
            pixels.Bind(y, 0, 7);
            while (pixels.MoveNext()) values.Add(pixels.Current);
            return values.ToArray();
        }

        [Fact]
        public void OpenMovieCountsSequencesAndImages()
        {
            string folder = Helpers.OpenMovie(2, 3);
            // Two sequences of three images give counts 2 and 3.
            Assert.Equal(2, Module1.GetSequenceCount());
            Assert.Equal(3, Module1.GetImagesPerSequence());
            Assert.Equal("0001_02.bmp", new string(Module1.GetImageName(1, 2)));

            // OpenMovie reports failure by returning 0 and setting CameraException.LastErrorCode
            // rather than by throwing.
            Assert.Equal(0, Module1.OpenMovie(Helpers.Ansi(Path.Combine(folder, "missing"))));
            Assert.Equal(CameraError.InvalidDirectory, CameraException.LastErrorCode);
            Assert.Equal(0, Module1.OpenMovie(Helpers.Ansi(Helpers.NewFolder())));
            Assert.Equal(CameraError.InvalidMovie, CameraException.LastErrorCode);
        }

        [Fact]
        public void SingleImageCompositorRendersAndEnumeratesItsImage()
        {
            Helpers.OpenMovie(2, 3);
            var compositor = new SingleImageCompositor(2);
            Assert.Equal("Image 2", compositor.Caption);
            Assert.True(compositor.ContainsImage(2));
            Assert.False(compositor.ContainsImage(1));

            compositor.RenderImage(1, 2);
            Data.Bitmap* current = Module1.GetCurrentImage();
            Assert.Equal(8, current->mWidth);
            // Sequence 1, image 2 holds 2 * 3 * 10 + x, so x = 5 reads 65.
            Assert.Equal(60u + 5, Module1.GetPixel(current, 5, 3));

            using (IPixelEnumerator pixels = compositor.CreatePixelEnumerator(0, 2))
            {
                Assert.IsType<BytePixelEnumerator>(pixels);
                Assert.Equal(255, pixels.MaximumValue);
                // Sequence 0, image 2 holds 30 + x, and 8-bit images give byte pixels with a
                // maximum of 255.
                Assert.Equal(new[] { 30, 31, 32, 33, 34, 35, 36, 37 }, Row(pixels, 1));
            }
        }

        [Fact]
        public void AnyImageCompositorTakesEveryImage()
        {
            Helpers.OpenMovie(1, 2);
            var compositor = new AnyImageCompositor();
            Assert.Equal("Any Image", compositor.Caption);
            Assert.True(compositor.ContainsImage(0) && compositor.ContainsImage(7));
            compositor.RenderImage(0, 1);
            // Sequence 0, image 1 holds 20 + x.
            Assert.Equal(20u, Module1.GetPixel(Module1.GetCurrentImage(), 0, 0));
            using (IPixelEnumerator pixels = compositor.CreatePixelEnumerator(0, 0))
            {
                // Without Bind the enumerator yields one value, 10, image 0's pixel at x = 0.
                Assert.True(pixels.MoveNext());
                Assert.Equal(10, pixels.Current);
                Assert.False(pixels.MoveNext());
            }
        }

        [Fact]
        public void RatioImageCompositorRendersAndEnumeratesTheRatio()
        {
            Helpers.OpenMovie(1, 3);
            // Image 1 with weight 1 over image 2 with weight 1; the compositor contains image 2
            // but not image 1.
            var compositor = new RatioImageCompositor(1, 1, 2, 1);
            Assert.Equal("Ratio of 1/2", compositor.Caption);
            Assert.True(compositor.ContainsImage(2));
            Assert.False(compositor.ContainsImage(1));

            compositor.RenderImage(0, 2);
            // (20 + x) * 255 / (30 + x)
            Assert.Equal((uint)(20 * 255 / 30), Module1.GetPixel(Module1.GetCurrentImage(), 0, 0));
            // x = 0 gives 5100 / 30 = 170 and x = 7 gives 6885 / 37 = 186, the ratio scaled to 255
            // and truncated.
            Assert.Equal((uint)(27 * 255 / 37), Module1.GetPixel(Module1.GetCurrentImage(), 7, 3));
            using (IPixelEnumerator pixels = compositor.CreatePixelEnumerator(0, 2))
            {
                Assert.IsType<ByteRatioPixelEnumerator>(pixels);
                // x = 1 gives 21 * 255 / 31 = 172.
                Assert.Equal(21 * 255 / 31, Row(pixels, 0)[1]);
            }
        }

        [Fact]
        public void TwelveBitImagesEnumerateUpTo4095()
        {
            Helpers.OpenMovie(1, 3, 16);
            using (IPixelEnumerator pixels = new SingleImageCompositor(1).CreatePixelEnumerator(0, 1))
            {
                Assert.IsType<UShortPixelEnumerator>(pixels);
                // 16-bit files give ushort pixels with a maximum of 4095.
                Assert.Equal(4095, pixels.MaximumValue);
                // Image 1 at x = 7 gives 20 + 7 = 27.
                Assert.Equal(27, Row(pixels, 3)[7]);
            }
            using (IPixelEnumerator pixels = new RatioImageCompositor(0, 1, 2, 1).CreatePixelEnumerator(0, 2))
            {
                Assert.IsType<UShortRatioPixelEnumerator>(pixels);
                // Image 0 over image 2 at x = 0 gives 10 * 4095 / 30 = 1365.
                Assert.Equal(10 * 4095 / 30, Row(pixels, 0)[0]);
            }
        }

        [Fact]
        public void RatioOfAZeroDivisorIsZeroAndTheRatioIsClampedAtTheMaximum()
        {
            string folder = Helpers.NewFolder();
            // Image 0 is 200 everywhere and image 1 equals x.
            Helpers.WriteBitmap(Path.Combine(folder, "0000_00.bmp"), 8, 1, 8, (x, y) => 200);
            Helpers.WriteBitmap(Path.Combine(folder, "0000_01.bmp"), 8, 1, 8, (x, y) => x);
            Assert.Equal(1, Module1.OpenMovie(Helpers.Ansi(folder)));
            // For 200 over x, x = 0 divides by zero and gives 0; any other x exceeds 255 and is
            // clamped.
            using (IPixelEnumerator pixels = new RatioImageCompositor(0, 1, 1, 1).CreatePixelEnumerator(0, 1))
                Assert.Equal(new[] { 0, 255, 255, 255, 255, 255, 255, 255 }, Row(pixels, 0));
            // Fifty times x over 200, scaled to 255, is x * 63.75, which gives 63, 127 and 191,
            // then 255 from x = 4 on; x = 0 gives 0.
            using (IPixelEnumerator pixels = new RatioImageCompositor(1, 50, 0, 1).CreatePixelEnumerator(0, 1))
                Assert.Equal(new[] { 0, 63, 127, 191, 255, 255, 255, 255 }, Row(pixels, 0));
        }

        [Fact]
        public void ImagesOfASequenceAreReadOnceUntilAnotherSequenceIsRead()
        {
            string folder = Helpers.OpenMovie(2, 2);
            var compositor = new SingleImageCompositor(1);
            // Reads image 1 of sequence 0 into the cache.
            compositor.CreatePixelEnumerator(0, 1).Dispose();
            System.IO.File.Delete(Path.Combine(folder, "0000_01.bmp"));
            // The deleted file is not read again, so the cached bitmap still gives 20.
            using (IPixelEnumerator pixels = compositor.CreatePixelEnumerator(0, 1))
            {
                Assert.True(pixels.MoveNext());
                Assert.Equal(20, pixels.Current);
            }

            // Switching to sequence 1 empties the cache, so going back to sequence 0 needs the
            // deleted file and fails with InvalidFile.
            compositor.CreatePixelEnumerator(1, 1).Dispose();
            var error = Assert.Throws<CameraException>(() => compositor.CreatePixelEnumerator(0, 1));
            Assert.Equal(CameraError.InvalidFile, error.ErrorCode);
        }

        [Fact]
        public void MissingOrBrokenFilesGiveTheModulesError()
        {
            string folder = Helpers.OpenMovie(1, 1);
            var compositor = new SingleImageCompositor(3);
            // Image 3 has no file, and the exception message carries the file name as its
            // location.
            var error = Assert.Throws<CameraException>(() => compositor.RenderImage(0, 3));
            Assert.Equal(CameraError.InvalidFile, error.ErrorCode);
            Assert.Contains("0000_03.bmp", error.Message);

            // Files written after OpenMovie are still read, since the cache grows its slots past
            // the movie's image count.
            System.IO.File.WriteAllText(Path.Combine(folder, "0000_01.bmp"), new string('x', 100));
            error = Assert.Throws<CameraException>(() => compositor.RenderImage(0, 1));
            // 100 bytes of x fill the 54-byte header but do not start with BM.
            Assert.Equal(CameraError.FileFormat, error.ErrorCode);

            System.IO.File.WriteAllText(Path.Combine(folder, "0000_02.bmp"), "BM");
            error = Assert.Throws<CameraException>(() => new AnyImageCompositor().CreatePixelEnumerator(0, 2));
            // Two bytes are fewer than the 54-byte header, so the read comes up short.
            Assert.Equal(CameraError.ShortRead, error.ErrorCode);
        }
    }
}

/*
 * Tests Module1's Timing table: construction from the open movie, reset, restart and waiting, and
 * saving to the XML that Timing30 loads. It also tests filling SampleEventArgsIntern with a
 * timestamp and per-region samples through PlaybackRecordSupport. Field reads a 32-bit int at a
 * byte offset, so the assertions depend on the layouts Module1 uses. Helpers.OpenMovie and
 * PlaybackRecordSupport.AnalysisContexts are shared state, set before the calls that read them and
 * cleared at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Imaging;
using Imaging.Model.Analysis;
using Imaging.Model.Images;
using Imaging.Model.Regions;
using Imaging.Serialization.Imaging30;
using Xunit;

namespace Camera.Tests
{
    public unsafe class TimingTests
    {
        static int Field(void* a, int offset)
        {
            return *(int*)((byte*)a + offset);
        }

        [Fact]
        public void TimingTableRecordsWaitsAndIsDestroyed()
        {
            Helpers.OpenMovie(2, 3);
            var timing = default(Timing);
            Module1.ConstructTiming(&timing);
            // With a movie of 2 sequences of 3 images, the first three fields are 2, 3 and 2, and
            // offset 24 is set to a non-zero value.
            Assert.Equal(new[] { 2, 3, 2 }, new[] { Field(&timing, 0), Field(&timing, 4), Field(&timing, 8) });
            Assert.NotEqual(0, Field(&timing, 24));

            Module1.DestroyTiming(&timing);
            Module1.InitTiming(&timing);
            Module1.ResetTiming(&timing, 4);
            // After InitTiming, ResetTiming with 4 leaves 0, 4 and 500 in the first three fields.
            Assert.Equal(new[] { 0, 4, 500 }, new[] { Field(&timing, 0), Field(&timing, 4), Field(&timing, 8) });
            Module1.Sleep(30);
            Module1.RestartTiming(&timing, 0, 1);
            // The time recorded for sequence 0, image 1 is at least the 30 ms slept before the
            // restart.
            Assert.InRange(Module1.GetTimestamp(&timing, 0, 1), 30, 1000);
            Assert.Equal(1, Field(&timing, 0));

            Module1.SetTimestamp(&timing, 1, 2, 60);
            Module1.RestartTiming(&timing);
            uint start = Module1.GetTickCount();
            // Waiting for the 60 ms stamp of sequence 1, image 2 blocks from the argument-free
            // restart until then. The return value is how late the wait ended, and the bounds
            // allow for timer granularity.
            uint late = Module1.WaitForTimestamp(&timing, 1, 2);
            Assert.InRange(Module1.GetTickCount() - start, 55u, 1000u);
            Assert.InRange(late, 0u, 100u);

            Module1.DestroyTiming(&timing);
            // Destroying zeroes these fields, so a second destroy or init starts from empty.
            Assert.Equal(new[] { 0, 0, 0, 0, 0 }, new[] {
                Field(&timing, 0), Field(&timing, 8), Field(&timing, 12), Field(&timing, 16), Field(&timing, 24) });
        }

        [Fact]
        public void ARecordingIsSavedAndLoadedBack()
        {
            var timing = default(Timing);
            Module1.ConstructTiming(&timing);
            Module1.ResetTiming(&timing, 2);
            Module1.SetTimestamp(&timing, 0, 1, 40);
            Module1.SetTimestamp(&timing, 1, 0, 80);
            string file = Path.Combine(Helpers.NewFolder(), "timing.xml");
            // SaveTiming writes the XML that Timing30 loads. ResetTiming with 2 gives the two
            // sequences that come back.
            Module1.SaveTiming(&timing, Helpers.Ansi(file));
            Module1.DestroyTiming(&timing);

            Timing30 loaded = Timing30.Support.Load(file);
            Assert.Equal(2, loaded.Sequences.Length);
            Assert.Equal(40, loaded.GetTimestamp(0, 1));
            Assert.Equal(80, loaded.GetTimestamp(1, 0));
        }

        /// <summary>
        /// Builds an enabled mean analysis of a single image over the given regions.
        /// </summary>
        static AnalysisContext Context(int image, params IRegionOfInterest[] regions)
        {
            var settings = new AnalysisSettings("Image " + image);
            settings.Function = new MeanFunction();
            settings.Arguments = new[] { 0 };
            settings.Compositor = new SingleImageCompositor(image);
            settings.Enabled = true;
            return settings.CreateAnalysisContext(regions);
        }

        static SampleEventArgs.Sample[] Samples(SampleEventArgsIntern* e)
        {
            // Offset 16 holds the sample count and offset 20 the pointer to the samples.
            var samples = new SampleEventArgs.Sample[Field(e, 16)];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = ((SampleEventArgs.Sample*)Field(e, 20))[i];
            return samples;
        }

        [Fact]
        public void SampleDataHoldTimestampNumberAndOneSampleARegion()
        {
            PlaybackRecordSupport.AnalysisContexts = null;
            // Starting analysis with no contexts throws.
            Assert.Throws<InvalidOperationException>(() => PlaybackRecordSupport.BeginAnalyis());

            Helpers.OpenMovie(2, 3);
            var contexts = new List<AnalysisContext> {
                Context(1, new RectangularRegion(new Rectangle(0, 0, 3, 1)), new RectangularRegion(new Rectangle(4, 0, 3, 1))),
                Context(2, new RectangularRegion(new Rectangle(0, 0, 7, 1))) };
            PlaybackRecordSupport.AnalysisContexts = contexts;
            PlaybackRecordSupport.BeginAnalyis();
            var timing = default(Timing);
            Module1.ConstructTiming(&timing);
            Module1.SetTimestamp(&timing, 1, 1, 120);
            var e = default(SampleEventArgsIntern);
            Module1.ConstructSampleEventArgs(&e);

            *(int*)&e = 1;
            *(int*)((byte*)&e + 4) = 1;
            // With sequence 1 and image 1 in the first two fields, the timestamp 120 lands at
            // offset 8. The count at offset 16 is 2, and offset 24 holds 3, the number of regions
            // across all contexts.
            Module1.FillTimingInformation(&timing, &e);
            Assert.Equal(new[] { 120, 4, 2, 3 }, new[] { Field(&e, 8), Field(&e, 12), Field(&e, 16), Field(&e, 24) });
            SampleEventArgs.Sample[] samples = Samples(&e);
            // Only contexts for the event's image give samples. Index numbers regions across all
            // contexts in order, so the image-2 region is index 2.
            Assert.Equal(new[] { 0, 1 }, new[] { samples[0].Index, samples[1].Index });
            Assert.Equal(new[] { 41.5, 45.5 }, new[] { samples[0].Value, samples[1].Value });

            *(int*)((byte*)&e + 4) = 2;
            Module1.FillTimingInformation(&timing, &e);
            samples = Samples(&e);
            Assert.Single(samples);
            Assert.Equal(2, samples[0].Index);
            Assert.Equal(63.5, samples[0].Value);

            // A context added to the same list is used by the next fill without calling
            // BeginAnalyis again, and offset 24 grows to 4.
            contexts.Add(Context(2, new CircularRegion(new Point(3, 2), 2)));
            Module1.FillTimingInformation(&timing, &e);
            Assert.Equal(4, Field(&e, 24));
            Assert.Equal(new[] { 2, 3 }, Array.ConvertAll(Samples(&e), sample => sample.Index));

            Module1.DestroySampleEventArgs(&e);
            // Destroying sets the first two fields back to -1 and zeroes the count, the pointer
            // and offset 24.
            Assert.Equal(new[] { -1, -1, 0, 0, 0 }, new[] { Field(&e, 0), Field(&e, 12), Field(&e, 16), Field(&e, 20), Field(&e, 24) });
            Module1.DestroyTiming(&timing);
            // The static contexts are cleared so later tests start without any.
            PlaybackRecordSupport.AnalysisContexts = null;
        }
    }
}

/*
 * Checks analysis settings and the filters that wrap analysers. It covers which property
 * assignments raise PropertyChanged and which refuse null, the Details text, and how
 * CreateAnalysisContext stacks BaselineFilter and PrecisionFilter around the function's analyser.
 * It also checks the values those filters and AnalysisContext.GetResults produce. Sequence ignores
 * pixels and hands back preset results, and the last test reads a movie written by
 * Helpers.OpenMovie.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Imaging.Model.Analysis;
using Imaging.Model.Images;
using Imaging.Model.Regions;
using Xunit;

namespace Camera.Tests
{
    public class AnalysisTests
    {
        // Gives the results it is handed, one a step.
        class Sequence : AbstractAnalyser
        {
            /// <summary>
            /// Each read of Result dequeues one value, so reading more results than were given
            /// throws InvalidOperationException.
            /// </summary>
            private readonly Queue<double> results;

            public Sequence(params double[] results)
            {
                this.results = new Queue<double>(results);
            }

            public override void PushPixel(int pixel)
            {
            }

            public override double Result { get { return results.Dequeue(); } }
        }

        static AnalysisSettings Settings()
        {
            // Disabled by default: CreateAnalysisContext refuses these settings until Enabled is
            // set.
            var settings = new AnalysisSettings("Mean");
            settings.Function = new MeanFunction();
            settings.Arguments = new[] { 50 };
            settings.Compositor = new SingleImageCompositor(2);
            return settings;
        }

        [Fact]
        public void SettingsRaisePropertyChangedOnlyOnChangeAndRefuseNull()
        {
            var settings = Settings();
            var changes = new List<string>();
            settings.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            // Assigning an equal value raises nothing, so the first Name, the second Enabled, the
            // second Compositor and the same Function add no entry to the list.
            settings.Name = "Mean";
            settings.Name = "Average";
            settings.Enabled = true;
            settings.Enabled = true;
            settings.BaselineSampleCount = 5;
            settings.NormalizeValues = true;
            var compositor = new AnyImageCompositor();
            settings.Compositor = compositor;
            settings.Compositor = compositor;
            settings.Function = settings.Function;
            settings.Arguments = new[] { 10 };
            Assert.Equal(new[] { "Name", "Enabled", "BaselineSampleCount", "NormalizeValues", "Compositor", "Arguments" }, changes);

            Assert.Throws<ArgumentNullException>(() => settings.Name = null);
            Assert.Throws<ArgumentNullException>(() => settings.Compositor = null);
            Assert.Throws<ArgumentNullException>(() => settings.Function = null);
            Assert.Throws<ArgumentNullException>(() => settings.Arguments = null);
            // Details still starts with Mean after Name became Average, so its first word comes
            // from the function, followed by the argument as a percentage and the compositor's
            // caption.
            Assert.Equal("Mean: 10 Percent on Any Image", settings.Details);
        }

        [Fact]
        public void DetailsNameFunctionArgumentsAndCompositor()
        {
            Assert.Equal("Mean: 50 Percent on Image 2", Settings().Details);
        }

        [Fact]
        public void CreateAnalysisContextWrapsOneAnalyserARegion()
        {
            var settings = Settings();
            var regions = new List<IRegionOfInterest> {
                new RectangularRegion(new Rectangle(0, 0, 2, 2)), new CircularRegion(new Point(4, 4), 2) };
            Assert.Throws<InvalidOperationException>(() => settings.CreateAnalysisContext(regions));

            settings.Enabled = true;
            AnalysisContext context = settings.CreateAnalysisContext(regions);
            Assert.Equal("Mean", context.SettingsName);
            Assert.Equal(regions, context.Regions);
            Assert.All(context.Analysers, analyser => Assert.IsType<MeanFunction.Mean>(analyser));

            settings.NormalizeValues = true;
            settings.BaselineSampleCount = 3;
            // Precision is static, so the finally restores it for the tests that follow.
            AnalysisSettings.Precision = 2;
            try
            {
                context = settings.CreateAnalysisContext(regions);
                // With a precision set, the outermost analyser is the PrecisionFilter. At
                // FullPrecision, Create returns the analyser bare and BaselineFilter is outermost.
                Assert.All(context.Analysers, analyser => Assert.IsType<PrecisionFilter>(analyser));
            }
            finally
            {
                AnalysisSettings.Precision = PrecisionFilter.FullPrecision;
            }
            context = settings.CreateAnalysisContext(regions);
            Assert.All(context.Analysers, analyser => Assert.IsType<BaselineFilter>(analyser));
        }

        [Fact]
        public void BaselineFilterDividesByTheMeanOfTheFirstSteps()
        {
            // With two baseline steps, the divisor is the mean of the values seen so far until two
            // have been seen: 2/2 = 1, 4/3, then 6/3 = 2, 9/3 = 3 and 0/3 = 0.
            var filter = new BaselineFilter(new Sequence(2, 4, 6, 9, 0), 2);
            Assert.Equal(1.0, filter.Result);
            Assert.Equal(4.0 / 3, filter.Result);
            Assert.Equal(2.0, filter.Result);
            Assert.Equal(3.0, filter.Result);
            Assert.Equal(0.0, filter.Result);
            // A first value of 0 divides by a zero baseline and must give positive infinity, not
            // NaN.
            Assert.Equal(double.PositiveInfinity, new BaselineFilter(new Sequence(0), 2).Result);
        }

        [Fact]
        public void PrecisionFilterRoundsToItsDigits()
        {
            // Math.PI rounds to 3, 3.14 and 3.14159 at 0, 2 and 5 digits.
            Assert.Equal(3.0, PrecisionFilter.Create(new Sequence(Math.PI), 0).Result);
            Assert.Equal(3.14, PrecisionFilter.Create(new Sequence(Math.PI), 2).Result);
            Assert.Equal(3.14159, PrecisionFilter.Create(new Sequence(Math.PI), 5).Result);
            var bare = new Sequence(Math.PI);
            Assert.Same(bare, PrecisionFilter.Create(bare, PrecisionFilter.FullPrecision));
        }

        [Fact]
        public void PrecisionOutsideZeroToFiveIsRefused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => AnalysisSettings.Precision = 6);
            Assert.Throws<ArgumentOutOfRangeException>(() => AnalysisSettings.Precision = -3);
            Assert.Throws<ArgumentOutOfRangeException>(() => PrecisionFilter.Create(new Sequence(1), -3));
            // The refused assignments leave Precision at FullPrecision.
            Assert.Equal(PrecisionFilter.FullPrecision, AnalysisSettings.Precision);
        }

        [Fact]
        public void GetResultsGivesOneResultARegionOfTheCompositorsImages()
        {
            Helpers.OpenMovie(1, 3);
            var settings = Settings();
            settings.Enabled = true;
            // Both ends are included, so the first rectangle covers x 0 to 3 and the second x 4 to
            // 7. Values don't depend on y, so the means are (30 + 33) / 2 = 31.5 and (34 + 37) / 2
            // = 35.5.
            var regions = new RegionOfInterestCollection {
                new RectangularRegion(new Rectangle(0, 0, 3, 2)), new RectangularRegion(new Rectangle(4, 1, 3, 2)) };
            AnalysisContext context = settings.CreateAnalysisContext(regions);

            // The compositor uses image 2 only, so image 1 gives no results.
            Assert.Null(context.GetResults(0, 1));
            // image 2 of sequence 0 holds 30 + x; a stripe reads its pixels from left to right, both included
            Assert.Equal(new[] { 31.5, 35.5 }, context.GetResults(0, 2));
        }
    }
}

/*
 * Checks the region-of-interest model: rasterising rectangles, circles and freehand polygons, hit
 * testing, moving, change notifications, assigned settings and drawing. It also covers the
 * collection that numbers regions and orders them for drawing and hit testing. Cover builds a 16 x
 * 16 8-bit pixmap through Module1 and lets a region push each covered pixel into a counting
 * analyser. Changes records property names in the order PropertyChanged raises them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Imaging.Model.Analysis;
using Imaging.Model.Images;
using Imaging.Model.Regions;
using Xunit;

namespace Camera.Tests
{
    public unsafe class RegionTests
    {
        // Counts the pixels that a region covers and sums their values.
        class CountingAnalyser : AbstractAnalyser
        {
            public int Count;
            public int Sum;

            public override void PushPixel(int pixel)
            {
                Count++;
                Sum += pixel;
            }

            /// <summary>
            /// The result is the number of covered pixels; the sum is kept only for inspection.
            /// </summary>
            public override double Result { get { return Count; } }
        }

        // What a region covers of a 16 x 16 8-bit bitmap whose pixel (x, y) is x.
        static CountingAnalyser Cover(IRegionOfInterest region)
        {
            var bitmap = default(Data.Bitmap);
            // Pixmap must succeed before GetLine can hand out row pointers. Every row holds its
            // column index, so Sum adds up the x of each covered pixel.
            Assert.Equal(1, Module1.Pixmap(&bitmap, 16, 16, 8));
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    ((byte*)Module1.GetLine(&bitmap, y))[x] = (byte)x;
            var analyser = new CountingAnalyser();
            region.GetAnalysisResult(analyser, new BytePixelEnumerator(bitmap));
            return analyser;
        }

        static List<string> Changes(INotifyPropertyChanged source)
        {
            var names = new List<string>();
            // The list keeps growing as events arrive, so assertions see every change since
            // subscribing.
            source.PropertyChanged += (sender, e) => names.Add(e.PropertyName);
            return names;
        }

        [Fact]
        public void RectangularRegionRasterisesContainsAndMoves()
        {
            var region = new RectangularRegion(new Rectangle(2, 3, 4, 5));
            Assert.True(region.IsValid);
            Assert.True(region.Contains(new Point(4, 5)));
            Assert.False(region.Contains(new Point(10, 5)));
            // The 4 x 5 rectangle covers 25 pixels when rasterised, not the 20 of width times
            // height.
            Assert.Equal(25, Cover(region).Count);

            var changes = Changes(region);
            // Offset shifts the bounds by the point's x and y and raises PropertyChanged for
            // Bounds only.
            region.Offset(new Point(5, 1));
            Assert.Equal(new Rectangle(7, 4, 4, 5), region.Bounds);
            Assert.True(region.Contains(new Point(9, 8)));
            Assert.False(region.Contains(new Point(4, 5)));
            Assert.Equal(new[] { "Bounds" }, changes);

            // Name shows Index plus one, so index 2 gives "ROI 3". Setting Index raises Index and
            // then Name.
            Assert.Equal("ROI 0", region.Name);
            region.Index = 2;
            Assert.Equal("ROI 3", region.Name);
            Assert.Equal(new[] { "Bounds", "Index", "Name" }, changes);
        }

        [Fact]
        public void CircularRegionRasterisesContainsAndMoves()
        {
            var region = new CircularRegion(new Point(8, 8), 3);
            Assert.True(region.IsValid);
            // (10, 10) lies about 2.8 from the centre, inside radius 3. (11, 11) lies about 4.2
            // away, outside.
            Assert.True(region.Contains(new Point(8, 5)) && region.Contains(new Point(10, 10)));
            Assert.False(region.Contains(new Point(11, 11)));
            Assert.True(Cover(region).Count > 20);
            // A circle centred at x 17 lies mostly past the 16-pixel-wide bitmap. Only 8 of its
            // pixels are counted, so rasterising stays within the image.
            Assert.Equal(8, Cover(new CircularRegion(new Point(17, 8), 3)).Count);

            var changes = Changes(region);
            region.Offset(new Point(-2, 0));
            Assert.Equal(new Point(6, 8), region.Center);
            Assert.True(region.Contains(new Point(3, 8)));
            Assert.Equal(new[] { "Center" }, changes);

            // A radius of 1 is refused when the region is built.
            Assert.Throws<ArgumentOutOfRangeException>(() => new CircularRegion(new Point(8, 8), 1));
        }

        [Fact]
        public void FreehandRegionRasterisesAConcavePolygon()
        {
            // A "U": the notch between x 3 and 6 from y 3 down is outside.
            var region = new FreehandRegion(new[] {
                new Point(0, 0), new Point(9, 0), new Point(9, 9), new Point(6, 9),
                new Point(6, 3), new Point(3, 3), new Point(3, 9), new Point(0, 9) });
            Assert.True(region.IsValid);
            Assert.True(region.Contains(new Point(1, 7)) && region.Contains(new Point(8, 7)) && region.Contains(new Point(5, 1)));
            // (5, 6) lies inside the bounding box but in the notch, so it is outside the region.
            Assert.False(region.Contains(new Point(5, 6)));
            CountingAnalyser cover = Cover(region);
            Assert.True(cover.Count > 0);

            var changes = Changes(region);
            // Offset moves every vertex by the point and raises only Vertices. The count is
            // unchanged because the moved shape still lies within the bitmap.
            region.Offset(new Point(1, 1));
            Assert.Equal(new Point(1, 1), region.Vertices[0]);
            Assert.False(region.Contains(new Point(6, 7)));
            Assert.True(region.Contains(new Point(2, 8)));
            Assert.Equal(new[] { "Vertices" }, changes);
            Assert.Equal(cover.Count, Cover(region).Count);

            // Assigning the vertex list to itself keeps all 8 vertices and the same coverage.
            region.Vertices = region.Vertices;
            Assert.Equal(8, region.Vertices.Count);
            Assert.Equal(cover.Count, Cover(region).Count);
        }

        [Fact]
        public void FreehandRegionRefusesTooFewOrRepeatedVertices()
        {
            Assert.Throws<ArgumentNullException>(() => new FreehandRegion(null));
            Assert.Throws<ArgumentOutOfRangeException>(() => new FreehandRegion(new[] { new Point(1, 1) }));
            // Assert.Throws wants the exact type, so a repeated vertex raises ArgumentException
            // itself, not a subclass.
            Assert.Throws<ArgumentException>(() => new FreehandRegion(new[] { new Point(1, 1), new Point(1, 1), new Point(4, 4) }));
        }

        [Fact]
        public void SettingsAreAssignedRemovedAndToggled()
        {
            var region = new RectangularRegion(new Rectangle(0, 0, 3, 3));
            int changes = 0;
            region.AssignedSettingsChanged += (sender, e) => changes++;
            // Adding a name already assigned is ignored and raises no event; order of first
            // addition is kept. The 5 changes are the two adds, two toggles and one removal.
            region.AddSettings("Mean");
            region.AddSettings("Mean");
            region.AddSettings("Max");
            Assert.Equal(new[] { "Mean", "Max" }, region.AssignedSettings);
            region.ToggleSettings("Mean");
            region.ToggleSettings("Min");
            region.RemoveSettings("Max");
            Assert.Equal(new[] { "Min" }, region.AssignedSettings);
            Assert.Equal(5, changes);
            // The setter replaces the whole list, and assigning the list to itself keeps it.
            region.AssignedSettings = new[] { "A", "B" };
            region.AssignedSettings = region.AssignedSettings;
            Assert.Equal(new[] { "A", "B" }, region.AssignedSettings);

            Assert.Throws<ArgumentNullException>(() => region.AddSettings(null));
            Assert.Throws<ArgumentNullException>(() => region.RemoveSettings(null));
            Assert.Throws<ArgumentNullException>(() => region.ToggleSettings(null));
        }

        [Fact]
        public void DrawPaintsShapeLabelAndFlagsAndKeepsTheLabelOnTheCanvas()
        {
            using (var canvas = new Bitmap(100, 40))
            using (var graphics = Graphics.FromImage(canvas))
            {
                graphics.Clear(Color.Black);
                var left = new RectangularRegion(new Rectangle(10, 10, 20, 10));
                var right = new RectangularRegion(new Rectangle(70, 10, 20, 10));
                left.Index = 0;
                right.Index = 1;
                // Only entry [0, 1] has a brush, and the red search covers x below 70, the left
                // part of the canvas.
                var flags = new SolidBrush[1, 2];
                flags[0, 1] = new SolidBrush(Color.Red);

                left.Draw(graphics, new SizeF(1, 1), flags);
                right.Draw(graphics, new SizeF(1, 1), flags);

                // After Draw, Contains also counts the label. The left region's label lies to its
                // right at x 36. The right region's label lies to its left at x 64, keeping it
                // within the 100-pixel canvas.
                Assert.Equal(Color.White.ToArgb(), canvas.GetPixel(10, 15).ToArgb());
                Assert.Equal(Color.White.ToArgb(), canvas.GetPixel(90, 15).ToArgb());
                Assert.True(left.Contains(new Point(36, 14)));
                Assert.False(left.Contains(new Point(6, 14)));
                Assert.True(right.Contains(new Point(64, 14)));
                Assert.False(right.Contains(new Point(95, 14)));

                bool red = false;
                for (int x = 0; x < 70; x++)
                    for (int y = 0; y < 40; y++)
                        red |= canvas.GetPixel(x, y).ToArgb() == Color.Red.ToArgb();
                Assert.True(red);
            }
        }

        [Fact]
        public void CollectionNumbersRenumbersAndRefusesRegions()
        {
            var collection = new RegionOfInterestCollection();
            var a = new RectangularRegion(new Rectangle(0, 0, 10, 10));
            var b = new RectangularRegion(new Rectangle(5, 5, 10, 10));
            var c = new CircularRegion(new Point(20, 20), 3);
            collection.Add(a);
            collection.Add(b);
            collection.Add(c);
            // Add gives each region its position in the collection as Index.
            Assert.Equal(new[] { 0, 1, 2 }, new[] { a.Index, b.Index, c.Index });

            collection.Remove(b);
            // Removing a region sets its Index to -1 and moves later regions down by one.
            Assert.Equal(new[] { 0, -1, 1 }, new[] { a.Index, b.Index, c.Index });
            Assert.Equal(new IRegionOfInterest[] { a, c }, collection.DrawingOrder);

            // A region already in this or another collection is refused by both Add and the
            // indexer. b was removed here but then added to other.
            Assert.Throws<ArgumentException>(() => collection.Add(a));
            var other = new RegionOfInterestCollection();
            other.Add(b);
            Assert.Throws<ArgumentException>(() => collection.Add(b));
            Assert.Throws<ArgumentException>(() => collection[0] = b);

            var d = new RectangularRegion(new Rectangle(1, 1, 4, 4));
            collection[0] = d;
            // Replacing through the indexer sets the old region to -1 and gives the new one that
            // slot's index.
            Assert.Equal(new[] { -1, 0 }, new[] { a.Index, d.Index });

            collection.Clear();
            // Clear sets every former member to -1 and empties the drawing order.
            Assert.Equal(new[] { -1, -1 }, new[] { d.Index, c.Index });
            Assert.Empty(collection.DrawingOrder);
        }

        [Fact]
        public void CollectionFindsTheTopmostRegionAndHighlightingBringsItUp()
        {
            var collection = new RegionOfInterestCollection();
            var a = new RectangularRegion(new Rectangle(0, 0, 10, 10));
            var b = new RectangularRegion(new Rectangle(5, 5, 10, 10));
            collection.Add(a);
            collection.Add(b);
            // Where regions overlap, FindByPoint returns the one drawn last, here b. A point in no
            // region gives null.
            Assert.Same(b, collection.FindByPoint(new Point(7, 7)));
            Assert.Same(a, collection.FindByPoint(new Point(2, 2)));
            Assert.Null(collection.FindByPoint(new Point(30, 30)));

            // Highlighting moves a region to the end of DrawingOrder, which also makes it the one
            // FindByPoint picks.
            a.Highlighted = true;
            Assert.Equal(new IRegionOfInterest[] { b, a }, collection.DrawingOrder);
            Assert.Same(a, collection.FindByPoint(new Point(7, 7)));
        }
    }
}

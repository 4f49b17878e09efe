/*
 * Round-trips the Imaging30 palette and timing types through their Support.Save and Load XML
 * helpers in a fresh folder. It also checks that Load reads a palette in one other namespace and
 * refuses an unknown one.
 */
using System;
using System.Drawing;
using System.IO;
using Imaging.Serialization.Imaging30;
using Xunit;

namespace Camera.Tests
{
    public class SerializationTests
    {
        [Fact]
        public void PaletteIsSavedAndLoadedBack()
        {
            var palette = new Palette30("Fire", 3);
            // A new palette's colours start black. op_Subscript is the indexer called by name, and
            // it is also the target of the assignment that follows.
            Assert.Equal(Color.Black.ToArgb(), palette.op_Subscript(2).ToArgb());
            palette.op_Subscript(1) = Color.FromArgb(255, 128, 0);
            string file = Path.Combine(Helpers.NewFolder(), "fire.xml");
            Palette30.Support.Save(file, palette);

            // The name, colour count and both set and default colours survive the save and load.
            Palette30 loaded = Palette30.Support.Load(file);
            Assert.Equal("Fire", loaded.Name);
            Assert.Equal(3, loaded.ColorCount);
            Assert.Equal(Color.FromArgb(255, 128, 0).ToArgb(), loaded.op_Subscript(1).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), loaded.op_Subscript(2).ToArgb());
        }

        [Fact]
        public void TimingIsSavedAndLoadedBack()
        {
            var timing = new Timing30(2, 3);
            for (int s = 0; s < 2; s++)
                for (int i = 0; i < 3; i++)
                    timing.SetTimestamp(s, i, s * 1000 + i * 40);
            string file = Path.Combine(Helpers.NewFolder(), "timing.xml");
            Timing30.Support.Save(file, timing);

            Timing30 loaded = Timing30.Support.Load(file);
            Assert.Equal(2, loaded.Sequences.Length);
            Assert.Equal(1080, loaded.GetTimestamp(1, 2));
        }

        [Fact]
        public void LegacyNamespaceLoadsAndAnyOtherIsRefused()
        {
            string folder = Helpers.NewFolder();
            string legacy = Path.Combine(folder, "legacy.xml"), other = Path.Combine(folder, "other.xml");
            System.IO.File.WriteAllText(legacy,
                "<?xml version=\"1.0\"?><palette xmlns=\"http://legacy.example/ICE32.net/palette/1.0/\">" +
                "<name>Old</name><color red=\"1\" green=\"2\" blue=\"3\" /></palette>");
            // In the older namespace, the palette's name and its color element's red, green and
            // blue attributes load as the first colour.
            Palette30 loaded = Palette30.Support.Load(legacy);
            Assert.Equal("Old", loaded.Name);
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), loaded.op_Subscript(0).ToArgb());

            System.IO.File.WriteAllText(other,
                "<?xml version=\"1.0\"?><palette xmlns=\"http://other.example/palette/\"><name>X</name></palette>");
            // A palette in any other namespace makes Load throw instead of returning an empty
            // palette.
            Assert.Throws<InvalidOperationException>(() => Palette30.Support.Load(other));
        }
    }
}

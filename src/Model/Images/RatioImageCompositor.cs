/*
 * Combines two images of a sequence, each paired with a ratio value, into one ratio image.
 * Rendering and pixel enumeration pass the stored image numbers and ratios on, and do not use the
 * image argument they receive. The caption names both images, and the compositor claims only the
 * later of the two image numbers.
 */
using System;
using System.Runtime.InteropServices;

using TIDA.Serialization.Xml;

namespace Imaging.Model.Images
{
    public class RatioImageCompositor : AbstractCompositor
    {
        private readonly Int32 image1;
        private readonly Int32 ratio1;
        private readonly Int32 image2;
        private readonly Int32 ratio2;

        private readonly Int32 trigger;

        public RatioImageCompositor(Int32 image1, Int32 ratio1, Int32 image2, Int32 ratio2)
        {
            this.image1 = image1;
            this.ratio1 = ratio1;
            this.image2 = image2;
            this.ratio2 = ratio2;
            // The larger image number; for example, images 3 and 5 give 5, so ContainsImage(5) is
            // true and ContainsImage(3) is false.
            this.trigger = Math.Max(image1, image2);
        }

        public Int32 Image1
        {
            get { return image1; }
        }

        public Int32 Ratio1
        {
            get { return ratio1; }
        }

        public Int32 Image2
        {
            get { return image2; }
        }

        public Int32 Ratio2
        {
            get { return ratio2; }
        }

        public override void RenderImage(Int32 sequence, Int32 image)
        {
            // A zero result is treated as failure and raised as a CameraException.
            if(0 == Module1.RenderRatioImage(sequence, image1, ratio1, image2, ratio2))
                throw new CameraException();
        }

        public override IPixelEnumerator CreatePixelEnumerator(Int32 sequence, Int32 image)
        {
            return CreateRatioPixelEnumerator(sequence, image1, ratio1, image2, ratio2);
        }

        public override String Caption
        {
            get
            {
                return String.Format("Ratio of {0}/{1}", image1, image2);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool ContainsImage(Int32 image)
        {
            return (this.trigger == image);
        }
    }
}

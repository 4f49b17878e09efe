/*
 * Compositor for one fixed image number: the caption and ContainsImage use the stored number,
 * while rendering and pixel enumeration use the sequence and image passed in.
 */
using System;
using System.Runtime.InteropServices;

using TIDA.Serialization.Xml;

namespace Imaging.Model.Images
{
    public class SingleImageCompositor
        : AbstractCompositor
    {
        private readonly Int32 image;

        public SingleImageCompositor(Int32 image)
        {
            this.image = image;
        }

        public Int32 Image
        {
            get { return image; }
        }

        public override unsafe void RenderImage(Int32 sequence, Int32 image)
        {
            // The image parameter hides the field here, so the name is built from the arguments; a
            // zero result from the read becomes a CameraException.
            if (0 == Module1.ReadSequenceFromBitmapFile(Module1.GetImageName(sequence, image)))
                throw new CameraException();
        }

        public override IPixelEnumerator CreatePixelEnumerator(Int32 sequence, Int32 image)
        {
            return CreateSimplePixelEnumerator(sequence, image);
        }

        public override String Caption
        {
            get
            {
                return String.Format("Image {0}", image);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool ContainsImage(Int32 image)
        {
            // this.image is the stored field, which is compared with the parameter.
            return (this.image == image);
        }
    }
}

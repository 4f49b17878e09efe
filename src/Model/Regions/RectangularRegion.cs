/*
 * Region of interest shaped as an axis-aligned rectangle. Its coverage is kept as one stripe set
 * per row, each holding a single stripe across the rectangle's full width.
 */
using System;
using System.Drawing;

using TIDA.Serialization.Xml;

namespace Imaging.Model.Regions
{
    public class RectangularRegion
        : AbstractRegion
    {
        private Rectangle bounds;

        public RectangularRegion(Rectangle bounds)
        {
            this.bounds = bounds;
            ResetStripeSets();
        }

        public Rectangle Bounds
        {
            get { return bounds; }
            set
            {
                // Assigning equal bounds skips both the stripe rebuild and the notification.
                if (value != bounds)
                {
                    bounds = value;
                    ResetStripeSets();
                    OnPropertyChanged("Bounds");
                }
            }
        }

        public override void Offset(Point p)
        {
            base.Offset(p);

            bounds.Offset(p);

            OnPropertyChanged("Bounds");
        }

        protected void ResetStripeSets()
        {
            // Example: Left 10, Top 20, Width 5 and Height 3 give three sets for rows 20, 21 and
            // 22, each stripe running from 10 to Right 15; a zero height gives an empty array.
            StripeSet[] value = new StripeSet[bounds.Height];

            for (Int32 i = 0, y = bounds.Top; i < bounds.Height; i++, y++)
            {
                Stripe stripe = new Stripe(bounds.Left, bounds.Right, y);

                value[i] = new StripeSet();
                value[i].Add(stripe);
            }

            ResetStripeSets(value);
        }

        protected override PointF GetLeftLabelPosition(SizeF size, SizeF scale)
        {
            // The label's own width is subtracted, so the left label ends 4 units before the
            // scaled left edge; it aligns with the scaled top.
            return new PointF(scale.Width * bounds.Left - size.Width - 4, scale.Height * bounds.Top);
        }

        protected override PointF GetRightLabelPosition(SizeF size, SizeF scale)
        {
            return new PointF(scale.Width * bounds.Right + 4, scale.Height * bounds.Top);
        }
    }
}

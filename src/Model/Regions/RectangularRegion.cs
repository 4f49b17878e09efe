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
            Single y = bounds.Top;
            Single temp;
            Single x = bounds.Left;
            temp = scale.Width * x;
            return new PointF(temp - size.Width - 4, scale.Height * y);
        }

        protected override PointF GetRightLabelPosition(SizeF size, SizeF scale)
        {
            Single y = bounds.Top;
            Single temp;
            temp = bounds.Right;
            return new PointF(scale.Width * temp + 4, scale.Height * y);
        }
    }
}

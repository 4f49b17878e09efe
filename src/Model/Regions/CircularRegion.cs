/*
 * A circle given by center and radius is rasterized into one StripeSet per row, from center.Y -
 * radius down to center.Y + radius. The constructor and each change of Center or Radius rebuild
 * all rows. Offset shifts the center and calls base.Offset without rebuilding rows here.
 */
using System;
using System.Drawing;

namespace Imaging.Model.Regions
{
	// Bresenham's algorithm for rasterizing a circle

	public class CircularRegion
		: AbstractRegion
	{
		public CircularRegion(Point center, int radius)
		{
			this.center = center;
			this.radius = radius;
			ResetStripeSets();
		}

		public Point Center
		{
			get { return center; }
			set
			{
				if (value != center)
				{
					center = value;
					ResetStripeSets();
					OnPropertyChanged("Center");
				}
			}
		}

		public int Radius
		{
			get { return radius; }
			set
			{
				if (value != radius)
				{
					radius = value;
					ResetStripeSets();
					OnPropertyChanged("Radius");
				}
			}
		}

		public override void Offset(Point p)
		{
			base.Offset(p);
			center.Offset(p);
			OnPropertyChanged("Center");
		}

		protected void ResetStripeSets()
		{
			int radius = this.radius; // local to speed up access
			// The radius must be at least 2. The constructor calls this too, so a radius of 0 or 1
			// is rejected there as well.
			if (radius <= 1)
				throw new ArgumentOutOfRangeException("radius");

			// There are 2 * radius + 1 rows. Index 0 is the top row, center.Y - radius.
			StripeSet[] rows = new StripeSet[radius * 2 + 1];
			for (int index = 0; index < rows.Length; ++index)
				rows[index] = new StripeSet();

			int x = 0;
			int y = radius;
			// d is the midpoint decision value, and p and q are its increments for a step right or
			// a step right and down. Example for radius 2: the visited points are (0,2), then
			// (1,2) with d 2, then (2,1), where the loop stops because y is no longer above x.
			int d = 1 - radius;
			int p = 3;
			int q = 5 - (radius << 1);
			InsertStripeSets(rows, x, y);
			while (y > x)
			{
				if (d < 0)
				{
					d += p;
					p += 2;
					q += 2;
					++x;
				}
				else
				{
					d += q;
					p += 2;
					q += 4;
					++x;
					--y;
				}

				InsertStripeSets(rows, x, y);
			}

			ResetStripeSets(rows);
		}

		protected void InsertStripeSets(StripeSet[] rows, int x, int y)
		{
			int radius = this.radius;
			if (x > radius)
				throw new ArgumentOutOfRangeException("x > radius");
			if (y > radius)
				throw new ArgumentOutOfRangeException("y > radius");

			// Each octant point adds four horizontal spans, mirrored above and below the center.
			// Rows center.Y ∓ y get half-width x and rows center.Y ∓ x get half-width y. Row index
			// is radius plus the offset from center.Y.
			rows[radius - y].Add(new Stripe(center.X - x, center.X + x, center.Y - y));
			rows[radius - x].Add(new Stripe(center.X - y, center.X + y, center.Y - x));

			rows[radius + x].Add(new Stripe(center.X - y, center.X + y, center.Y + x));
			rows[radius + y].Add(new Stripe(center.X - x, center.X + x, center.Y + y));
		}

		protected override PointF GetLeftLabelPosition(SizeF size, SizeF scale)
		{
			// The label sits 4 units left of the scaled leftmost point of the circle, with its
			// bottom on the center row.
			return new PointF(
				scale.Width * (center.X - radius) - size.Width - 4,
				scale.Height * center.Y - size.Height);
		}

		protected override PointF GetRightLabelPosition(SizeF size, SizeF scale)
		{
			return new PointF(
				scale.Width * (center.X + radius) + 4,
				scale.Height * center.Y - size.Height);
		}

		private Point center;
		private int radius;
	}
}

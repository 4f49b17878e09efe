/*
 * A region of interest stored as rows of horizontal pixel stripes. Each StripeSet holds the
 * stripes of one row, and consecutive sets cover consecutive rows starting at the first stripe's
 * Top. Subclasses build the sets and pass them to ResetStripeSets, which normalizes and checks
 * them. The same sets then drive hit testing, moving, outline drawing and feeding pixels to an
 * analyser. DrawLabel records the label rectangle in image coordinates for Contains. Names of
 * assigned settings live in a binding list whose changes are forwarded as AssignedSettingsChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;

using Imaging.Model.Analysis;
using Imaging.Model.Images;

namespace Imaging.Model.Regions
{
	public abstract partial class AbstractRegion : IRegionOfInterest
	{
		#region Static Fields --------------------------------------------------
		protected static readonly Pen ShapeBorder = new Pen(Color.White);

		protected static readonly Pen LabelBorder = new Pen(Color.White);

		protected static readonly Brush LabelBackground = new SolidBrush(Color.FromArgb(192, Color.Gray));

		protected static readonly Brush LabelForeground = new SolidBrush(Color.White);

		protected static readonly Brush ActiveLabelBackground = new SolidBrush(Color.FromArgb(224, Color.White));

		protected static readonly Brush ActiveLabelForeground = new SolidBrush(Color.Black);

		protected static readonly StringFormat LabelFormat = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip);

		protected static readonly Font LabelFont = new Font("Tahoma", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
		#endregion

		#region Static Constructor ---------------------------------------------
		static AbstractRegion ()
		{
			// The inset border keeps the label frame inside its rectangle, and the text is centred
			// both ways in the label box.
			LabelBorder.Alignment = PenAlignment.Inset;
			LabelFormat.Alignment = StringAlignment.Center;
			LabelFormat.LineAlignment = StringAlignment.Center;
		}
		#endregion

		#region Constructor[s] -------------------------------------------------

		protected AbstractRegion ()
		{
			// Every list change, including each Add made by the AssignedSettings setter, is
			// forwarded with the list itself as sender.
			settings.ListChanged += raise_AssignedSettingsChanged;
		}
		#endregion

		#region IRegionOfInterest Members --------------------------------------
		public virtual event ListChangedEventHandler AssignedSettingsChanged;

		public virtual event PropertyChangedEventHandler PropertyChanged;

		public virtual IList<string> AssignedSettings {
			get {return settings;}
			set {
				// Copying first keeps the setter working when value is this same list, which Clear
				// would otherwise empty before it is read.
				List<string> copy = new List<string>(value);
				settings.Clear();
				foreach (string s in copy)
					settings.Add(s);
			}
		}

		public virtual bool Highlighted {
			get {return highlighted;}
			set {
				if (value != highlighted) {
					highlighted = value;
					OnPropertyChanged("Highlighted");
				}
			}
		}

		public virtual bool IsValid { get {
			// Valid when there is at least one set, the first set holds a stripe, and set k holds
			// only stripes on row Top+k, ordered by Left. An empty later set passes.
			if (stripeSets.Count < 1)
				return false;
			if (stripeSets[0].Count < 1)
				return false;
			int row = stripeSets[0][0].Top;
			foreach (StripeSet set in stripeSets)
				if (!set.IsValid(row++))
					return false;
			return true;
		}}

		public virtual int Index {
			get {return index;}
			set {
				if (value != index) {
					index = value;
					// Clearing the cached name makes Name rebuild it from the new index.
					name = null;
					OnPropertyChanged("Index");
					OnPropertyChanged("Name");
				}
			}
		}

		public virtual string Name { get {
			if (null == name)
				name = string.Format("ROI {0}", index + 1);
			return name;
		}}

		public virtual int CompareTo (object obj)
		{
			// Orders by ascending Index; obj must be an IRegionOfInterest or the cast throws.
			return Index - ((IRegionOfInterest) obj).Index;
		}
		public virtual bool Contains (Point p)
		{
			// Label bounds are in image coordinates, as DrawLabel leaves them.
			if (boundsOfLabel.Contains(p))
				return true;
			int row = stripeSets[0][0].Top;
			// Turns the point's row into a set index. Example: with top row 10, p.Y 12 selects set
			// 2. Stripe ends are inclusive.
			p.Y -= row;
			if (p.Y >= 0 && p.Y < stripeSets.Count)
				foreach (Stripe stripe in stripeSets[p.Y])
					if (stripe.Left <= p.X && p.X <= stripe.Right)
						return true;
			return false;
		}
		public virtual void Offset (Point p)
		{
			// Moving every stripe by the same Y keeps set k on row Top+k, so IsValid still holds.
			boundsOfLabel.Offset(p);
			foreach (StripeSet set in stripeSets)
				foreach (Stripe stripe in set)
					stripe.Offset(p);
		}
		public virtual void Draw (Graphics graphics, SizeF scale, SolidBrush[,] flags)
		{
			DrawShape(graphics, scale);
			DrawLabel(graphics, scale, flags);
		}
		public virtual double GetAnalysisResult (IAnalyser analyser, IPixelEnumerator pixels)
		{
			// The analyser gets the enumerator's value range before any pixel. Each stripe is then
			// bound and read from Left through Right inclusive.
			analyser.NextImage(pixels.MinimumValue, pixels.MaximumValue);
			foreach (StripeSet set in stripeSets)
				foreach (Stripe stripe in set) {
					pixels.Bind(stripe.Top, stripe.Left, stripe.Right);
					while (pixels.MoveNext())
						analyser.PushPixel(pixels.Current);
				}
			return analyser.Result;
		}
		public virtual void AddSettings (string name)
		{
			if (null == name)
				throw new System.ArgumentNullException();
			if (!settings.Contains(name))
				settings.Add(name);
		}
		public virtual void RemoveSettings (string name)
		{
			if (null == name)
				throw new System.ArgumentNullException();
			settings.Remove(name);
		}

		public virtual void ToggleSettings (string name)
		{
			if (null == name)
				throw new System.ArgumentNullException();
			// Removes the name if present and appends it otherwise; either way the list raises a
			// change.
			int index = settings.IndexOf(name);
			if (index >= 0)
				settings.RemoveAt(index);
			else
				settings.Add(name);
		}
		#endregion

		#region Methods that Subclass will Override ----------------------------
		protected abstract PointF GetLeftLabelPosition (SizeF size, SizeF scale);

		protected abstract PointF GetRightLabelPosition (SizeF size, SizeF scale);
		#endregion

		#region Members --------------------------------------------------------
		/// <summary>
		/// The row covered by set 0, from which set k's row Top+k is counted.
		/// </summary>
		protected int TopMostRow { get {return stripeSets[0][0].Top;}}

		protected void ResetStripeSets (IList<StripeSet> stripeSets)
		{
			// Empty label bounds at -1,-1 make Contains ignore the label until the next DrawLabel.
			boundsOfLabel.X = -1;
			boundsOfLabel.Y = -1;
			boundsOfLabel.Size = Size.Empty;
			this.stripeSets.Clear();
			this.stripeSets.AddRange(stripeSets);
			// Sorting and merging must come first because IsValid requires stripes ordered by
			// Left; malformed input then fails the Trace.Assert.
			foreach (StripeSet set in this.stripeSets)
				set.Normalize();
			Trace.Assert(IsValid, "Stripe sets are malformed");
		}

		protected void DrawLabel (Graphics graphics, SizeF scale, SolidBrush[,] flags)
		{
			string label = string.Format("#{0}", Index + 1);
			SizeF size = graphics.MeasureString(label, LabelFont);
			PointF left = GetLeftLabelPosition(size, scale);
			PointF right = GetRightLabelPosition(size, scale);
			float canvasWidth = graphics.VisibleClipBounds.Width;
			// The left position is used when a label at the right position would run past the
			// visible width and right.X is at least 2; otherwise the right position is used.
			if (right.X >= canvasWidth - size.Width && right.X >= 2f)
				boundsOfLabel = new Rectangle(Point.Round(left), Size.Ceiling(size));
			else
				boundsOfLabel = new Rectangle(Point.Round(right), Size.Ceiling(size));

			// The background widens the text box by one pixel on each side, and the border reaches
			// one more pixel left and up around it.
			Rectangle background = boundsOfLabel, border = boundsOfLabel;
			background.X -= 1;
			background.Width += 2;
			border.X -= 2;
			border.Width += 3;
			border.Y -= 1;
			border.Height++;

			// flags is indexed [flag, region]; only the non-null brushes in this region's column
			// are counted.
			int i, count = 0, ni = flags.GetLength(0);
			for (i = 0; i < ni; ++i)
				if (null != flags[i, Index])
					count++;
			if (count > 0)
				border.Width += count * 4 + 1;
			
			graphics.DrawRectangle(LabelBorder, border);
			graphics.FillRectangle(highlighted ? ActiveLabelBackground : LabelBackground, background);
			graphics.DrawString(label, LabelFont, highlighted ? ActiveLabelForeground : LabelForeground, boundsOfLabel, LabelFormat);
			if (count > 0) {
				// A vertical separator at the background's right edge comes before the flag cells,
				// which are filled left to right.
				graphics.DrawLine(LabelBorder, background.X + background.Width, background.Y - 1, background.X + background.Width, background.Y + background.Height - 1);
				Rectangle r = background;
				r.X += background.Width + 1;
				r.Width = 4;
				for (i = 0, ni = flags.GetLength(0); i < ni; ++i)
					if (null != flags[i, Index]) {
						graphics.FillRectangle(flags[i, Index], r);
						r.X += 4;
					}
			}
			// Dividing by scale stores the border in the same coordinates as the stripes Contains
			// tests. With scale 2, a border at X 40 becomes 20.
			RectangleF origin = border;
			origin.X /= scale.Width;
			origin.Y /= scale.Height;
			origin.Width /= scale.Width;
			origin.Height /= scale.Height;
			boundsOfLabel = Rectangle.Round(origin);
		}

		protected void DrawShape (Graphics graphics, SizeF scale)
		{
			IEnumerator<StripeSet> setIter = stripeSets.GetEnumerator();
			// Keeps a window of the previous, current and next rows so each stripe's top and
			// bottom edges can be checked against its neighbouring rows.
			StripeSet prev = null, curr = setIter.MoveNext() ? setIter.Current : null, next = setIter.MoveNext() ? setIter.Current : null;
			if (null != curr) do {
				foreach (Stripe stripe in curr) {
					RectangleF shape = RectangleF.FromLTRB(
						scale.Width * stripe.Left,
						scale.Height * stripe.Top,
						scale.Width * stripe.Right,
						scale.Height * (stripe.Top + 1));
					// Vertical sides are always drawn; horizontal edges are drawn only where the
					// neighbouring row leaves a gap.
					graphics.DrawLine(ShapeBorder, shape.Left, shape.Top, shape.Left, shape.Bottom);
					graphics.DrawLine(ShapeBorder, shape.Right, shape.Top, shape.Right, shape.Bottom);
					DrawHorizontalBoundary(graphics, prev, scale.Width, stripe.Left, stripe.Right, shape.Top);
					DrawHorizontalBoundary(graphics, next, scale.Width, stripe.Left, stripe.Right, shape.Bottom);
				}
				prev = curr;
				curr = next;
				next = setIter.MoveNext() ? setIter.Current : null;
			}
			while (null != curr);
		}
		/// <summary>
		/// Draws the parts of left..right on line y that otherRow's stripes, sorted by Left, do not
		/// cover. With no neighbouring row, the whole edge is drawn.
		/// </summary>
		protected void DrawHorizontalBoundary (Graphics graphics, StripeSet otherRow, float hScale, int left, int right, float y)
		{
			Trace.Assert(left <= right);
			if (null != otherRow) {
				IEnumerator<Stripe> iter = otherRow.GetEnumerator();
				bool more = iter.MoveNext();
				// Skips neighbour stripes that end before left; a stripe straddling left moves the
				// start to its Right.
				while (more && iter.Current.Right < left)
					more = iter.MoveNext();
				if (more && iter.Current.Left < left) {
					left = iter.Current.Right;
					more = iter.MoveNext();
				}
				Trace.Assert(!more || left <= iter.Current.Left);
				if (more)
					while (left < right) {
						if (iter.Current.Left >= right)
							break;
						graphics.DrawLine(ShapeBorder, left * hScale, y, iter.Current.Left * hScale, y);
						left = iter.Current.Right;
						if (!iter.MoveNext())
							break;
					}
				if (left < right)
					graphics.DrawLine(ShapeBorder, left * hScale, y, right * hScale, y);
			}
			else
				graphics.DrawLine(ShapeBorder, left * hScale, y, right * hScale, y);
		}

		protected virtual void raise_AssignedSettingsChanged(object sender, ListChangedEventArgs e)
		{
			// Raises only when there are subscribers, passing on the original sender and
			// arguments.
			if (null != AssignedSettingsChanged)
				AssignedSettingsChanged(sender, e);
		}

		protected virtual void raise_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (null != PropertyChanged)
				PropertyChanged(sender, e);
		}

		protected virtual void OnPropertyChanged (string propertyName)
		{
			raise_PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// AddSettings and ToggleSettings add a name only when it is absent; the AssignedSettings
		/// setter copies the given list as it is.
		/// </summary>
		private BindingList<string> settings = new BindingList<string>();
		/// <summary>
		/// Set k holds the stripes of row TopMostRow + k, each set sorted by Left after
		/// ResetStripeSets.
		/// </summary>
		private List<StripeSet> stripeSets = new List<StripeSet>();
		private Rectangle boundsOfLabel;
		private bool highlighted;
		/// <summary>
		/// Stays -1 until assigned, so an unnumbered region shows as ROI 0 and #0.
		/// </summary>
		private int index = -1;
		private string name;

		/// <summary>
		/// A run of pixels on row Top from column Left through Right, both inclusive as Bind treats
		/// them.
		/// </summary>
		protected class Stripe : System.IComparable<Stripe>
		{
			public int Left;
			public int Right;
			public int Top;

			public Stripe (int left, int right, int top)
			{
				Left = left;
				Right = right;
				Top = top;
			}
			
			public void Offset (Point p)
			{
				Left = p.X + Left;
				Right = p.X + Right;
				Top = p.Y + Top;
			}
			public virtual int CompareTo(Stripe other)
			{
				// Orders by row, then start column, then end column; Normalize sorts by this
				// order.
				int value = Top - other.Top;
				if (0 == value) {
					value = Left - other.Left;
					if (0 == value)
						value = Right - other.Right;
				}
				return value;
			}
		}

		protected class StripeSet : List<Stripe>
		{
			/// <summary>
			/// An empty set is valid; otherwise every stripe must lie on row and Left must never
			/// decrease.
			/// </summary>
			public bool IsValid (int row)
			{
				using (IEnumerator<Stripe> iter = GetEnumerator()) {
					if (iter.MoveNext()) {
						Stripe prev = iter.Current;
						if (prev.Top != row)
							return false;
						if (iter.MoveNext()) {
							Stripe curr;
							do {
								curr = iter.Current;
								if (curr.Top != row)
									return false;
								if (curr.Left < prev.Left)
									return false;
								prev = curr;
							}
							while (iter.MoveNext());
						}
					}
					return true;
				}
			}
			public void Normalize ()
			{
				if (Count > 1) {
					Sort();
					int i = 0;
					do {
						int j = i + 1;
						// Stripes that overlap or touch are merged: 2..5 and 6..9 become 2..9,
						// while 2..5 and 8..9 stay apart. After a merge i stays put, so the
						// widened stripe is compared with the next one.
						if (this[i].Right + 1 >= this[j].Left) {
							this[i].Right = System.Math.Max(this[i].Right, this[j].Right);
							RemoveAt(j);
						}
						else
							i = j;
					}
					while (i < Count - 1);
				}
			}
		}
		#endregion
	}
}

/*
 * Binding list of regions of interest that also keeps a separate drawing order, in which the last
 * entry is treated as topmost. Each member gets an Index and has its property changes watched.
 * Insert, replace, remove and clear keep the list, the drawing order and those indexes in step,
 * and after each change an assertion checks that both hold the same count. A region with an Index
 * other than -1 counts as already belonging to a collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Drawing;

using TIDA.Collections;

namespace Imaging.Model.Regions
{
    [DefaultMember("Item")]
    public class RegionOfInterestCollection
        : EnhancedBindingList<IRegionOfInterest>
    {
        /// <summary>
        /// Holds the same members as the list, ordered from bottom to top for drawing and
        /// hit-testing.
        /// </summary>
        private readonly List<IRegionOfInterest> drawingOrder;

        public RegionOfInterestCollection()
        {
            this.drawingOrder = new List<IRegionOfInterest>();
        }

        public IList<IRegionOfInterest> DrawingOrder
        {
            get { return drawingOrder.AsReadOnly(); }
        }

        public IRegionOfInterest FindByPoint(Point p)
        {
            // Scans from the top down, so the topmost region containing the point wins; returns
            // null when none does.
            for (Int32 i = drawingOrder.Count - 1; i >= 0; i--)
            {
                if (drawingOrder[i].Contains(p))
                    return drawingOrder[i];
            }

            return null;
        }

        protected override void InsertItem(Int32 index, IRegionOfInterest roi)
        {
            // A region already here, or one whose Index is not -1, is rejected before any state
            // changes.
            if (this.Contains(roi))
                throw new ArgumentException("Collection already contains this ROI", "roi");
            if (-1 != roi.Index)
                throw new ArgumentException("ROI is member of another ROI collection already", "roi");

            // Index becomes the count before insertion, which matches the list position only when
            // appending; new regions go to the top of the drawing order.
            roi.Index = this.Count;
            roi.PropertyChanged += new PropertyChangedEventHandler(roi_PropertyChanged);
            drawingOrder.Add(roi);
            base.InsertItem(index, roi);

            Trace.Assert(Count == drawingOrder.Count, "Drawing order stack has valid size");
        }

        protected override void SetItem(Int32 index, IRegionOfInterest roi)
        {
            if (roi != this[index])
            {
                if (this.Contains(roi))
                    throw new ArgumentException("Collection already contains this ROI", "roi");
                if (-1 != roi.Index)
                    throw new ArgumentException("ROI is member of another ROI collection already", "roi");

                // The new region inherits the replaced one's Index, and the replaced one is
                // detached and marked free with -1. Until base.SetItem runs, this[index] still
                // refers to the old region, and the removal from the drawing order relies on that.
                roi.Index = this[index].Index;
                roi.PropertyChanged += new PropertyChangedEventHandler(roi_PropertyChanged);
                this[index].PropertyChanged -= new PropertyChangedEventHandler(roi_PropertyChanged);
                this[index].Index = -1;

                drawingOrder.Remove(this[index]);
                drawingOrder.Add(roi);
                base.SetItem(index, roi);
            }

            Trace.Assert(Count == drawingOrder.Count, "Drawing order stack has valid size");
        }

        protected override void RemoveItem(Int32 index)
        {
            IRegionOfInterest roi = this[index];

            // Index is read before it is reset to -1, because it is needed to renumber the
            // remaining regions.
            Int32 i = roi.Index;

            roi.PropertyChanged -= new PropertyChangedEventHandler(roi_PropertyChanged);
            roi.Index = -1;
            drawingOrder.Remove(roi);
            base.RemoveItem(index);

            // Closes the gap in the indexes: removing Index 2 from Indexes 0 to 4 turns 3 and 4
            // into 2 and 3.
            foreach (IRegionOfInterest item in this)
            {
                if (item.Index > i)
                    item.Index--;
            }

            Trace.Assert(Count == drawingOrder.Count, "Drawing order stack has valid size");
        }

        protected override void ClearItems()
        {
            foreach (IRegionOfInterest item in this)
            {
                item.PropertyChanged -= new PropertyChangedEventHandler(roi_PropertyChanged);
                item.Index = -1;

            }

            drawingOrder.Clear();
            base.ClearItems();

            Trace.Assert(Count == drawingOrder.Count, "Drawing order stack has valid size");
        }

        protected virtual void roi_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            IRegionOfInterest roi = (sender as IRegionOfInterest);

            Trace.Assert(this.Contains(roi), "Processing PropertyChanged events for members only");

            if (e.PropertyName == "Highlighted")
            {
                // Highlighting moves a region to the top of the drawing order unless it is already
                // there; clearing the highlight leaves the order unchanged.
                if (roi.Highlighted && drawingOrder[drawingOrder.Count - 1] != roi)
                {
                    drawingOrder.Remove(roi);
                    drawingOrder.Add(roi);
                }
            }

            Trace.Assert(Count == drawingOrder.Count, "Drawing order stack has valid size");
        }
    }
}

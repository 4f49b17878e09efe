/*
 * A closed polygon of at least two vertices is rasterized into one StripeSet per row using a
 * scanline fill. Rebuilding first rejects equal consecutive vertices and drops middle points of
 * horizontal runs. It then computes bounds and builds an edge table bucketed by local row. For
 * each row, the active edge table takes in new edges, pairs them into stripes, steps them to the
 * next row, drops finished ones and re-sorts. The rows are passed to the base class, while the
 * vertex extremes place the labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;

namespace Imaging.Model.Regions
{
	public class FreehandRegion
		: AbstractRegion
	{
		public FreehandRegion(IList<Point> vertices)
		{
			if (null == vertices)
				throw new ArgumentNullException("vertices");
			if (vertices.Count < 2)
				throw new ArgumentOutOfRangeException("vertices");

			// The caller's list is copied, so changing it later does not alter the region.
			this.vertices = new List<Point>(vertices);
			ResetStripeSets();
		}

		public IList<Point> Vertices
		{
			get { return vertices.AsReadOnly(); }
			set
			{
				if (null == value)
					throw new ArgumentNullException("value");
				if (value.Count < 2)
					throw new ArgumentOutOfRangeException("value");

				// List<Point> does not override Equals, so any different list instance counts as a
				// change, even with identical points.
				if (!vertices.Equals(value))
				{
					// The copy is made before Clear because value may be the read-only wrapper
					// returned by Vertices, which views this same list.
					List<Point> copy = new List<Point>(value);
					vertices.Clear();
					vertices.AddRange(copy);
					ResetStripeSets();
					OnPropertyChanged("Vertices");
				}
			}
		}

		public override void Offset(Point p)
		{
			base.Offset(p);
			for (int index = 0; index < vertices.Count; ++index)
			{
				// Point is a struct, so the shifted copy must be written back into the list.
				Point vertexToChange = vertices[index];
				vertexToChange.Offset(p);
				vertices[index] = vertexToChange;
			}

			// The borders and bounds are shifted along with the vertices, so labels move without
			// recomputing them.
			rightBorder.Offset(p);
			leftBorder.Offset(p);
			bounds.Offset(p);

			OnPropertyChanged("Vertices");
		}

		protected void UpdateBounds()
		{
			// Strict comparisons mean the first vertex found at the minimum or maximum X becomes
			// the border. The Y range is tracked separately over all vertices.
			Point leftBorder = new Point(int.MaxValue, 0);
			Point rightBorder = new Point(int.MinValue, 0);
			int minY = int.MaxValue;
			int maxY = int.MinValue;
			foreach (Point vertex in vertices)
			{
				if (vertex.X < leftBorder.X)
					leftBorder = vertex;
				if (vertex.X > rightBorder.X)
					rightBorder = vertex;

				minY = Math.Min(minY, vertex.Y);
				maxY = Math.Max(maxY, vertex.Y);
			}

			this.leftBorder = leftBorder;
			this.rightBorder = rightBorder;
			// FromLTRB makes Height equal maxY - minY, so the region spans Height + 1 rows.
			this.bounds = Rectangle.FromLTRB(leftBorder.X, minY, rightBorder.X, maxY);
		}

		protected void ResetStripeSets()
		{
			int index = 0;
			// Only consecutive pairs are checked, so the last and first vertex are not compared
			// with each other.
			for (int vertex = 1; index < vertices.Count - 1; ++index, ++vertex)
			{
				if (vertices[index] == vertices[vertex])
				{
					throw new ArgumentException(string.Format(
						"Vertex #{0} and its successor are equal",
						index), "vertices");
				}

				// For three consecutive vertices on one row, the one lying strictly between the
				// other two in X is removed. Example: (0,5), (3,5), (7,5) loses (3,5). If none
				// lies strictly between, the third is removed.
				if (index < vertices.Count - 2 &&
					vertices[index].Y == vertices[vertex].Y &&
					vertices[vertex].Y == vertices[vertex + 1].Y)
				{
					int xmin = Math.Min(vertices[vertex - 1].X,
						Math.Min(vertices[vertex].X, vertices[vertex + 1].X));
					int xmax = Math.Max(vertices[vertex - 1].X,
						Math.Max(vertices[vertex].X, vertices[vertex + 1].X));
					if (vertices[index].X != xmin && vertices[index].X != xmax)
						vertices.RemoveAt(index);
					else if (vertices[vertex].X != xmin && vertices[vertex].X != xmax)
						vertices.RemoveAt(vertex);
					else
						vertices.RemoveAt(vertex + 1);

					// Stepping back makes the loop re-examine the same position against its new
					// successor.
					--index;
					--vertex;
				}
			}

			UpdateBounds();

			StripeSet[] stripeSets = new StripeSet[bounds.Height + 1];
			// table of edge lists sorted by ymin
			Edge[] edgeTable = BuildEdges();

			ActiveEdgeTable activeEdgeTable = new ActiveEdgeTable();

			int localY;
			for (localY = 0; localY <= bounds.Height; ++localY)
			{
				// Storing the returned bucket empties that slot, because all its edges have moved
				// into the active table.
				edgeTable[localY] = activeEdgeTable.InsertStartingEdges(edgeTable[localY]);
				// Stripes are taken before ending edges are removed. CreateStripeSet also advances
				// each edge's x to the next row, which is why SortEdges follows.
				stripeSets[localY] = activeEdgeTable.CreateStripeSet(bounds.Top + localY);
				activeEdgeTable.RemoveEndingEdges(localY);
				activeEdgeTable.SortEdges();
			}

			// After the loop, localY is bounds.Height + 1. The assertion checks that every edge
			// has been removed by then.
			activeEdgeTable.RemoveEndingEdges(localY);
			Trace.Assert(0 == activeEdgeTable.length, "AET must be empty now");

			ResetStripeSets(stripeSets);
		}

		// This algorithm uses the "bordered edge table".
		// Instead of counting single pixel values we're counting stripes.

		protected Edge[] BuildEdges()
		{
			// Buckets are indexed by row relative to bounds.Top, one per row.
			Edge[] edgeTable = new Edge[bounds.Height + 1];
			// Starting from the last vertex adds the closing edge from the last vertex back to the
			// first.
			int previousX = vertices[vertices.Count - 1].X;
			int previousY = vertices[vertices.Count - 1].Y - bounds.Top;

			if (bounds.Height > 0)
			{
				foreach (Point p in vertices)
				{
					int currX = p.X;
					int currY = p.Y - bounds.Top;
					// Each edge is stored top to bottom in the bucket of its upper row, so the
					// edge starts when the scan reaches that row.
					if (previousY < currY)
					{
						edgeTable[previousY] = Edge.Insert(edgeTable[previousY],
							new Edge(previousX, previousY, currX, currY));
					}
					else if (currY < previousY)
					{
						edgeTable[currY] = Edge.Insert(edgeTable[currY],
							new Edge(currX, currY, previousX, previousY));
					}
					// ignore horizontal edges

					previousX = currX;
					previousY = currY;
				}
			}
			else
			{
				// degenerated version that occurs if all vertices are in a
				// single line. Only necessary though if some vertices share
				// the same point, otherwise even the original algorithm
				// wouldn't have detected a height of zero.
				foreach (Point p in vertices)
				{
					int currX = p.X;
					int currY = p.Y - bounds.Top;
					// Each vertex becomes a one-row vertical edge at its own X, so the edges can
					// still be paired into stripes on row 0.
					edgeTable[0] = Edge.Insert(edgeTable[0],
						new Edge(currX, currY, currX, currY + 1));
				}
			}

			return edgeTable;
		}

		protected override PointF GetLeftLabelPosition(SizeF size, SizeF scale)
		{
			return new PointF(
				scale.Width * leftBorder.X - size.Width - 4,
				scale.Height * leftBorder.Y - size.Height * 0.5f);
		}

		protected override PointF GetRightLabelPosition(SizeF size, SizeF scale)
		{
			return new PointF(
				scale.Width * rightBorder.X + 4,
				scale.Height * rightBorder.Y - size.Height * 0.5f);
		}

		protected class Edge
		{
			public Edge(int x0, int y0, int x1, int y1)
			{
				x = x0;
				// An edge covers rows y0 through y1 - 1, so at a vertex shared by an upper and a
				// lower edge only the lower one is active.
				ymax = y1 - 1;

				// Example for (2,0) to (5,3): dx 4 and dy 3, so Increment moves x to 3 with frac
				// 1, then to 4 with frac 2. For edges built by BuildEdges, dy is at least 1.
				dx = x1 - x0 + 1;
				dy = y1 - y0;
				frac = 0;
			}

			public static Edge Insert(Edge bucket, Edge edge)
			{
				// The edge must be detached before insertion.
				Trace.Assert(null == edge.prev);
				Trace.Assert(null == edge.next);

				Edge previous = null;
				Edge current = bucket;
				if (null != bucket)
				{
					int x = edge.x;
					// search for position to insert the edge
					while (current.x < x)
					{
						previous = current;
						current = current.next;
						if (null == current)
							break;
					}

					if (null != current)
					{
						while (current.x == x && current.dx < edge.dx)
						{
							previous = current;
							current = current.next;
							if (null == current)
								break;
						}
					}
				}

				edge.next = current;
				edge.prev = previous;

				if (null != current)
					current.prev = edge;
				if (null != previous)
					previous.next = edge;
				else
					bucket = edge;

				return bucket;
			}

			public static Edge Remove(Edge bucket, Edge edge)
			{
				Trace.Assert(null != edge);

				Edge next = edge.next;
				if (null != next)
					next.prev = edge.prev;

				Edge prev = edge.prev;
				if (null != prev)
					prev.next = edge.next;
				else
					bucket = edge.next;

				// Clearing the links lets the edge pass the detached-edge assertions in Insert.
				edge.prev = null;
				edge.next = null;

				return bucket;
			}

			public void Increment()
			{
				frac += dx;
				while (frac >= dy)
				{
					frac -= dy;
					++x;
				}

				// With a negative dx, frac drops below zero and x steps left instead. Example: dx
				// -2 and dy 3 move x from 5 to 4 with frac 1.
				while (frac < 0)
				{
					frac += dy;
					--x;
				}
			}

			public int x;
			public int ymax;

			// Slope as fraction. We only accept integer values so we can avoid
			// any calculations with floating point values.
			public int dx;
			public int dy;
			public int frac;
			public Edge prev;
			public Edge next;
		}

		// We assume that the x-and y-axis range start (effectively) at zero
		protected struct ActiveEdgeTable
		{
			public Edge edges;
			public int length;

			public Edge InsertStartingEdges(Edge bucket)
			{
				Edge next;
				for (Edge current = bucket; null != current; current = next)
				{
					next = current.next;
					bucket = Edge.Remove(bucket, current);
					edges = Edge.Insert(edges, current);
					++length;
				}

				Validate();

				Trace.Assert(null == bucket);

				return bucket;
			}

			/// <summary>
			/// Edges are paired in list order, first with second and third with fourth, so each
			/// pair bounds one filled stripe on row y.
			/// </summary>
			public StripeSet CreateStripeSet(int y)
			{
				StripeSet stripeSet = new StripeSet();

				for (Edge left = edges; null != left; )
				{
					Edge right = left.next;
					Trace.Assert(null != right, "Right edge must exists");
					Trace.Assert(left.x <= right.x,
						"Right edge really must be right of left edge");
					stripeSet.Add(new Stripe(left.x, right.x, y));
					left.Increment();
					right.Increment();
					left = right.next;
				}

				return stripeSet;
			}

			/// <summary>
			/// Removes every edge whose last row is y.
			/// </summary>
			public void RemoveEndingEdges(int y)
			{
				for (Edge current = edges; null != current; )
				{
					Edge next = current.next;
					if (y == current.ymax)
					{
						edges = Edge.Remove(edges, current);
						--length;
					}

					current = next;
				}
			}

			// insertion sort should be sufficient for up to 100 edges.
			public void SortEdges()
			{
				if (null == edges)
					return;

				Edge edge = edges;
				// Whenever an edge lies left of its predecessor, it is detached and reinserted
				// from the head by Insert. Otherwise the walk advances.
				for (Edge currentEdge = edge.next; null != currentEdge; currentEdge = edge.next)
				{
					if (edge.x > currentEdge.x)
					{
						edges = Edge.Insert(Edge.Remove(edges, currentEdge), currentEdge);
					}
					else
						edge = currentEdge;
				}
			}

			public void Validate()
			{
				int actualLength = 0;
				Trace.Assert((null == edges) || (null == edges.prev));
				for (Edge edge = edges; null != edge; edge = edge.next)
				{
					if (null != edge.next)
					{
						Trace.Assert(edge.x <= edge.next.x, "AET must be sorted by x coordinate");
						Trace.Assert(edge.next.prev == edge, "Backrefs of AET must be intact");
					}
					++actualLength;
				}

				Trace.Assert(length == actualLength, "AET must have expected size");
				// An odd count would leave CreateStripeSet without a right edge for the last pair.
				Trace.Assert(0 == (length % 2), "AET length must be even");
			}
		}

		private readonly List<Point> vertices;
		/// <summary>
		/// These are the vertices with the smallest and largest X. The label positions are taken
		/// from them.
		/// </summary>
		private Point leftBorder;
		private Point rightBorder;
		private Rectangle bounds;
	}
}

/*
 * AnalysisSettings holds one named analysis setup: enabled flag, image compositor, analysis
 * function, its integer arguments and optional baseline normalization. Each instance setter raises
 * PropertyChanged only when the value actually changes. CreateAnalysisContext builds one analyser
 * chain per region. The chain starts from the function's analyser, is wrapped in a BaselineFilter
 * when normalization is on, and ends in a PrecisionFilter. The chains are then handed to an
 * AnalysisContext together with the compositor and name. Precision is static, so one value applies
 * to every instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using Imaging.Model.Images;
using Imaging.Model.Regions;

namespace Imaging.Model.Analysis
{
	public class AnalysisSettings
		: INotifyPropertyChanged
	{
		private bool enabled;
		private string name;
		private IImageCompositor compositor;
		private IAnalysisFunction function;
		private int[] arguments;
		/// <summary>
		/// Shared by all instances. PrecisionFilter fixes its scale when built, so changing this
		/// affects only contexts created afterwards.
		/// </summary>
		private static int precision;
		private int baselineSampleCount;
		private bool normalizeValues;

		static AnalysisSettings()
		{
			// Runs the default through the same check the setter uses before storing it.
			PrecisionFilter.CheckPrecision(PrecisionFilter.FullPrecision);
			precision = PrecisionFilter.FullPrecision;
		}

		public AnalysisSettings(string name)
		{
			this.name = name;
		}

		public virtual event PropertyChangedEventHandler PropertyChanged;

		public static int Precision
		{
			get { return precision; }
			set
			{
				PrecisionFilter.CheckPrecision(value);
				precision = value;
			}
		}

		public bool Enabled
		{
			get { return enabled; }
			[param: MarshalAs(UnmanagedType.I1)]
			set
			{
				if (value != enabled)
				{
					enabled = value;
					OnPropertyChanged("Enabled");
				}
			}
		}

		public string Name
		{
			get { return name; }
			set
			{
				if (null == value)
					throw new ArgumentNullException();

				if (value != name)
				{
					name = value;
					OnPropertyChanged("Name");
				}
			}
		}

		/// <summary>
		/// Requires function and compositor to be set, and arguments to be at least as long as
		/// function.Arguments. Produces the function name, then ": " before the first argument and
		/// ", " before later ones, each value followed by a space and its unit, and finally " on "
		/// and the compositor caption.
		/// </summary>
		public string Details
		{
			get
			{
				StringBuilder result = new StringBuilder();
				result.Append(function.Name);
				for (int index = 0; index < function.Arguments.Length; ++index)
				{
					result.Append((0 == index) ? ": " : ", ");
					result.Append(arguments[index]).Append(" ");
					result.Append(function.Arguments[index].Unit);
				}

				result.Append(" on ").Append(compositor.Caption);

				return result.ToString();
			}
		}

		public IImageCompositor Compositor
		{
			get { return compositor; }
			set
			{
				if (null == value)
					throw new ArgumentNullException();

				// Compares by reference, so assigning a distinct but equal object still counts as
				// a change and raises the event.
				if (!ReferenceEquals(value, compositor))
				{
					compositor = value;
					OnPropertyChanged("Compositor");
				}
			}
		}

		public IAnalysisFunction Function
		{
			get { return function; }
			set
			{
				if (null == value)
					throw new ArgumentNullException();

				if (!ReferenceEquals(value, function))
				{
					function = value;
					OnPropertyChanged("Function");
				}
			}
		}

		public int[] Arguments
		{
			get { return arguments; }
			set
			{
				if (null == value)
					throw new ArgumentNullException();

				// Arrays compare by reference, so changing the elements of the current array and
				// assigning it again raises no event.
				if (value != arguments)
				{
					arguments = value;
					OnPropertyChanged("Arguments");
				}
			}
		}

		public int BaselineSampleCount
		{
			get { return baselineSampleCount; }
			set
			{
				// No range check is made here. The value is used only when NormalizeValues is set,
				// as the BaselineFilter step count.
				if (value != baselineSampleCount)
				{
					baselineSampleCount = value;
					OnPropertyChanged("BaselineSampleCount");
				}
			}
		}

		public bool NormalizeValues
		{
			get { return normalizeValues; }
			[param: MarshalAs(UnmanagedType.I1)]
			set
			{
				if (value != normalizeValues)
				{
					normalizeValues = value;
					OnPropertyChanged("NormalizeValues");
				}
			}
		}

		/// <summary>
		/// Throws InvalidOperationException unless Enabled is set.
		/// </summary>
		public AnalysisContext CreateAnalysisContext(IList<IRegionOfInterest> regions)
		{
			if (!enabled)
				throw new InvalidOperationException();

			Dictionary<IRegionOfInterest, IAnalyser> analysers =
				new Dictionary<IRegionOfInterest, IAnalyser>();
			foreach (IRegionOfInterest roi in regions)
			{
				// Each region gets its own analyser from the function, so per-image state is never
				// shared between regions.
				IAnalyser analyser = function.CreateAnalyser(arguments);
				if (normalizeValues)
				{
					analyser = new BaselineFilter(analyser, baselineSampleCount);
				}

				// Rounding wraps the baseline filter, so it applies to the normalized ratio. The
				// indexer means a region listed twice keeps only its last chain.
				analysers[roi] = PrecisionFilter.Create(analyser, precision);
			}

			return new AnalysisContext(analysers, compositor, name);
		}

		protected virtual void OnPropertyChanged(string propertyName)
		{
			// The handler is copied to a local so the null check and the call see the same
			// delegate.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (null != handler)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

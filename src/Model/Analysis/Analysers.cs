/*
 * Analysers take per-image minimum and maximum values through NextImage, then pixel values through
 * PushPixel, and report a number through Result. FilteringAnalyser wraps another analyser and
 * forwards both calls to it. Only pixels that pass AcceptPixel reach the wrapped analyser, and the
 * wrapped analyser's Result is passed back. BaselineFilter divides each result by the mean of the
 * first results it saw. PrecisionFilter rounds the result to a fixed number of decimal digits.
 */
using System;
using System.Runtime.InteropServices;

namespace Imaging.Model.Analysis
{
	public abstract class AbstractAnalyser
		: IAnalyser
	{
		private int minimumValue;
		private int maximumValue;

		protected AbstractAnalyser()
		{
			minimumValue = 0;
			maximumValue = 0;
		}

		public virtual void NextImage(int minimumValue, int maximumValue)
		{
			this.minimumValue = minimumValue;
			this.maximumValue = maximumValue;
		}

		public abstract void PushPixel(int pixel);

		public abstract double Result
		{
			get;
		}

		public int MinimumValue
		{
			get { return minimumValue; }
		}

		public int MaximumValue
		{
			get { return maximumValue; }
		}
	}

	public class FilteringAnalyser
		: AbstractAnalyser
	{
		protected readonly IAnalyser backend;

		/// <summary>
		/// The constructor is protected, so only derived filters can build a wrapper, and each
		/// wrapper must have a non-null backend.
		/// </summary>
		protected FilteringAnalyser(IAnalyser backend)
		{
			if (null == backend)
				throw new ArgumentNullException("backend");

			this.backend = backend;
		}

		/// <summary>
		/// The range is stored on the wrapper too, so MinimumValue and MaximumValue read from the
		/// wrapper match what the backend received.
		/// </summary>
		public override void NextImage(int minimumValue, int maximumValue)
		{
			base.NextImage(minimumValue, maximumValue);
			backend.NextImage(minimumValue, maximumValue);
		}

		public override void PushPixel(int pixel)
		{
			if (AcceptPixel(pixel))
				backend.PushPixel(pixel);
		}

		public override double Result
		{
			get { return backend.Result; }
		}

		[return: MarshalAs(UnmanagedType.I1)]
		protected virtual bool AcceptPixel(int pixel)
		{
			return true;
		}
	}

	public class BaselineFilter
		: FilteringAnalyser
	{
		private readonly int baselineSteps;
		private int currentStep;
		private double baseline;

		public BaselineFilter(IAnalyser backend, int baselineSteps)
			: base(backend)
		{
			this.baselineSteps = baselineSteps;
			baseline = 0;
			currentStep = 0;
		}

		public override double Result
		{
			get
			{
				double backendResult = backend.Result;
				// Every read of Result counts as one sample, so reading it twice for one image
				// advances the baseline twice.
				int step = ++currentStep;
				double current;
				// Until the last baseline step, baseline holds a running sum. At that step it is
				// replaced by the mean. Example with baselineSteps 3 and backend results 2, 4, 6:
				// the returned values are 2/2, 4/3 and 6/4, and later results are divided by 4.
				if (step <= baselineSteps)
				{
					baseline += backendResult;
					current = baseline / step;
					if (step == baselineSteps)
						baseline = current;
				}
				else
					current = baseline;

				// When the mean is zero, PositiveInfinity is returned instead of dividing. With
				// baselineSteps zero or less, baseline stays 0 and every read takes this branch.
				if (0 != current)
					return backendResult / current;
				else
					return double.PositiveInfinity;
			}
		}
	}

	public class PrecisionFilter
		: FilteringAnalyser
	{
		public static IAnalyser Create(IAnalyser backend, int digits)
		{
			// For FullPrecision, Create returns the backend itself, so no rounding layer is added.
			if (FullPrecision == digits)
				return backend;

			return new PrecisionFilter(backend, digits);
		}

		private readonly double scale;

		protected PrecisionFilter(IAnalyser backend, int digits)
			: base(backend)
		{
			if(FullPrecision == digits)
				throw new ArgumentException("digits");
			if (digits < 0 || digits > 5)
				throw new ArgumentOutOfRangeException("precision");

			// For digits 2 the scale is 100, so 3.14159 becomes Math.Round(314.159) / 100 = 3.14.
			// Math.Round without a mode rounds midpoints to even.
			scale = Math.Pow(10.0, digits);
		}

		public override double Result
		{
			get
			{
				return Math.Round(backend.Result * scale) / scale;
			}
		}

		public static void CheckPrecision(int precision)
		{
			// Accepts FullPrecision or any digit count from 0 through 5, which are the same values
			// the constructor allows.
			if (FullPrecision != precision && (precision < 0 || precision > 5))
				throw new ArgumentOutOfRangeException("precision");
		}

		public const int FullPrecision = -1;
	}
}

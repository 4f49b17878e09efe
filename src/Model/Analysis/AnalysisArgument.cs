/*
 * Describes a numeric argument an analysis can take, as a minimum, a maximum and a unit label, and
 * offers shared ready-made instances and argument arrays for common cases.
 */
namespace Imaging.Model.Analysis
{
	public class AnalysisArgument
	{
		public AnalysisArgument (int minimum, int maximum, string unit)
		{
			this.minimum = minimum;
			this.maximum = maximum;
			this.unit = unit;
		}

		public int Minimum {
			get {return minimum;}
		}
		public int Maximum {
			get {return maximum;}
		}
		public string Unit {
			get {return unit;}
		}

		private int minimum;
		private int maximum;
		private string unit;

		public class Common
		{
			public static readonly AnalysisArgument Percent = new AnalysisArgument(0, 100, "Percent");

			public static readonly AnalysisArgument Samples = new AnalysisArgument(5, 100, "Samples");
			
			/// <summary>
			/// Zero-length argument list, for analyses that take no arguments.
			/// </summary>
			public static readonly AnalysisArgument[] EmptyList = new AnalysisArgument[0];

			/// <summary>
			/// One-element lists holding the shared Percent and Samples instances.
			/// </summary>
			public static readonly AnalysisArgument[] PercentilList = {Percent};

			public static readonly AnalysisArgument[] SampleList = {Samples};
		}
	}
}

using System.Collections.Generic;

using Imaging.Model.Regions;
using Imaging.Model.Images;

namespace Imaging.Model.Analysis
{
	public class AnalysisContext
	{
		public AnalysisContext (IDictionary<IRegionOfInterest, IAnalyser> analysers
		, IImageCompositor compositor, string settingsName)
		{
			this.compositor = compositor;
			this.analysers = analysers;
			this.settingsName = settingsName;
		}

		public ICollection<IAnalyser> Analysers {get {
			return analysers.Values;
		}}

		public ICollection<IRegionOfInterest> Regions {get {
			return analysers.Keys;
		}}

		public string SettingsName {get {
			return settingsName;
		}}

		private readonly IDictionary<IRegionOfInterest, IAnalyser> analysers;
		private readonly IImageCompositor compositor;
		private readonly string settingsName;
	}
}

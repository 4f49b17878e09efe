/*
 * Pairs each region of interest with the analyser that measures it, and holds an image compositor
 * and a settings name. GetResults asks the compositor for a new pixel enumerator for each region,
 * lets the region feed those pixels to its analyser, and collects one result per pair.
 */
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

		/// <summary>
		/// Returns null when the compositor lacks the image. Otherwise the array has one value per
		/// pair, in the dictionary's enumeration order, and each value comes from its own
		/// enumerator, which is disposed after use.
		/// </summary>
		public double[] GetResults (int sequence, int image)
		{
			if (!compositor.ContainsImage(image))
				return null;
			double[] results = new double[analysers.Count];
			int index = 0;
			foreach (KeyValuePair<IRegionOfInterest, IAnalyser> pair in analysers)
				using (IPixelEnumerator pixels = compositor.CreatePixelEnumerator(sequence, image))
					results[index++] = pair.Key.GetAnalysisResult(pair.Value, pixels);
			return results;
		}

		private readonly IDictionary<IRegionOfInterest, IAnalyser> analysers;
		private readonly IImageCompositor compositor;
		private readonly string settingsName;
	}
}

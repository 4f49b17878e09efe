/*
 * PlaybackRecordSupport holds one static list of analysis contexts for the whole program.
 * BeginAnalyis only checks that a list has been assigned, throwing InvalidOperationException when
 * it is null. An empty list passes the check.
 */
using System;
using System.Collections.Generic;

namespace Imaging
{
	public class PlaybackRecordSupport
	{
		public static IList<Imaging.Model.Analysis.AnalysisContext> AnalysisContexts
		{
			get { return analysisContexts; }
			set { analysisContexts = value; }
		}

		public static void BeginAnalyis()
		{
			if (null == analysisContexts)
				throw new InvalidOperationException("No analysis contexts available");
		}

		private static IList<Imaging.Model.Analysis.AnalysisContext> analysisContexts;
	}
}

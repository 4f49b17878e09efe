/*
 * Describes a named analysis with declared arguments that creates analysers from integer
 * arguments.
 */
using System;

namespace Imaging.Model.Analysis
{
    public interface IAnalysisFunction
    {
        String Name { get; }
        AnalysisArgument[] Arguments { get; }

        IAnalyser CreateAnalyser(params Int32[] args);
    }
}

// Stand-in for EPiServer.Log.Core (the EPiServer Log Service's core library): a view that answers queries on an analyzer.
namespace EPiServer.Log.Core
{
	public interface IAnalyzerView
	{
		AnalyzerBase Analyzer { get; set; }
	}
}

// Stand-in for the analyzer (TMAnalyzer), the host program that loads the importers:
// only the members that the parts call. The real analyzer is not in this repository.
namespace TMAnalyzer.Model.Measurements;

public enum BinReaderType
{
    Simple
}

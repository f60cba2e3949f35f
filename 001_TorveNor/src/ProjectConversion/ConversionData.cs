using TorveNor.Design.Flow;
using System.Collections.Generic;

namespace TorveNor.ProjectConversion
{
    /// <summary>
    /// Collects what a conversion produced, including how old form ids map to their new ids.
    /// </summary>
    public class ConversionData
    {
        public List<Flow> ConvertedFlows = new List<Flow>();
        public List<Rule> ConvertedRules = new List<Rule>();
        public Dictionary<string, string> OldFormIdToNewFormIdMap = new Dictionary<string, string>();
    }
}

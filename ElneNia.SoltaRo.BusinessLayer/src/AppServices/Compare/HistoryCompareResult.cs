using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Compare
{
    /// <summary>
    /// The checks made when a test run is compared with its baseline; the run passes when every
    /// check passes.
    /// </summary>
    public class HistoryCompareResult
    {
        public List<HistoryCompareCheck> Checks { get; set; } = new List<HistoryCompareCheck>();

        public bool Pass => Checks.All(x => x.Pass);

        /// <summary>
        /// A check that passes.
        /// </summary>
        public void AddCheck(string group, string name)
        {
            Checks.Add(new HistoryCompareCheck { Group = group, Name = name, Pass = true });
        }

        /// <summary>
        /// A check that failed with the given message.
        /// </summary>
        public void AddCheck(string group, string name, string failMessage)
        {
            Checks.Add(new HistoryCompareCheck { Group = group, Name = name, Message = failMessage, Pass = false });
        }

        /// <summary>
        /// A check that passes when the two values are equal.
        /// </summary>
        public void AddCheck(string group, string name, string value1, string value2)
        {
            var pass = value1 == value2;
            Checks.Add(new HistoryCompareCheck
            {
                Group = group,
                Name = name,
                Pass = pass,
                Message = pass ? null : $"'{value1}' differs from '{value2}'"
            });
        }
    }

    public class HistoryCompareCheck
    {
        public string Group { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public bool Pass { get; set; }
    }
}

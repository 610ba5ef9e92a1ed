/*
 * Splits two string lists into extra, missing and common items with LINQ set operations, which
 * also remove duplicates.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Compare
{
    public class ListCompareResult
    {
        public List<string> MissingItems { get; set; } = new List<string>();

        public List<string> ExtraItems { get; set; } = new List<string>();

        public List<string> CommonItems { get; set; } = new List<string>();

        /// <summary>
        /// For example, expected [a, b, b] and actual [b, c] give Extra [c], Missing [a] and Common
        /// [b].
        /// </summary>
        public ListCompareResult(List<string> expectedList, List<string> actualList)
        {
            //extra = actual(not contains expected)
            ExtraItems = actualList.Except(expectedList).ToList();

            //missing = expected(not contains actual)
            MissingItems = expectedList.Except(actualList).ToList();

            //common = what is overlapping.
            CommonItems = expectedList.Intersect(actualList).ToList();
        }
    }

}

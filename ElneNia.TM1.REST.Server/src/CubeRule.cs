using System.Collections.Generic;
using System.Linq;

namespace ElneNia.TM1.REST.Server
{
	/// <summary>
	/// Represents a cube rule.
	/// </summary>
	public class CubeRule : ICubeRule
	{
		/// <summary>
		/// Gets the rule text.
		/// </summary>
		public string RuleText { get; }

		/// <summary>
		/// The constructor for the cube rule.
		/// </summary>
		/// <param name="ruleText">The rule text.</param>
		public CubeRule(string ruleText)
		{
			RuleText = ruleText;
		}

		/// <summary>
		/// Gets a list of the rule lines.
		/// </summary>
		/// <returns>The rule text split to its new lines.</returns>
		public List<string> GetRuleLines()
		{
			// Null or empty rule text gives an empty list rather than one empty line.
			if (string.IsNullOrEmpty(RuleText))
			{
				return new List<string>();
			}
			// "\r\n" is listed first so Windows line breaks split once, not into an extra empty
			// line. Empty lines are kept so line positions match the rule text.
			return RuleText.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None).ToList();
		}
	}
}

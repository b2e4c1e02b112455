/*
 * Holds thinning rules with their deepness in the order they were added, exposes them read-only,
 * and builds a plan for a channel.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LongTermArchiveService.Archive.Config;

namespace LongTermArchiveService.Archive.NewArchive
{
	public class ThinningsPlan
	{
		/// <summary>
		/// Each read wraps the live list, so rules added later also appear through a wrapper
		/// obtained earlier.
		/// </summary>
		public IReadOnlyCollection<ThinningRuleWithDeepnessInfo> Rules {
			get { return new ReadOnlyCollection<ThinningRuleWithDeepnessInfo>(_thinningRulesWithDeepnessInfos); }
		}

		public void AddRule(ThinningRuleWithDeepnessInfo thinningRuleWithDeepnessInfo)
		{
			_thinningRulesWithDeepnessInfos.Add(thinningRuleWithDeepnessInfo);
		}

		/// <summary>
		/// Every plan built here holds a single rule: the disabled default paired with a
		/// DeepnessInfo made from 7.0 and 365.0.
		/// </summary>
		public static ThinningsPlan GetThinningsPlanForChannel(SecChannel chDef)
		{
			var thinningsPlan = new ThinningsPlan();
			var deepnessInfo = new DeepnessInfo(7.0, 365.0);
			var thinningRuelWithDeepnessInfo = new ThinningRuleWithDeepnessInfo(ThinningRule.Default, deepnessInfo);
			thinningsPlan.AddRule(thinningRuelWithDeepnessInfo);

			return thinningsPlan;
		}

		private readonly List<ThinningRuleWithDeepnessInfo> _thinningRulesWithDeepnessInfos =
			new List<ThinningRuleWithDeepnessInfo>();
	}
}

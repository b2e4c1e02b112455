/*
 * Pairs a thinning rule with the deepness it applies to. Default combines the disabled rule with
 * infinite deepness.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
	public class ThinningRuleWithDeepnessInfo
	{
		public readonly ThinningRule ThinningRule;
		public readonly DeepnessInfo DeepnessInfo;

		public ThinningRuleWithDeepnessInfo(ThinningRule thinningRule, DeepnessInfo deepnessInfo)
		{
			this.ThinningRule = thinningRule;
			this.DeepnessInfo = deepnessInfo;
		}

		public static readonly ThinningRuleWithDeepnessInfo Default = new ThinningRuleWithDeepnessInfo(
			NewArchive.ThinningRule.Default, DeepnessInfo.InfiniteDeepness);
	}
}

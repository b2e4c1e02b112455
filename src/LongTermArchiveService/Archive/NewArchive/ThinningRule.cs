/*
 * Holds immutable thinning settings: whether the rule is on, a layer number, and the target frame
 * rate. Default has the rule turned off.
 */
namespace LongTermArchiveService.Archive.NewArchive
{
	public class ThinningRule
	{
		public readonly bool RuleEnabled;
		public readonly int ThinningLayer;
		public readonly double RequiredFps;

		private ThinningRule()
		{
		}

		public ThinningRule(bool ruleEnabled, int thinningLayer, double requiredFps)
		{
			RuleEnabled = ruleEnabled;
			ThinningLayer = thinningLayer;
			RequiredFps = requiredFps;
		}

		public static readonly ThinningRule Default = new ThinningRule(false, 0, 0.0);
	}
}

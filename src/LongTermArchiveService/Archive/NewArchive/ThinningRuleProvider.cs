/*
 * Answers thinning rule requests by reading the ThinningRule from the info that the media
 * descriptions source gives for a description.
 */
using System.Diagnostics.CodeAnalysis;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class ThinningRuleProvider : IThinningRuleProvider
	{
		public ThinningRuleProvider(IMediaDescriptionsInfo mediaDescriptionsInfo)
		{
			_mediaDescriptionsInfo = mediaDescriptionsInfo;
		}

		public ThinningRule GetThinningRule(MediaDescriptionInternal mediaDescription)
		{
			MediaDescriptionInfo mediaDescriptionInfo;
			_mediaDescriptionsInfo.TryGetMediaDescriptionInfo(mediaDescription, out mediaDescriptionInfo);
			return mediaDescriptionInfo.ThinningRule;
		}

		private readonly IMediaDescriptionsInfo _mediaDescriptionsInfo;
	}
}

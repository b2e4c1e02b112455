/*
 * Holds a file target and a delay. Both are set once in the constructor through private setters
 * and are read through getter methods.
 */
namespace ArchiveCore
{
	internal class ScheduledRemoval
	{
		private FileTarget _target;
		private long _delay;

		public FileTarget GetTarget()
		{
			return _target;
		}

		private void SetTarget(FileTarget target)
		{
			_target = target;
		}

		public long GetDelay()
		{
			return _delay;
		}

		private void SetDelay(long delay)
		{
			_delay = delay;
		}

		public ScheduledRemoval(FileTarget target, long delay)
		{
			SetTarget(target);
			SetDelay(delay);
		}
	}
}

namespace ArchiveCore
{
	using System.Collections.Generic;
	using System.Collections.Concurrent;

	/// <summary>
	/// Holds one state per drive; safe for concurrent callers.
	/// </summary>
	internal class PerDriveRegistry
	{
		/// <summary>
		/// Gets the state for the drive in question, creating it when missing.
		/// </summary>
		/// <param name="identity"></param>
		/// <returns></returns>
		public DriveState GetOrCreateState(DriveIdentity identity)
		{
			DriveState state;
			// GetOrAdd may build an unused state when two threads race; all callers still get the
			// stored one.
			if (!_states.TryGetValue(identity, out state))
			{
				state = _states.GetOrAdd(identity, new DriveState());
			}
			return state;
		}

		/// <summary>
		/// Returns a live view of the keys, not a copy.
		/// </summary>
		public ICollection<DriveIdentity> GetKeys()
		{
			return _states.Keys;
		}

		public IEnumerator<KeyValuePair<DriveIdentity, DriveState>> GetEntries()
		{
			return _states.GetEnumerator();
		}

		private readonly ConcurrentDictionary<DriveIdentity, DriveState> _states = new ConcurrentDictionary<DriveIdentity, DriveState>();
	}
}

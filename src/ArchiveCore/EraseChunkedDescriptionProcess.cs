namespace ArchiveCore
{
	using System;

	/// <summary>
	/// Hands out a check id that is renewed after a number of uses, after a time span, or on
	/// demand.
	/// </summary>
	internal class EraseChunkedDescriptionProcess
	{
		private readonly long _maximumAllowedBytesToErase;
		private readonly int _chunkSize;
		private int _totalChecks;
		private Guid _checkId;
		private int _iterationStartFrom = -1;
		public EraseChunkedDescriptionProcess(int timeoutInHours, int chunkMaxSize)
		{
			// Converts hours to milliseconds to match Environment.TickCount, e.g. 2 hours gives
			// 7,200,000.
			_maximumAllowedBytesToErase = timeoutInHours * 1000L * 60L * 60L;
			_chunkSize = chunkMaxSize;
			_checkId = Guid.NewGuid();
		}

		/// <summary>
		/// Increment total checks.
		/// </summary>
		public void RecordUse()
		{
			_totalChecks++;
		}

		/// <summary>
		/// Start a new check. It means setting a new unique value of iteration.
		/// Only if there are too many checks, the timeout of iterations was passed or it is forced.
		/// </summary>
		/// <param name="forceUpdateCheckId">Force update the value.</param>
		/// <returns>The current check id.</returns>
		public Guid GetOrRenew(bool forceUpdateCheckId)
		{
			// The clock starts on the first call, not at construction.
			if (_iterationStartFrom == -1)
			{
				_iterationStartFrom = Environment.TickCount;
			}

			// A new id resets both the elapsed-time start and the use count, so each id covers at
			// most chunkMaxSize uses.
			if (TickComparer.IsTimeOver(_iterationStartFrom, _maximumAllowedBytesToErase)
				|| _totalChecks >= _chunkSize
				|| forceUpdateCheckId)
			{
				_checkId = Guid.NewGuid();
				_iterationStartFrom = Environment.TickCount;
				_totalChecks = 0;
			}

			return _checkId;
		}

		/// <remarks>
		/// It outputs a current value.
		/// </remarks>
		public Guid PeekId()
		{
			// Returns the id without counting a use or renewing it.
			return _checkId;
		}
	}
}

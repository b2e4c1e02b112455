/*
 * Pairs a value of any type with a DateTime; both fields are mutable.
 */
using System;

namespace ArchiveCatalog
{
	internal class TimedValue<T>
	{
		public T Value;

		public DateTime Time;

		public TimedValue(T value, DateTime time)
		{
			Value = value;
			Time = time;
		}
	}
}

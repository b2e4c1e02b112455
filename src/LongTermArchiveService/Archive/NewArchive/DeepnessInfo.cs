namespace LongTermArchiveService.Archive.NewArchive
{
    /// <summary>
    /// Глубина архива и медиаконтейнера
    /// </summary>
    public readonly struct DeepnessInfo
    {
        /// <summary>
        /// Zero depth means no limit. IsInfinityMaxDeepness treats any maximum of 0 or below as
        /// infinite.
        /// </summary>
        public static DeepnessInfo InfiniteDeepness = new DeepnessInfo(0.0, 0.0);
        /// <summary>
        /// The smallest finite depth: 0.001 days is 86.4 seconds.
        /// </summary>
        public static DeepnessInfo MinDeepness = new DeepnessInfo(0.001, 0.001);

        /// <summary>
        /// Минимальная глубина архива в днях
        /// </summary>
        public readonly double MinArchiveDeepnessInDays;

        /// <summary>
        /// Максимальная глубина архива в днях
        /// </summary>
        public readonly double MaxArchiveDeepnessInDays;

        public DeepnessInfo(double minArchiveDeepnessInDays, double maxArchiveDeepnessInDays)
        {
            MinArchiveDeepnessInDays = minArchiveDeepnessInDays;
            MaxArchiveDeepnessInDays = maxArchiveDeepnessInDays;
        }

        /// <summary>
        /// Размер в байтах, занимаемый экземпляром, при сериализации
        /// </summary>
        public int ToBytesLength => VersionUtils.VersionInfoLength +
                                    sizeof(double) +
                                    sizeof(double);

        /// <summary>
        /// Сравнение экземпляров по смыслу
        /// </summary>
        public bool IsSame(object other)
        {
            // double.Equals treats NaN as equal to NaN, unlike ==, so two NaN depths count as the
            // same.
            if (!(other is DeepnessInfo)) return false;

            var deepnessInfo = (DeepnessInfo)other;

            return MinArchiveDeepnessInDays.Equals(deepnessInfo.MinArchiveDeepnessInDays) &&
                   MaxArchiveDeepnessInDays.Equals(deepnessInfo.MaxArchiveDeepnessInDays);
        }

        /// <summary>
        /// Если установлена бесконечная глубина архива, то дальнейшее добавление записей недопустимо
        /// </summary>
        /// <param name="maxArchiveDeepnessInDays"></param>
        /// <returns></returns>
        public static bool IsInfinityMaxDeepness(double maxArchiveDeepnessInDays) => maxArchiveDeepnessInDays <= 0;
    }
}

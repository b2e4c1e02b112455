namespace LongTermArchiveService.Archive.NewArchive
{
    public enum SearchTypes
    {
        /// <summary>
        /// Values are powers of two apart from Nearest, but the enum is not marked Flags, so
        /// combine them only where the code expects it.
        /// </summary>
        Nearest = 0,  /* Поиск ближайшего к указанному времени кадра */
        Greater = 1,    /* Поиск кадра, время создания которого больше указанного */
        Less = 2,      /* Поиск кадра, время создания которого меньше указанного */
        GreaterOrEqual = 4,    /* Поиск кадра, время создания которого больше или равно указанному */
        LessOrEqual = 8,      /* Поиск кадра, время создания которого меньше или равно указанному */
        NearestIFrame = 16    /* Поиск ближайшего iFrame к указанному времени */
    }
}

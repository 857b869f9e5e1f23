namespace ZALREREN
{
    /// <summary>
    /// Статус контейнера документов
    /// </summary>
    public enum CntStat
    {
        NotDefined,
        Clean,
        Filled,
        Signed,
        Crypted,
        Compressed
    }
}

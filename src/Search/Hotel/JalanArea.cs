namespace Velnefen.Search.Hotel
{
    /// <summary>
    /// Enum of areas on jalan.
    /// </summary>
    public enum JalanArea
    {
        /// <summary>
        /// 国内宿泊予約
        /// </summary>
        Japan,
        /// <summary>
        /// Japan is implicitly 0 and the default value. The others run from 1 (Korea) to 9 (Other).
        /// </summary>
        Korea,
        HongKong,
        BeiJing,
        ShangHai,
        DaLian,
        Guam,
        Saipan,
        Hawaii,
        Other
    }
}

namespace Velnefen.Search
{
    /// <summary>
    /// Nations in the world who can login as users.
    /// <remarks>Maybe used in the further scraping from the website like ebay.</remarks>
    /// </summary>
    public enum Nation
    {
        /// <summary>
        /// Values are explicit and run from 1000 (Argentina) to 1038 (Vietnam) in alphabetical
        /// order. Append new nations with the next number instead of inserting them, because
        /// inserting would shift the values of existing members.
        /// </summary>
        Argentina = 1000,
        Australia = 1001,
        Austria = 1002,
        Belgium = 1003,
        Brazil = 1004,
        Canada = 1005,
        China = 1006,
        CzechRepublic = 1007,
        Denmark = 1008,
        Finland = 1009,
        France = 1010,
        Germany = 1011,
        Greece = 1012,
        HongKong = 1013,
        Hungary = 1014,
        India = 1015,
        Ireland = 1016,
        Italy = 1017,
        Japan = 1018,
        Korea = 1019,
        Malaysia = 1020,
        Mexico = 1021,
        Netherlands = 1022,
        NewZealand = 1023,
        Norway = 1024,
        Philippines = 1025,
        Poland = 1026,
        Portugal = 1027,
        Russia = 1028,
        Singapore = 1029,
        Spain = 1030,
        Sweden = 1031,
        Switzerland = 1032,
        Taiwan = 1033,
        Thailand = 1034,
        Turkey = 1035,
        UnitedKingdom = 1036,
        UnitedStates = 1037,
        Vietnam = 1038,
    }
}

using System.Collections.Generic;

namespace SWriter
{
    /// <summary>
    /// State of the Read IC page, shared by the page and its worker.
    /// </summary>
    class ReadIC
    {
        public static Command.RWMode readMode = Command.RWMode.FWData;
        public static ICIndex icIndex = ICIndex.None;
        public static string progMode = "";
        public static string password = "";
        public static byte setting = 0;
        public static int PowerOnDelayTime = 0;
        public static int OCDDelayTime = 0;

        public static bool SQ710xCompareResult = false;
        public static List<MemoryDataStruct> MemoryList_Read = new List<MemoryDataStruct>();
        public static List<MemoryDataStruct> MemoryList_SQ710xCompare = new List<MemoryDataStruct>();
        public static byte[] ReadICDataCRC16 = null;
        /// <summary>
        /// One flag for each 16-byte key slot from 0xF200 to 0xF2FF: the key is AES-256.
        /// </summary>
        public static bool[] SQ710xCompareKeyAES256 = new bool[16];
    }
}

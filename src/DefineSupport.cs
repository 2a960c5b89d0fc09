/*
 * Holds one IC's product ID, its on/off capability flags (all false unless an initializer sets
 * them), up to three memory ranges and a display name; MemoryRange pairs a start address with a
 * size.
 */
namespace SWriter
{
    public class DefineSupport
    {
        public ProductID ProdID;
        /// <summary>
        /// These ranges stay null unless set; in ICDefine, SQ7101, SQ7103 and the SQ713x records
        /// set none of them.
        /// </summary>
        public MemoryRange MemoryRange_FW;
        public MemoryRange MemoryRange_UserData;
        public MemoryRange MemoryRange_NVR;

        public bool BLDisable = false;
        public bool BLPassword = false;
        public bool OCDDisable = false;
        public bool OCDPassword = false;
        public bool ADDisable = false;
        public bool ADPassword = false;
        public bool LockConfiguration = false;
        public bool LockKeyMemory = false;
        public bool LockSmallZone = false;
        public bool LoadFWFile = false;
        public bool LoadUserData = false;
        public bool BlankCheck = false;
        public bool Erase = false;
        public bool Write = false;
        public bool Verify = false;
        public bool MainPageDisableProgramAction = false;
        public bool ProgramModeEnable = false;
        public bool BootOTPSelection = false;
        public bool BootAction = false;
        public bool BootKey = false;
        public bool EncryptWriteKey = false;

        /// <summary>
        /// Stays empty until ICDefine's static constructor writes in the ICIndex name, which
        /// GetICindex(string) then matches.
        /// </summary>
        public string Name = "";

        public DefineSupport()
        {
        }
    }

    public class MemoryRange
    {
        public int StartAddress { get; set; }
        public int Size { get; set; }

        public MemoryRange(int addr, int size)
        {
            StartAddress = addr;
            Size = size;
        }
    }
}

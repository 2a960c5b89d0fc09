/*
 * Builds, in a static constructor, a table of per-IC capability records indexed by ICIndex and a
 * fixed table of 53 memory ranges, next to constant defaults. Each record switches on only the
 * flags it needs and leaves the rest false. After every record is made, a final loop copies each
 * ICIndex name into the record's Name, which the name lookup depends on. The lookups scan linearly
 * and return the first match or None. The three description lookups map UI text back to enum
 * values through GetEnumDescription.
 */
using System;
using System.Linq;

namespace SWriter
{
    class ICDefine
    {
        /// <summary>
        /// Being const, these values are compiled into every place that reads them, so changing one
        /// needs a rebuild of those callers.
        /// </summary>
        public const BootOTPSelection DefaultValue_BootOTPSelection = BootOTPSelection.FWBootKey;
        public const BootAction DefaultValue_BootAction = BootAction.ResetMCU;
        public const int DefaultValue_PoweronDelayTime = 100;
        public const int DefaultValue_OCDDelayTime = 40;
        public const int DefaultValue_ProgramMax = 100000000;

        /// <summary>
        /// Sized to the number of ICIndex entries before Count. Every slot must be filled, because
        /// the name loop and the lookups below read each element's fields without checking for
        /// null.
        /// </summary>
        static public DefineSupport[] DefSup = new DefineSupport[(int)ICIndex.Count];
        /// <summary>
        /// Holds exactly 53 ranges, indexes 0 to 52, all filled below; index 0 stands apart at
        /// 0x0000, and the rest run back to back from 0x2020 to 0x3E00.
        /// </summary>
        static public MemoryRange[] SQ713x_MemoryRangeArray = new MemoryRange[53];
        static ICDefine()
        {
            // GetICindex(ProductID) matches on ProdID, so each record needs a distinct one, or the
            // lower index wins.
            DefSup[(int)ICIndex.SQ7101] = new DefineSupport()
            {
                ProdID = ProductID.SQ7101,
                LockConfiguration = true,
                LockKeyMemory = true,
                LockSmallZone = true,
                LoadUserData = true,
                Write = true,
                Verify = true,
                MainPageDisableProgramAction = true
            };

            DefSup[(int)ICIndex.SQ7103] = new DefineSupport()
            {
                ProdID = ProductID.SQ7103,
                LockConfiguration = true,
                LockKeyMemory = true,
                LockSmallZone = true,
                LoadUserData = true,
                Write = true,
                Verify = true,
                MainPageDisableProgramAction = true
            };

            // The SQ713x records, like SQ7101 and SQ7103, set no range, so their MemoryRange
            // fields stay null.
            DefSup[(int)ICIndex.SQ7131] = new DefineSupport()
            {
                ProdID = ProductID.SQ7131,
                LoadUserData = true,
                Write = true,
                Verify = true,
                MainPageDisableProgramAction = true
            };

            DefSup[(int)ICIndex.SQ7133] = new DefineSupport()
            {
                ProdID = ProductID.SQ7133,
                LoadUserData = true,
                Write = true,
                Verify = true,
                MainPageDisableProgramAction = true
            };

            DefSup[(int)ICIndex.SQ7135] = new DefineSupport()
            {
                ProdID = ProductID.SQ7135,
                LoadUserData = true,
                Write = true,
                Verify = true,
                MainPageDisableProgramAction = true
            };

            DefSup[(int)ICIndex.SQ7613] = new DefineSupport()
            {
                ProdID = ProductID.SQ7613,
                OCDDisable = true,
                OCDPassword = true,
                LoadFWFile = true,
                BlankCheck = true,
                Erase = true,
                Write = true,
                Verify = true,
                MemoryRange_FW = new MemoryRange(0x0000, 0x10000)
            };

            DefSup[(int)ICIndex.SQ7615] = new DefineSupport()
            {
                ProdID = ProductID.SQ7615,
                OCDDisable = true,
                OCDPassword = true,
                LoadFWFile = true,
                BlankCheck = true,
                Erase = true,
                Write = true,
                Verify = true,
                MemoryRange_FW = new MemoryRange(0x0000, 0x10000)
            };

            DefSup[(int)ICIndex.SQ7617] = new DefineSupport()
            {
                ProdID = ProductID.SQ7617,
                OCDDisable = true,
                OCDPassword = true,
                LoadFWFile = true,
                LoadUserData = true,
                BlankCheck = true,
                Erase = true,
                Write = true,
                Verify = true,
                MemoryRange_FW = new MemoryRange(0x0000, 0x10000),
                MemoryRange_UserData = new MemoryRange(0x0000, 0x2000),
            };

            // Unlike the others, these ranges do not start at zero: FW runs from 0x4000 to 0xFFFF
            // (0x4000 + 0xC000) and user data from 0x2000 to 0x3FFF.
            DefSup[(int)ICIndex.SQ7653] = new DefineSupport()
            {
                ProdID = ProductID.SQ7653,
                OCDDisable = true,
                OCDPassword = true,
                LoadFWFile = true,
                LoadUserData = true,
                BlankCheck = true,
                Erase = true,
                Write = true,
                Verify = true,
                MemoryRange_FW = new MemoryRange(0x4000, 0xC000),
                MemoryRange_UserData = new MemoryRange(0x2000, 0x2000),
            };

            // ADM and USR share the same three ranges but differ in flags: ADM uses the AD pair
            // plus BootAction, and USR uses the BL and OCD pairs without BootAction.
            DefSup[(int)ICIndex.SQ7705_ADM] = new DefineSupport()
            {
                ProdID = ProductID.SQ7705_ADM,
                ADDisable = true,
                ADPassword = true,
                LoadFWFile = true,
                LoadUserData = true,
                BlankCheck = true,
                Erase = true,
                Write = true,
                Verify = true,
                BootOTPSelection = true,
                BootAction = true,
                BootKey = true,
                MemoryRange_FW = new MemoryRange(0x0000, 0x10000),
                MemoryRange_UserData = new MemoryRange(0x3000, 0x1E00),
                MemoryRange_NVR = new MemoryRange(0x8000, 0x0020),
            };

            DefSup[(int)ICIndex.SQ7705_USR] = new DefineSupport()
            {
                ProdID = ProductID.SQ7705_USR,
                BLDisable = true,
                BLPassword = true,
                OCDDisable = true,
                OCDPassword = true,
                LoadFWFile = true,
                LoadUserData = true,
                BlankCheck = true,
                Erase = true,
                Write = true,
                Verify = true,
                BootOTPSelection = true,
                BootKey = true,
                MemoryRange_FW = new MemoryRange(0x0000, 0x10000),
                MemoryRange_UserData = new MemoryRange(0x3000, 0x1E00),
                MemoryRange_NVR = new MemoryRange(0x8000, 0x0020),
            };

            DefSup[(int)ICIndex.SQ7515] = new DefineSupport()
            {
                ProdID = ProductID.SQ7515,
                OCDDisable = true,
                OCDPassword = true,
                LockConfiguration = true,
                LockKeyMemory = true,
                LockSmallZone = true,
                LoadFWFile = true,
                LoadUserData = true,
                BlankCheck = true,
                Erase = true,
                Write = true,
                Verify = true,
                MemoryRange_FW = new MemoryRange(0x0000, 0x10000),
            };

            // Index 0 is a single 0x100-byte block at 0x0000.
            SQ713x_MemoryRangeArray[0] = new MemoryRange(0x0000, 0x100);
            // Each i from 1 to 19 gets 0x20 bytes at 0x2000 + i*0x20: i = 1 gives 0x2020 and i =
            // 19 gives 0x2260, ending at 0x2280 where entry 20 starts; 0x2000 to 0x201F is left
            // out.
            for (int i = 1; i <= 19; i++)
            {
                SQ713x_MemoryRangeArray[i] = new MemoryRange(0x2000 + (i * 0x20), 0x20);
            }
            // Entries 20 to 25 are set one by one because their sizes vary, and each starts where
            // the previous ends, e.g. 0x2320 + 0x60 = 0x2380.
            SQ713x_MemoryRangeArray[20] = new MemoryRange(0x2280, 0x40);
            SQ713x_MemoryRangeArray[21] = new MemoryRange(0x22C0, 0x40);
            SQ713x_MemoryRangeArray[22] = new MemoryRange(0x2300, 0x20);
            SQ713x_MemoryRangeArray[23] = new MemoryRange(0x2320, 0x60);
            SQ713x_MemoryRangeArray[24] = new MemoryRange(0x2380, 0x40);
            SQ713x_MemoryRangeArray[25] = new MemoryRange(0x23C0, 0x60);
            // Each loop counts its offset from its own first index, e.g. i = 28 gives 0x2420 +
            // 2*0x40 = 0x24A0, ending at 0x24E0 where the next loop starts.
            for (int i = 26; i <= 28; i++)
            {
                SQ713x_MemoryRangeArray[i] = new MemoryRange(0x2420 + ((i - 26) * 0x40), 0x40);
            }
            for (int i = 29; i <= 34; i++)
            {
                SQ713x_MemoryRangeArray[i] = new MemoryRange(0x24E0 + ((i - 29) * 0x60), 0x60);
            }
            for (int i = 35; i <= 41; i++)
            {
                SQ713x_MemoryRangeArray[i] = new MemoryRange(0x2720 + ((i - 35) * 0x20), 0x20);
            }
            // The last group is eleven 0x200-byte blocks from 0x2800; i = 52 gives 0x3C00, so the
            // table ends at 0x3E00.
            for (int i = 42; i <= 52; i++)
            {
                SQ713x_MemoryRangeArray[i] = new MemoryRange(0x2800 + ((i - 42) * 0x200), 0x200);
            }

            // Runs last so each record is already built; DefSup.Count() is the LINQ count and
            // equals the array length.
            for (int i = 0; i < DefSup.Count(); i++)
            {
                DefSup[i].Name = ((ICIndex)i).ToString();
            }
        }

        static public ICIndex GetICindex(ProductID id)
        {
            // Returns the first record whose ProdID matches, or None when none does.
            for (int i = 0; i < DefSup.Count(); i++)
            {
                if (DefSup[i].ProdID == id)
                {
                    return (ICIndex)i;
                }
            }
            return ICIndex.None;
        }

        static public ICIndex GetICindex(string name)
        {
            // Compares against the ICIndex names set in the static constructor, so the match is
            // exact and case-sensitive; an unknown name gives None.
            for (int i = 0; i < DefSup.Count(); i++)
            {
                if (DefSup[i].Name == name)
                {
                    return (ICIndex)i;
                }
            }
            return ICIndex.None;
        }

        /// <summary>
        /// The loop only scans the ProgramMode values before Count for a matching description; no
        /// match yields None.
        /// </summary>
        static public ProgramMode GetProgramMode(string description)
        {
            for (int i = 0; i < (int)ProgramMode.Count; i++)
            {
                if (((ProgramMode)i).GetEnumDescription() == description)
                {
                    return ((ProgramMode)i);
                }
            }
            return ProgramMode.None;
        }

        /// <summary>
        /// Only the values before Count are compared against the description; when none of them
        /// match, the method returns None.
        /// </summary>
        static public BootOTPSelection GetBootOTPSelection(string description)
        {
            for (int i = 0; i < (int)BootOTPSelection.Count; i++)
            {
                if (((BootOTPSelection)i).GetEnumDescription() == description)
                {
                    return ((BootOTPSelection)i);
                }
            }
            return BootOTPSelection.None;
        }

        /// <summary>
        /// Follows the lookups above: only values before Count are tried, an unmatched description
        /// gives None, and if two values share a description the lower one wins.
        /// </summary>
        static public BootAction GetBootAction(string description)
        {
            for (int i = 0; i < (int)BootAction.Count; i++)
            {
                if (((BootAction)i).GetEnumDescription() == description)
                {
                    return ((BootAction)i);
                }
            }
            return BootAction.None;
        }
    }
}

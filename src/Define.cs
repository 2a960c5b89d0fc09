/*
 * Declares the enumerations shared across the namespace. Several members carry
 * System.ComponentModel Description attributes that hold display text. Several lists end in a
 * Count member placed after their main entries.
 */
using System.ComponentModel;

namespace SWriter
{
#region Enumerated Types
public enum InitialCrcValue
{
    /// <summary>
    /// Zeros takes the implicit value 0.
    /// </summary>
    Zeros,
    NonZero1 = 0xffff,
    NonZero2 = 0x1D0F
}
public enum ProgramMode
{
    /// <summary>
    /// None is -1 so that BootLoader starts at 0 and Count comes out as 3.
    /// </summary>
    None = -1,
    [Description("Boot Loader")]
    BootLoader = 0,
    [Description("OCD (4-Wire)")]
    OCD_4Wire,
    [Description("OCD (5-Wire)")]
    OCD_5Wire,
    Count
}



public enum ProductID
{ 
    None = 0x00,
    /// <summary>
    /// Each product code is a number shifted left by two, which leaves the low two bits free; for
    /// example, 0x01 &lt;&lt; 2 = 4.
    /// </summary>
    SQ7101 = (0x01 << 2),
    SQ7103 = (0x02 << 2),
    SQ7131 = (0x03 << 2),
    SQ7133 = (0x04 << 2),
    SQ7135 = (0x05 << 2),
    SQ7613 = (0x21 << 2),
    SQ7615 = (0x22 << 2),
    SQ7617 = (0x23 << 2),
    SQ7653 = (0x24 << 2),
    SQ7705_ADM = (0x25 << 2),
    /// <summary>
    /// Shares SQ7705_ADM's upper bits and sets bit 0: 0x25 &lt;&lt; 2 = 148, so ADM is 148 and USR
    /// is 149.
    /// </summary>
    SQ7705_USR = (0x25 << 2) + 1,
    SQ7515 = (0x26 << 2),
}
public enum BootAction
{
    None = 0,
    [Description("Reset MCU")]
    ResetMCU,
    [Description("Erase FW")]
    EraseFW,
    [Description("Hold MCU")]
    HoldMCU,
    [Description("Continue Run")]
    ContinueRun,
    Count
}
public enum BootOTPSelection
{
    None = 0,
    [Description("FW")]
    FW,
    [Description("FW + BootKey")]
    FWBootKey,
    [Description("FW + BootKey + UID")]
    FWBootKeyUID,
    [Description("No Check")]
    NoCheck,
    Count
}


public enum ICIndex
{
    None = -1,
    SQ7101 = 0,
    SQ7103,
    SQ7131,
    SQ7133,
    SQ7135,
    SQ7613,
    SQ7615,
    SQ7617,
    SQ7653,
    SQ7705_ADM,
    SQ7705_USR,
    SQ7515,
    Count,
    /// <summary>
    /// Members after Count keep numbering from it, so SQ7708_C is 13, SQ7710_USR is 14 and
    /// SQ7711_USR is 15, all above Count (12).
    /// </summary>
    SQ7708_C,
    SQ7710_USR,
    SQ7711_USR
}

public enum TestItem
{ 
    None = 0,

    /// <summary>
    /// Items come in blocks of 16, each starting at a multiple of 16 plus 1, so value &gt;&gt; 4
    /// gives the block: USART3_TX_RX is 17, block 1; BUZZER_OFF is 102, block 6.
    /// </summary>
    VDD_EXT_DET = 1,
    DUT_PWR_DET,
    VIN_DET,

    USART3_TX_RX = 16 + 1,
    I2C1_SDA_SCL,
    USART1_TX_RX,
    SPI3_MOSI_MISO,
    SPI3_SCK_NSS,

    Internal_Flash = 32 + 1,
    Internal_EEPROM,
    Internal_SQ7101,
    Internal_ATECC608B,

    BLE = 48 + 1,
    WIFI,

    Dongle_SQ7101 = 64 + 1,
    Dongle_EEPROM,

    Power_CurrMax_ON = 80 + 1,
    Power_CurrMax_OFF,

    OLED_ON = 96 + 1,
    OLED_OFF,
    LED_ON,
    LED_OFF,
    BUZZER_ON,
    BUZZER_OFF,
}

#endregion
}

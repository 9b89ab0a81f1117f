/*
 * Names one-byte command codes and result codes as two enums with a byte underlying type, so each
 * member converts to exactly one byte; the file holds only constants and no behaviour.
 */
namespace brabevex.LinMonitor
{
    /// <summary>
    /// Having no access modifier, this enum is internal to its assembly, while ErrorCode is public.
    /// The values skip some numbers, so casting an arbitrary byte to Command can give a value that
    /// matches no member.
    /// </summary>
    enum Command : byte
    {
        PING                            = 0x00,
        GET_INFO                        = 0x01,
        RESET                           = 0x02,
        START_APPLICATION_FIRMWARE      = 0x06,
        START_BOOTLOADER_FIRMWARE       = 0x07,
        CLEAR_APPLICATION_FIRMWARE      = 0x08,
        WRITE_FLASH_PAGE                = 0x09,
        SET_BRABEVEX_SNR                   = 0x0A,
        GET_BRABEVEX_SNR                   = 0x0B,
        SET_DEVICE_NAME                 = 0x0C,
        GET_DEVICE_NAME                 = 0x0D,
        SET_NETWORK_CONFIGURATION       = 0x0E,
        GET_NETWORK_CONFIGURATION       = 0x0F,
        GET_GPIO_INFO                   = 0x14,
        SET_GPIO_DIRECTIONS             = 0x15,
        GET_GPIO_DIRECTIONS             = 0x16,
        SET_GPIO_OUTPUTS                = 0x17,
        GET_GPIO_OUTPUTS                = 0x18,
        GET_GPIO_INPUTS                 = 0x19,
        SET_GPIO_INPUT_REPORTING        = 0x1A,
        GET_GPIO_INPUT_REPORTING        = 0x1B,
        WAIT_GPIO_INPUTS                = 0x1C,
        SET_LIN_MONITORING              = 0x1E,
        GET_LIN_MONITORING              = 0x1F,
        SET_LIN_BAUD_RATE               = 0x20,
        GET_LIN_BAUD_RATE               = 0x21,
        /// <summary>
        /// Each value in this enum is unique. A new member reusing an existing value would make
        /// both names stand for the same byte.
        /// </summary>
        EVENT_LIN_DATA                  = 0x22,
        EVENT_LIN_BREAK                 = 0x23,
        EVENT_LIN_WAKEUP                = 0x24,
        EVENT_LIN_BUFFERED_TRIGGER      = 0x25,
        EVENT_LIN_OVERRUN               = 0x26,
        SET_EXTERNAL_VOLTAGES_REPORTING = 0x32,
        GET_EXTERNAL_VOLTAGES_REPORTING = 0x33,
        GET_EXTERNAL_VOLTAGES           = 0x34,
        PAUSE                           = 0x35,
        EVENT_GPIO_INPUT_REPORT         = 0x3C,
        EVENT_DEBUG_PRINT               = 0x3D,
        EVENT_EXTERNAL_VOLTAGES         = 0x3E,
    }

    /// <summary>
    /// Because the enum is byte-backed, casting any byte to it succeeds, and values above 7 then
    /// name no member.
    /// </summary>
    public enum ErrorCode : byte
    {
        /// <summary>
        /// Zero is also the default value of an ErrorCode field or a fresh array element, so an
        /// unset ErrorCode reads as OK.
        /// </summary>
        OK                  = 0,
        UNKNOWN_CMD         = 1,
        INVALID_LENGTH      = 2,
        INVALID_ARGUMENT    = 3,
        VOLTAGE_TOO_LOW     = 4,
        ALREADY_SET         = 5,
        NOT_SET             = 6,
        TIMEOUT             = 7,
    }
}

/*
 * Boiler types with explicit hexadecimal codes, where Unknown is 0 and the rest run without gaps
 * from 0x0001 to 0x0013.
 */
namespace Communication.Common.Data
{
    public enum BoilerType
    {
        Unknown = 0,
        F2     = 0x0001,
        TMC    = 0x0002,
        P2     = 0x0003,
        P4     = 0x0004,
        S1     = 0x0005,
        S3     = 0x0006,
        S4     = 0x0007,
        FHG    = 0x0008,
        TX     = 0x0009,
        T4     = 0x000A,
        SPDual = 0x000B,
        SPDualCompact  = 0x000C,
        P1     = 0x000D,
        TI     = 0x000E,
        /// <summary>
        /// 0x000F is 15 and 0x0010 is 16, so the sequence goes on unbroken up to NxG at 19.
        /// </summary>
        LM750_1000 = 0x000F,
        TM150_250  = 0x0010,
        TM320_500  = 0x0011,
        T4NxG = 0x0012,
        NxG = 0x0013
    }
}

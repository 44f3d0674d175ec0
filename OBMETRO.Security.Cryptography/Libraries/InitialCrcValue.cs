/*
 * Starting register values for a CRC; CRC16.ComputeChecksumCcitt seeds with NonZero1.
 */
namespace OBMETRO.Security.Cryptography.Libraries
{
    internal enum InitialCrcValue
    {
        Zeros = 0,
        NonZero1 = 0xffff,
        NonZero2 = 0x1d0f,
    }
}

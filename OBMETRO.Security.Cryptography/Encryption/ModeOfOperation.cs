/*
 * Names the two directions a cipher operation can run.
 */
namespace OBMETRO.Security.Cryptography.Encryption
{
    internal enum ModeOfOperation
    {
        Encrypt,
        Decrypt
    }
}

/*
 * Ranks password strength from worst to best; each level uses its own single bit.
 */
namespace OBMETRO.Security.Cryptography.Passwords
{
    public enum PasswordStrength
    {
        Terrible = 0x01,
        Bad = 0x02,
        Ok = 0x04,
        Good = 0x08,
        Excellent = 0x10
    }
}

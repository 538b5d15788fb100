using System.Security.Cryptography;
using System.Text;

namespace Thirai.Services;

///The grown-up PIN: only to keep someone from walking out of the viewer, not to keep secrets.
///
///Stored as a salted PBKDF2 hash (SHA-256), never the number itself. A 4-8 digit PIN is trivially
///brute-forceable offline whatever the work factor; the PIN guards the UI, not the computer.
public static class Pin
{
    /// <summary>
    /// 200,000 iterations make one check noticeably slow, which is why a lockout skips the hash
    /// entirely.
    /// </summary>
    const int Iterations = 200_000;
    const int MaxAttempts = 5;
    static readonly TimeSpan LockoutTime = TimeSpan.FromMinutes(1);
    static DateTime _lockedUntil = DateTime.MinValue;
    static int _failedAttempts;

    ///Zero when not locked out. Checked before the hash on every attempt so a held code pad is a no-op.
    public static TimeSpan LockedFor => _lockedUntil > DateTime.Now ? _lockedUntil - DateTime.Now : TimeSpan.Zero;

    public static (string Hash, string Salt) Create(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Convert.ToBase64String(Derive(pin, salt)), Convert.ToBase64String(salt));
    }

    public static bool Verify(string pin, string hash, string salt)
    {
        //Short-circuit before hashing: a locked pad just keeps saying no, it doesn't earn PBKDF2s
        if (LockedFor > TimeSpan.Zero) return false;

        var ok = CryptographicOperations.FixedTimeEquals(
            Derive(pin, Convert.FromBase64String(salt)),
            Convert.FromBase64String(hash));

        // A right PIN resets the count, so five failures in a row are needed to lock.
        if (ok) { _failedAttempts = 0; return ok; }

        //Counter lives in memory on purpose: a reboot clears it, which is fine for this threat model.
        if (++_failedAttempts >= MaxAttempts)
        {
            // The count starts again after each lockout, so each further five wrong tries earn
            // another minute.
            _failedAttempts = 0;
            _lockedUntil = DateTime.Now + LockoutTime;
        }
        return ok;
    }

    /// <summary>
    /// A 32-byte SHA-256 key from the UTF-8 PIN and its 16-byte salt; changing any of these makes
    /// every stored hash stop matching.
    /// </summary>
    static byte[] Derive(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, 32);
}

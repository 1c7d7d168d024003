/*
 * The app lock: an optional PIN that guards the deck while a broadcast runs unattended. The PIN is
 * kept only as a random salt and a PBKDF2 hash in SecureStore. The lock engages when the main
 * window loses focus while on air with a PIN set, and a correct PIN releases it. Wrong guesses are
 * counted so the lock screen can throttle them. Whether the presenter has been offered the lock
 * once (Prompted) is kept in SecureStore as well.
 */
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioEncoder.Core.Data;

/// <summary>PIN lock over the deck; locks on deactivation while on air.</summary>
public partial class AppLock : ObservableObject
{
    private const string PinKey = "lock_pin";
    private const string PromptedKey = "lock_prompted";
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int Iterations = 100_000;

    private bool _isLocked;

    /// <summary>True while a PIN is set.</summary>
    public bool Enabled => SecureStore.Get(PinKey) is not null;

    /// <summary>True from a deactivation on air until a correct PIN; raises PropertyChanged.</summary>
    public bool IsLocked
    {
        get => _isLocked;
        private set => SetProperty(ref _isLocked, value);
    }

    /// <summary>Wrong PINs since the last correct one.</summary>
    public int FailedAttempts { get; private set; }

    /// <summary>True once the presenter has been offered the lock.</summary>
    public bool Prompted => SecureStore.Get(PromptedKey) == "1";

    /// <summary>Remembers that the presenter has been offered the lock.</summary>
    public void MarkPrompted() => SecureStore.Set(PromptedKey, "1");

    /// <summary>
    /// Checks a PIN against the stored hash. A right one resets the count and unlocks; a wrong one
    /// (or any PIN while none is set) adds one to FailedAttempts.
    /// </summary>
    public bool Verify(string pin)
    {
        var stored = SecureStore.Get(PinKey)?.Split(':');
        if (stored is { Length: 2 })
        {
            var salt = Convert.FromBase64String(stored[0]);
            var hash = Convert.FromBase64String(stored[1]);
            if (CryptographicOperations.FixedTimeEquals(Hash(pin, salt), hash))
            {
                FailedAttempts = 0;
                IsLocked = false;
                return true;
            }
        }
        FailedAttempts++;
        return false;
    }

    /// <summary>Locks when the program is deactivated while on air and a PIN is set.</summary>
    public void OnActivationChanged(bool activated, bool onAir)
    {
        if (!activated && onAir && Enabled) IsLocked = true;
    }

    /// <summary>Sets the PIN (stored as salt and hash); null or empty clears it and unlocks.</summary>
    public void SetPin(string? pin)
    {
        if (string.IsNullOrEmpty(pin))
        {
            SecureStore.Remove(PinKey);
            IsLocked = false;
        }
        else
        {
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            SecureStore.Set(PinKey, Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(pin, salt)));
        }
        FailedAttempts = 0;
        OnPropertyChanged(nameof(Enabled));
    }

    private static byte[] Hash(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
}

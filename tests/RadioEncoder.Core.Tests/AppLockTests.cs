/*
 * The app lock's rules through the class the program uses: when it locks, how PIN guesses count,
 * and that SecureStore never holds the PIN as text.
 */
using System.Reflection;
using RadioEncoder.Core.Data;

namespace RadioEncoder.Core.Tests;

public class AppLockTests
{
    [Fact]
    public void Locks_only_when_deactivated_on_air_with_a_pin_and_a_right_pin_unlocks()
    {
        var appLock = new AppLock();
        appLock.SetPin(null);
        appLock.OnActivationChanged(false, onAir: true);
        Assert.False(appLock.IsLocked);

        appLock.SetPin("482913");
        Assert.True(appLock.Enabled);
        appLock.OnActivationChanged(false, onAir: false);
        Assert.False(appLock.IsLocked);
        var changed = new List<string?>();
        appLock.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        appLock.OnActivationChanged(false, onAir: true);
        Assert.True(appLock.IsLocked);
        Assert.Contains(nameof(AppLock.IsLocked), changed);

        Assert.False(appLock.Verify("0000"));
        Assert.False(appLock.Verify("482914"));
        Assert.Equal(2, appLock.FailedAttempts);
        Assert.True(appLock.IsLocked);
        Assert.True(appLock.Verify("482913"));
        Assert.Equal(0, appLock.FailedAttempts);
        Assert.False(appLock.IsLocked);

        appLock.SetPin("");
        Assert.False(appLock.Enabled);
        Assert.False(appLock.Verify("482913"));
    }

    [Fact]
    public void Pin_is_kept_only_as_a_hash()
    {
        var appLock = new AppLock();
        appLock.SetPin("739146");
        var store = typeof(SecureStore);
        var gate = (Lock)store.GetField("Gate", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        string[] values;
        using (gate.EnterScope())
            values = ((Dictionary<string, string>)store.GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Values.ToArray();
        Assert.NotEmpty(values);
        Assert.DoesNotContain(values, v => v.Contains("739146"));
        Assert.True(new AppLock().Verify("739146"));
        appLock.SetPin(null);
    }
}

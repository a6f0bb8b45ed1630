namespace JazzRadio.Core.Input;

/// <summary>
/// Edge-detects global hotkeys from a key-state poller: an action fires once when its key goes
/// down, and not again until the key is released. Keys are Win32 virtual-key codes, so the same
/// binding can be shared across actions.
/// </summary>
public sealed class HotkeyDispatcher
{
    private readonly IReadOnlyList<KeyValuePair<RadioAction, int>> bindings;
    private readonly HashSet<int> held = new();

    public HotkeyDispatcher(IReadOnlyDictionary<RadioAction, int> bindings)
    {
        // Disabled bindings are dropped once here, so Poll never queries key code 0.
        this.bindings = (bindings ?? throw new ArgumentNullException(nameof(bindings)))
            .Where(b => b.Value != KeyMap.None)
            .ToList();
    }

    /// <summary>Polls the keys once and returns the actions that fired on this pass.</summary>
    public IReadOnlyList<RadioAction> Poll(Func<int, bool> isDown, bool enabled)
    {
        // Clearing held keys while disabled means a key that is still down when polling is
        // re-enabled fires at once.
        if (!enabled)
        {
            this.held.Clear();
            return Array.Empty<RadioAction>();
        }

        var fired = new List<RadioAction>();
        // Shared keys are checked once per pass, so one press fires every action bound to it.
        foreach (var key in this.bindings.Select(b => b.Value).Distinct())
        {
            var down = isDown(key);
            // Add returns false while the key is already held, which suppresses auto-repeat.
            if (down && this.held.Add(key))
            {
                fired.AddRange(this.bindings.Where(b => b.Value == key).Select(b => b.Key));
            }
            else if (!down)
            {
                _ = this.held.Remove(key);
            }
        }

        return fired;
    }
}

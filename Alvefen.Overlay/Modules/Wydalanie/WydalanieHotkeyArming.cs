/*
 * Keeps a hotkey registration in step with whether the card is currently offered: each time that
 * availability changes it calls the registrar with the new value and then raises Changed.
 */
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Modules.Wydalanie;

public sealed class WydalanieHotkeyArming : IDisposable
{
    private readonly CurrentPlayerState _player;
    private readonly WydalanieCardState _card;
    private readonly Action<bool> _registrar;

    public WydalanieHotkeyArming(CurrentPlayerState player, WydalanieCardState card,
        Action<bool> registrar)
    {
        _player = player;
        _card = card;
        _registrar = registrar;
        // Armed starts false, and nothing is registered until the first update or an explicit
        // Sync.
        _player.WydalanieUpdated += OnUpdated;
    }

    public bool Available => _card.Offered(_player.Wydalanie, _player.WydalanieReceivedAt);

    public bool Armed { get; private set; }

    public event EventHandler? Changed;

    private void OnUpdated(object? sender, EventArgs e) => Sync();

    public bool Sync()
    {
        var available = Available;
        // Returns false without calling the registrar when nothing changed, so repeated updates
        // don't re-register.
        if (available == Armed)
            return false;

        Armed = available;
        _registrar(available);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Dispose()
    {
        _player.WydalanieUpdated -= OnUpdated;
    }
}

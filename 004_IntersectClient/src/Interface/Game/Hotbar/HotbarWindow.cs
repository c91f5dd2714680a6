using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Techniques;

namespace Intersect.Client.Interface.Game.Hotbar;

/// <summary>
/// The HUD's hotbar (the « raccourcis » piece): one case per hotbar slot, under the player's life
/// and ki, where the layout puts it.
/// </summary>
public sealed class HotbarWindow : Base
{
    /// <summary>The piece's size at scale 1, as the layout editor knows it.</summary>
    private const int PieceWidth = 562, PieceHeight = 70;

    private const int CaseSize = 48, CaseGap = 6;

    private readonly List<HotbarItem> _items = [];

    public HotbarWindow(Base parent) : base(parent, nameof(HotbarWindow))
    {
        MouseInputEnabled = true;
        for (var index = 0; index < Math.Max(0, Options.Instance.Player.HotbarSlotCount); index++)
        {
            _items.Add(new HotbarItem(this, index));
        }
    }

    public IReadOnlyList<HotbarItem> Items => _items;

    public void Update()
    {
        if (Parent is not { } screen)
        {
            return;
        }

        var hidden = Globals.Me == null || Disposition.Masquee(Disposition.Piece.Raccourcis);
        var place = Disposition.Poser(Disposition.Piece.Raccourcis, PieceWidth, PieceHeight, (screen.Width - PieceWidth) / 2, screen.Height - 80, screen, !hidden);
        if (X != place.X || Y != place.Y || Width != PieceWidth || Height != PieceHeight)
        {
            SetBounds(place.X, place.Y, PieceWidth, PieceHeight);
        }

        // The cases are centred in the piece, side by side.
        var left = (PieceWidth - (_items.Count * (CaseSize + CaseGap) - CaseGap)) / 2;
        for (var index = 0; index < _items.Count; index++)
        {
            _items[index].SetBounds(left + index * (CaseSize + CaseGap), (PieceHeight - CaseSize) / 2, CaseSize, CaseSize);
        }

        IsHidden = hidden;

        // The keys fire their cases in the world: not while typing, while a charte screen or window holds the
        // shortcuts, nor while the player is busy; of cases held together, the one the shortcut record retains.
        var free = Globals.Me is { IsBusy: false } && !Interface.HasInputFocus() && !CharteScreen.EstOuvert && !FenetreCharte.RetientLesRaccourcis;
        var meant = free ? Entities.Heritage.Appuis.CaseTenueDeLaBarre() : -1;
        foreach (var item in _items)
        {
            item.UpdateKey(item.SlotIndex == meant);
        }
    }
}

using Intersect.Client.Interface.Game.Clan;
using Intersect.Client.Interface.Game.Friends;
using Intersect.Client.Interface.Game.Groupe;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The windows of the social side the menu opens: the friends, the party and the clan.
/// </summary>
public sealed partial class GameMenu
{
    private FenetreAmis? _amis;

    private FenetreGroupe? _groupe;

    private FenetreClan? _clan;

    public bool FriendsOpen => _amis is { IsHidden: false };

    public bool PartyOpen => _groupe is { IsHidden: false };

    public bool GuildOpen => _clan is { IsHidden: false };

    public void ToggleFriendsWindow()
    {
        _news.Remove(MenuBadge.Friends);
        Toggle(_amis ??= new FenetreAmis(_ui.GameCanvas));
    }

    public void TogglePartyWindow()
    {
        _news.Remove(MenuBadge.Party);
        Toggle(_groupe ??= new FenetreGroupe(_ui.GameCanvas));
    }

    public void ToggleGuildWindow()
    {
        _news.Remove(MenuBadge.Guild);
        _clan ??= new FenetreClan(_ui.GameCanvas);
        if (_clan.IsHidden)
        {
            _clan.Open();
        }
        else
        {
            _clan.Hide();
        }
    }

    private static void Toggle(Framework.Gwen.Control.Base window)
    {
        if (window.IsHidden)
        {
            window.Show();
        }
        else
        {
            window.Hide();
        }
    }

    /// <summary>Each frame: the open windows place their fields.</summary>
    private void UpdateSocial()
    {
        _amis?.Update();
        _groupe?.Update();
        _clan?.Update();
    }
}

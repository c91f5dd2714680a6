using Intersect.Client.General;
using Intersect.Client.Interface.Game.Clan;
using Intersect.Client.Interface.Game.Friends;
using Intersect.Client.Interface.Game.Groupe;
using Intersect.Client.Interface.Game.Quetes;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The windows of the quests and of the social side the menu opens: the journal (and the quest or
/// contract a tracker card points at), the friends, the party and the clan.
/// </summary>
public sealed partial class GameMenu
{
    private FenetreJournal? _journal;

    private FenetreAmis? _amis;

    private FenetreGroupe? _groupe;

    private FenetreClan? _clan;

    /// <summary>What the journal last saw: the quests' table and when the contracts last came.</summary>
    private (object? Quests, long Wanted, long Ribbon) _journalSeen;

    public bool JournalOpen => _journal is { IsHidden: false };

    public bool FriendsOpen => _amis is { IsHidden: false };

    public bool PartyOpen => _groupe is { IsHidden: false };

    public bool GuildOpen => _clan is { IsHidden: false };

    private FenetreJournal Journal => _journal ??= new FenetreJournal(_ui.GameCanvas);

    public void ToggleQuestsWindow()
    {
        _news.Remove(MenuBadge.Quests);
        Toggle(Journal);
    }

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

    /// <summary>Opens the journal on a quest.</summary>
    public void OpenQuest(Guid questId)
    {
        _news.Remove(MenuBadge.Quests);
        Journal.ShowQuest(questId);
    }

    /// <summary>Opens the journal on a contract (a bounty, a criminal, a Red Ribbon contract).</summary>
    public void OpenContract(string key)
    {
        _news.Remove(MenuBadge.Quests);
        Journal.ShowContract(key);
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

    /// <summary>Each frame: the journal hears of new quests or contracts, the open windows place their fields.</summary>
    private void UpdateSocial()
    {
        var seen = ((object?)Globals.Me?.QuestProgress, Globals.WantedContractsAt, Globals.RibbonContractAt);
        if (seen != _journalSeen)
        {
            _journalSeen = seen;
            TrackedQuests.Observe();
            _journal?.Update(true);
        }

        _amis?.Update();
        _groupe?.Update();
        _clan?.Update();
    }
}

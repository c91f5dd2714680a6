using Intersect.Client.General;
using Intersect.Client.Interface.Game.DescriptionWindows;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Panoplies;
using Intersect.Models;

namespace Intersect.Client.Entities;

/// <summary>
/// Suit le nombre de pièces portées de chaque panoplie, pour annoncer un palier quand on l'atteint.
///
/// Une pièce retirée réduit ce compte sans rien annoncer : seul un palier nouvellement atteint, à la
/// remontée, est annoncé — jamais un retrait.
///
/// À la connexion, tout l'équipement arrive d'un coup et ferait monter chaque panoplie jusqu'à ses paliers,
/// comme s'il venait d'être porté. Pendant les premières secondes après l'arrivée d'un joueur, les paliers
/// atteints ne sont retenus que comme l'état de départ — seul un équipement porté plus tard est annoncé.
/// </summary>
public static class PanoplieSuivi
{
    /// <summary>
    /// For 5 s after a new player id is first seen, reached tiers only set the baseline.
    /// </summary>
    private const long SilenceALaConnexionMs = 5000;
    private static Guid _joueur;
    private static long _depuis;
    private static Dictionary<Guid, int> _pieces = new();

    /// <summary>Un objet vient d'être porté — un palier peut s'atteindre.</summary>
    public static void ApresEquipement()
    {
        Verifier(annoncer: true);
    }

    /// <summary>Le sac vient de recevoir son contenu — le compte est mis à jour sans annonce.</summary>
    public static void ApresSacComplet()
    {
        Verifier(annoncer: false);
    }

    private static void Verifier(bool annoncer)
    {
        if (Globals.Me is not { } me)
        {
            return;
        }

        var portes = new HashSet<Guid>();
        foreach (var slot in me.MyEquipment)
        {
            // Negative or out-of-range slot indices mean an empty or stale slot and are skipped.
            if (slot < 0 || slot >= me.Inventory.Length)
            {
                continue;
            }

            var objet = me.Inventory[slot];
            if (objet?.ItemId is { } id && id != Guid.Empty)
            {
                portes.Add(id);
            }
        }

        var compte = PanoplieDescriptor.Lookup.Values.OfType<PanoplieDescriptor>().ToDictionary(
            set => set.Id,
            set => set.PiecesPortees(portes)
        );

        var maintenant = Timing.Global.Milliseconds;
        // The silence window starts on the first check for this player id, not at login itself.
        if (_joueur != me.Id)
        {
            _joueur = me.Id;
            _depuis = maintenant;
        }

        if (maintenant - _depuis < SilenceALaConnexionMs)
        {
            annoncer = false;
        }

        if (annoncer)
        {
            foreach (var (idPanoplie, pieces) in compte)
            {
                // A set seen for the first time counts from 0. Only a rise in the count can
                // announce anything.
                var avant = _pieces.GetValueOrDefault(idPanoplie);
                if (pieces <= avant || PanoplieDescriptor.Get(idPanoplie) is not { } panoplie)
                {
                    continue;
                }

                var pied = panoplie.Items.Select(ItemDescriptor.Get).FirstOrDefault(descriptor => descriptor is not null)?.Icon ?? string.Empty;
                // Each tier crossed in this one rise is announced once, in ascending order.
                // Example: going from 1 to 4 pieces announces tiers 2, 3 and 4.
                foreach (var bonus in panoplie.Bonuses.Where(bonus => bonus.Pieces > avant && bonus.Pieces <= pieces).OrderBy(bonus => bonus.Pieces))
                {
                    var effet = string.Join(" · ", ItemDescriptionWindow.Lignes(bonus));
                    LootFeedback.OnPanoplie(
                        panoplie.Name,
                        pied,
                        Strings.ItemDescription.SetBonusActive.ToString(bonus.Pieces, effet).ToUpperInvariant()
                    );
                }
            }
        }

        // The baseline is replaced on every call, including silent ones. This way, pieces removed
        // during the silence do not re-announce their tiers later.
        _pieces = compte;
    }
}

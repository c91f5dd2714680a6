/*
 * Handles the client side of decor breaking: it keeps the part states the server sends for each
 * map, applies hit packets at once or after their delay, and spawns the visual effects of each
 * hit. Recevoir(CasseEtatsPacket) replaces a map's whole state set. Recevoir(CasseCoupPacket)
 * either queues the hit in Differes, which SortirLesDifferes drains once it is due, or passes it
 * to Appliquer, which updates that one part and then plays its effects. Etats, Versions and
 * VersionsObjets are changed here only under Verrou, and each change bumps a per-map and a
 * per-object counter so cached readers such as ObjetsTouches can tell when they are stale.
 * Geometry comes from a catalogue that is loaded once in the background, and it is withheld when
 * the catalogue's generation tag differs from the server's.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Intersect.Client.Core;
using Intersect.Client.General;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Input;
using Intersect.Client.Interface.Game;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Configuration;
using Intersect.Core;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Network.Packets.Server;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

/// <summary>
/// Effets de bord cote client de la casse des decors : sons, eclats, et regles locales pendant le coup.
/// Les points de vie et les partitions, eux, viennent du serveur (CasseEtatsPacket), autoritaire :
/// on ne les invente jamais ici, on s'y aligne - avec une marge, pour absorber la latence.
/// </summary>
public static partial class Casse
{
    /// <summary>
    /// Spawns the visual and wind effects of one hit, chosen by the genre of the object that was
    /// hit. Only fire hits count as strong, which raises flash size and particle counts. The
    /// parameter avant is the part's state before the hit, so the wall debris and the fall at the
    /// end depend on whether the part was already Abattu.
    /// </summary>
    private static void EffetDeChoc(MapInstance carte, CasseCarte reperee, CasseCoupPacket paquet, CasseEtat avant, int pointsAvant)
    {
        var objet = reperee.Objets[paquet.Objet];
        var t = Secondes(Timing.Global.Milliseconds);
        var x = carte.X + paquet.X;
        var y = carte.Y + paquet.Y;
        var graine = paquet.Graine;
        var fort = paquet.Coup == CasseCoup.Feu;

        NoterBarre(carte, reperee, paquet, pointsAvant, t);
        EclairsDesChocs.Add(new EclairDeChoc(x, y, t, fort ? 7f : 3f));
        // The flash list is capped at 24 entries and drops the oldest one first, so a burst of
        // hits keeps the latest flashes.
        if (EclairsDesChocs.Count > 24)
        {
            EclairsDesChocs.RemoveAt(0);
        }

        var (gauche, droite, _, bas) = Contour(reperee, paquet.Objet);

        if (EstVegetal(objet.Genre))
        {
            float piedX, piedY;
            // A part index that is out of range, including a negative one, falls back to a foot
            // point 22 pixels below the impact.
            if (paquet.Partie < 0 || paquet.Partie >= objet.Parties.Length)
            {
                piedX = x;
                piedY = y + 22f;
            }
            else
            {
                piedX = carte.X + objet.Parties[paquet.Partie].Item1;
                piedY = carte.Y + objet.Parties[paquet.Partie].Item2;
            }

            Gerbes.Add(new Gerbe(GenreDeGerbe.Eclats, x, y, t, graine + 2, 112, 78, 46));
            // Fire hits that leave the plant standing also shed leaves. Vines drop them from just
            // above the foot, other plants from CimeHaut and 38 pixels up. The second spray starts
            // 0.06 s later, and the wind is shaken at the foot.
            if (fort && paquet.Etat != CasseEtat.Abattu)
            {
                var basse = objet.Genre == CasseGenre.Vigne;
                Gerbes.Add(new Gerbe(GenreDeGerbe.Feuilles, piedX, piedY - (basse ? 10f : CimeHaut), t, graine, 0, 0, 0));
                Gerbes.Add(new Gerbe(GenreDeGerbe.Feuilles, piedX + 10f, piedY - (basse ? 8f : 38f), t + 0.06, graine + 5, 0, 0, 0));
                Gerbes.Add(new Gerbe(GenreDeGerbe.Poudre, x, piedY - 2f, t, graine + 3, 0, 0, 0));
                Vent.Secouer(x, piedY, 1.3f, 1f);
            }
        }
        else if (objet.Genre == CasseGenre.Metal)
        {
            EtincellesDesCoups.Add(new Etincelles(x, y, graine, fort ? 10 : 5, t, t + 0.45));
            if (fort)
            {
                FumeesDesCoups.Add(new Fumee(x, y - 3f, graine, 0.3f, t, t + 1d, t + 4d));
            }
        }
        else if (avant != CasseEtat.Abattu)
        {
            // Wall debris takes the colour sampled at the impact and falls back to a fixed colour
            // when none is found. It lands two pixels below the object's bottom edge, is given the
            // object's width capped at 60, and gets 24 rather than 6 on fire hits.
            var (rouge, vert, bleu) = CouleurAu(carte, objet, paquet.X, paquet.Y) ?? ((byte)150, (byte)140, (byte)125);
            EclatsDesMurs.Add(new EclatsDeMur(x, y, carte.Y + bas + 2f, rouge, vert, bleu, graine, fort ? 24 : 6, t, MathF.Min(60f, droite - gauche), carte.Id, paquet.Objet));
            Gerbes.Add(new Gerbe(GenreDeGerbe.Poudre, x, y, t, graine, 0, 0, 0));
            // Non-fire hits add sparks, except on organs.
            if (!fort && objet.Genre != CasseGenre.Orgue)
            {
                EtincellesDesCoups.Add(new Etincelles(x, y, graine + 1, 4, t, t + 0.3));
            }
        }

        // Only the hit that first turns the part into Abattu starts the fall. Organs, vigneron
        // objects and rocky stone also break into pieces at the impact column.
        if (avant != CasseEtat.Abattu && paquet.Etat == CasseEtat.Abattu)
        {
            Tombe(carte, reperee, paquet.Objet, objet, Timing.Global.Milliseconds, t);
            if (objet.Genre is CasseGenre.Orgue or CasseGenre.Vigneron || objet.Rocher && objet.Genre == CasseGenre.Pierre)
            {
                EnMorceaux(carte, reperee, paquet.Objet, paquet.X, Timing.Global.Milliseconds);
            }
        }
    }

    private static void DessinerEclairsDesChocs(IGameTexture pixel, double T)
    {
        if (EclairsDesChocs.Count == 0)
        {
            return;
        }

        // Expired flashes are pruned here, so the list only shrinks while flashes are being drawn.
        EclairsDesChocs.RemoveAll(eclair => T - eclair.T > EclairDuree);

        foreach (var eclair in EclairsDesChocs)
        {
            // avance runs from 0 to 1 over EclairDuree. A flash stamped later than T gives a
            // negative value and is skipped.
            var avance = (T - eclair.T) / EclairDuree;
            if (avance < 0d)
            {
                continue;
            }

            // Each flash is drawn as an ellipse made of 1-pixel rows. Its radius grows from 0.6 to
            // 1.2 times Rayon while opacity falls from 0.85 to 0, and the half-height is 0.8 of
            // the radius rounded up. For Rayon 3 at avance 0, the radius is 1.8 and the
            // half-height is 2, giving rows 1, 3, 3, 3 and 1 pixels wide.
            var rayon = eclair.Rayon * (0.6 + 0.6 * avance);
            var opacite = 0.85 * (1d - avance);
            var demiHauteur = (int)Math.Ceiling(rayon * 0.8);
            for (var ligne = -demiHauteur; ligne <= demiHauteur; ligne++)
            {
                // The half-width follows the ellipse equation and is floored. A width of twice the
                // half-width plus one keeps the row centred on eclair.X.
                var demiLargeur = Math.Floor(rayon * Math.Sqrt(Math.Max(0d, 1d - (double)(ligne * ligne) / (demiHauteur * demiHauteur))));
                Point(pixel, eclair.X - demiLargeur, eclair.Y + ligne, (float)(demiLargeur * 2d + 1d), 1f, opacite, 255, 250, 230);
            }
        }
    }

    /// <summary>Les reglages de la casse des decors.</summary>
    private static CasseOptions Reglages => Options.Instance.Casse;

    /// <summary>
    /// Le catalogue des decors casables, charge en tache de fond au premier usage.
    /// En attendant, il vaut null.
    /// </summary>
    private static CasseDonnees? Donnees
    {
        get
        {
            if (_donnees is not null)
            {
                return _donnees;
            }

            // Interlocked.Exchange lets only the first caller start the load. Later callers get
            // _donnees, which stays null until the task stores it.
            if (Interlocked.Exchange(ref _chargement, 1) == 1)
            {
                return _donnees;
            }

            // The file is read off the caller's thread from ResourcesDirectory. A read failure is
            // logged and leaves _donnees null, and because _chargement stays 1 this getter does
            // not try again.
            _ = Task.Run(() =>
            {
                try
                {
                    _donnees = CasseDonnees.Lire(Path.Combine(ClientConfiguration.ResourcesDirectory, Reglages.Fichier));
                }
                catch (Exception exception)
                {
                    ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Casse des decors : casse.json illisible");
                }
            });

            return null;
        }
    }

    /// <summary>
    /// La geometrie de casse d'une carte - null si la casse est coupee, si le catalogue n'est pas
    /// encore charge, ou si le client et le serveur n'ont pas le meme casse.json : mieux vaut une
    /// casse coupee qu'une bosse sur un mur differente de celle que le coup montre.
    /// </summary>
    internal static CasseCarte? CarteDe(MapInstance carte)
    {
        // Any one of these conditions makes the map's geometry unusable, and callers then skip
        // effects and anchoring.
        if (!Reglages.Active || Donnees is not { } donnees || Desaccord(donnees) || !donnees.Cartes.TryGetValue(carte.Id, out var reperee))
        {
            return null;
        }

        // La geometrie ne vaut que si sa signature est celle de la carte chargee.
        return reperee.Signature == carte.CasseSignature ? reperee : null;
    }

    private static bool Desaccord(CasseDonnees donnees)
    {
        // A mismatch exists only once the server has sent a non-empty generation tag that differs
        // ordinally from the local one. Until then the local catalogue is used.
        if (string.IsNullOrEmpty(_genereServeur) || string.Equals(_genereServeur, donnees.Genere, StringComparison.Ordinal))
        {
            return false;
        }

        // The warning is logged once, until Oublier clears _desaccordSignale.
        if (!_desaccordSignale)
        {
            _desaccordSignale = true;
            ApplicationContext.Context.Value?.Logger.LogWarning(
                "Casse des decors coupee : casse.json du client ({Client}) different de celui du serveur ({Serveur})",
                donnees.Genere,
                _genereServeur
            );
        }

        return true;
    }

    internal static int Version(Guid carte)
    {
        lock (Verrou)
        {
            // Returns 0 for a map that has never changed.
            return Versions.GetValueOrDefault(carte);
        }
    }

    /// <summary>La version des seules rangees touchees : plus fine que <see cref="Version" /> - ce que sort d'une
    /// rangee preservee ne bouge jamais.</summary>
    internal static int VersionObjet(Guid carte, int objet)
    {
        lock (Verrou)
        {
            return VersionsObjets.GetValueOrDefault((carte, objet));
        }
    }

    /// <summary>
    /// The caller must hold Verrou. Missing counters start from 0, so the first change of a map or
    /// object sets it to 1.
    /// </summary>
    private static void Changer(Guid carte, int objet)
    {
        Versions[carte] = Versions.GetValueOrDefault(carte) + 1;
        VersionsObjets[(carte, objet)] = VersionsObjets.GetValueOrDefault((carte, objet)) + 1;
    }

    /// <summary>
    /// Recevoir compares this time with the next state packet for the map to decide whether it is a
    /// resumption within 3000 ms.
    /// </summary>
    internal static void NoterVue(Guid carte, long maintenant) => DernieresVues[carte] = maintenant;

    /// <summary>L'etat connu d'une partition - null si personne (le serveur) ne l'a signalee.</summary>
    internal static EtatPartie? EtatDe(Guid carte, int objet, int partie)
    {
        lock (Verrou)
        {
            return Etats.TryGetValue(carte, out var etats) && etats.TryGetValue((objet, partie), out var etat)
                ? etat
                : null;
        }
    }

    internal static Dictionary<int, List<(int Partie, EtatPartie Etat)>> ObjetsTouches(Guid carte)
    {
        var version = Version(carte);
        // The grouping is cached per map against its version. While Version is unchanged, the same
        // dictionary instance is returned to every caller, and any change that bumps the version
        // causes a rebuild from Etats. Touches itself is accessed outside Verrou.
        if (Touches.TryGetValue(carte, out var memorise) && memorise.Item1 == version)
        {
            return memorise.Item2;
        }

        var touches = LireTouches(carte);
        Touches[carte] = (version, touches);

        return touches;
    }

    private static Dictionary<int, List<(int Partie, EtatPartie Etat)>> LireTouches(Guid carte)
    {
        var touches = new Dictionary<int, List<(int Partie, EtatPartie Etat)>>();
        lock (Verrou)
        {
            // A map with no states gives an empty grouping. Otherwise each object maps to the list
            // of its part states.
            if (!Etats.TryGetValue(carte, out var etats))
            {
                return touches;
            }

            foreach (var ((objet, partie), etat) in etats)
            {
                if (!touches.TryGetValue(objet, out var liste))
                {
                    touches[objet] = liste = [];
                }

                liste.Add((partie, etat));
            }
        }

        return touches;
    }

    // Les etats de casse d'une carte, envoyes par le serveur, remplacent ceux qu'on connaissait.
    public static void Recevoir(CasseEtatsPacket paquet)
    {
        var maintenant = Timing.Global.Milliseconds;

        // A packet with an empty tag keeps the previous server tag, so it does not reset the
        // mismatch check in Desaccord.
        if (!string.IsNullOrEmpty(paquet.Genere))
        {
            _genereServeur = paquet.Genere;
        }

        // A la premiere reception d'une carte depuis plus de trois secondes, les partitions d'une
        // vie passee sont oubliees.
        var reprise = DernieresVues.TryGetValue(paquet.MapId, out var vue) && maintenant - vue < 3000;

        lock (Verrou)
        {
            var nouveaux = new Dictionary<(int Objet, int Partie), EtatPartie>();
            // On a resumption, the stored part entries are reused and keep their Depuis and
            // anything not overwritten below. Otherwise every part starts fresh with Depuis set
            // 60000 ms back.
            var existants = reprise ? Etats.GetValueOrDefault(paquet.MapId) : null;

            foreach (var etat in paquet.Etats ?? [])
            {
                var precedent = existants?.GetValueOrDefault((etat.Objet, etat.Partie)) ?? new EtatPartie { Depuis = maintenant - 60000 };

                // `Depuis` reste le repere de l'effet : seul un changement d'etat remet l'horloge.
                if (precedent.Etat != etat.Etat)
                {
                    // A part newly on fire gets Depuis set back by the server's FeuMs, clamped at
                    // 0. At now 10000 with FeuMs 1500, Depuis becomes 8500.
                    precedent.Depuis = etat.Etat == CasseEtat.Feu
                        ? maintenant - Math.Max(0, etat.FeuMs)
                        : maintenant - 60000;
                }

                precedent.Etat = etat.Etat;
                precedent.Points = etat.Points;
                precedent.Max = etat.PointsMax;
                precedent.Tranche = etat.Tranche;
                precedent.Couche = etat.Couche;
                nouveaux[(etat.Objet, etat.Partie)] = precedent;
            }

            // When Heritage is active, the grooves pass through Heritage.Marques first, and its
            // result is what RecevoirSillons stores.
            var sillonsAJour = paquet.Sillons ?? [];
            if (Entities.Heritage.Actif)
            {
                sillonsAJour = Entities.Heritage.Marques.RecevoirLaCarte(paquet.MapId, sillonsAJour);
            }

            RecevoirSillons(paquet.MapId, sillonsAJour, maintenant);

            // Objects that had states before this packet are included, so an object whose parts
            // all went back to intact still gets its object version bumped.
            var objetsTouches = nouveaux.Keys.Select(cle => cle.Objet).ToHashSet();
            if (Etats.TryGetValue(paquet.MapId, out var anciens))
            {
                objetsTouches.UnionWith(anciens.Keys.Select(cle => cle.Item1));
            }

            // A map left with no states is removed instead of being kept as an empty entry.
            if (nouveaux.Count == 0)
            {
                Etats.Remove(paquet.MapId);
            }
            else
            {
                Etats[paquet.MapId] = nouveaux;
            }

            Versions[paquet.MapId] = Versions.GetValueOrDefault(paquet.MapId) + 1;
            foreach (var objetTouche in objetsTouches)
            {
                VersionsObjets[(paquet.MapId, objetTouche)] = VersionsObjets.GetValueOrDefault((paquet.MapId, objetTouche)) + 1;
            }
        }

        // The map is notified after the lock is released, and only if it is loaded.
        var carte = MapInstance.Get(paquet.MapId);

        carte?.CasseChangee();
    }

    private static void SortirLesDifferes(long maintenant)
    {
        if (Differes.Count == 0)
        {
            return;
        }

        // Due entries are copied first, then removed from the queue, then applied in queue order.
        // This keeps the order of hits on one object.
        var dus = Differes.Where(d => d.Item1 <= maintenant).ToList();
        if (dus.Count == 0)
        {
            return;
        }

        Differes.RemoveAll(d => d.Item1 <= maintenant);

        foreach (var (_, paquet) in dus)
        {
            Appliquer(paquet);
        }
    }

    public static void Recevoir(CasseCoupPacket paquet)
    {
        // Un resultat sans delai attend derriere les resultats deja differes du meme objet.
        var enAttente = Differes.Any(d => d.Item2.MapId == paquet.MapId && d.Item2.Objet == paquet.Objet);

        // A delayed hit is queued for DelaiMs from now, but only while fewer than 256 are queued.
        // Past that limit it is handled like an undelayed hit.
        if (paquet.DelaiMs > 0 && Differes.Count < 256)
        {
            Differes.Add((Timing.Global.Milliseconds + paquet.DelaiMs, paquet));
        }
        else if (enAttente)
        {
            // An undelayed hit on an object that still has queued hits takes their latest due
            // time. With hits due at 1200 and 1500, it is queued at 1500, and since it is appended
            // last it runs after them.
            var derniere = Differes.Where(d => d.Item2.MapId == paquet.MapId && d.Item2.Objet == paquet.Objet).Max(d => d.Item1);
            Differes.Add((derniere, paquet));
        }
        else
        {
            Appliquer(paquet);
        }
    }

    private static void Appliquer(CasseCoupPacket paquet)
    {
        var maintenant = Timing.Global.Milliseconds;

        Presser();

        // Le point d'impact est accroche a l'objet touche avant l'application du coup.
        if (!paquet.Reflet && paquet.Coup is CasseCoup.Feu or CasseCoup.Tombe)
        {
            if (MapInstance.Get(paquet.MapId) is { } carteAncree && CarteDe(carteAncree) is { } geometrieAncree && paquet.Objet >= 0 && paquet.Objet < geometrieAncree.Objets.Length)
            {
                var ancre = Accrocher(carteAncree, geometrieAncree.Objets[paquet.Objet], paquet.X, paquet.Y, paquet.Coup == CasseCoup.Feu ? 14 : 6, geometrieAncree.Objets[paquet.Objet].Genre is CasseGenre.Colonne or CasseGenre.Rocher or CasseGenre.Vigne);
                (paquet.X, paquet.Y) = ancre;
            }
        }

        CasseEtat precedent;
        int pointsAvant;
        lock (Verrou)
        {
            if (!Etats.TryGetValue(paquet.MapId, out var etats))
            {
                Etats[paquet.MapId] = etats = [];
            }

            // With no stored entry, the hit is treated as landing on an intact part at PointsMax.
            // These before-values go to Effet.
            etats.TryGetValue((paquet.Objet, paquet.Partie), out var avant);
            precedent = avant?.Etat ?? CasseEtat.Intact;
            pointsAvant = avant?.Points ?? paquet.PointsMax;

            // An Intact result drops the part entry, and the map entry too when it was the last
            // one, so Etats holds no empty maps here either.
            if (paquet.Etat == CasseEtat.Intact)
            {
                etats.Remove((paquet.Objet, paquet.Partie));
                if (etats.Count == 0)
                {
                    Etats.Remove(paquet.MapId);
                }
            }
            else
            {
                // A new entry starts its clock now. An existing entry resets Depuis only when its
                // state changes.
                avant ??= etats[(paquet.Objet, paquet.Partie)] = new EtatPartie { Depuis = maintenant };

                if (avant.Etat != paquet.Etat)
                {
                    avant.Depuis = maintenant;
                }

                avant.Etat = paquet.Etat;
                avant.Points = paquet.Points;
                avant.Max = paquet.PointsMax;
                // Only slicing hits set Tranche and Couche. Other hits keep the values already
                // stored.
                if (paquet.Coup == CasseCoup.Tranche)
                {
                    avant.Tranche = true;
                    avant.Couche = paquet.Couche;
                }

                // Les points d'impact des coups directs sont gardes, douze au plus.
                if (!paquet.Reflet && paquet.Coup is CasseCoup.Hache or CasseCoup.Eclats or CasseCoup.Feu or CasseCoup.Tombe && avant.Coups.Count < 12)
                {
                    avant.Coups.Add((paquet.X, paquet.Y, paquet.Graine, paquet.Coup));
                }
            }

            // Versions are bumped for Intact results too, so cached groupings drop the removed
            // part.
            Changer(paquet.MapId, paquet.Objet);
        }

        var carte = MapInstance.Get(paquet.MapId);
        carte?.CasseChangee();

        // Reflection hits end here. They update the state and may replay the fall, but they play
        // no hit effects and raise no alert.
        if (paquet.Reflet)
        {
            // Un reflet ne rejoue que la chute de l'objet.
            if (precedent != CasseEtat.Abattu && paquet.Etat == CasseEtat.Abattu && carte is not null)
            {
                var geometrie = CarteDe(carte);
                if (geometrie is not null && paquet.Objet >= 0 && paquet.Objet < geometrie.Objets.Length)
                {
                    Tombe(carte, geometrie, paquet.Objet, geometrie.Objets[paquet.Objet], maintenant, Secondes(maintenant));
                }
            }

            return;
        }

        if (carte is null)
        {
            return;
        }

        var geo = CarteDe(carte);
        // Effects need geometry, so a disabled or mismatched catalogue or an out-of-range object
        // index skips them. The state has already been stored by then.
        if (geo is null || paquet.Objet < 0 || paquet.Objet >= geo.Objets.Length)
        {
            return;
        }

        Effet(carte, geo, paquet, precedent, pointsAvant);

        // Les figurants de la zone reagissent au coup.
        var realle = paquet.Coup switch
        {
            CasseCoup.Feu or CasseCoup.Tombe => 200,
            CasseCoup.Hache or CasseCoup.Eclats
                when paquet.Etat == CasseEtat.Abattu && geo.Objets[paquet.Objet].Genre is CasseGenre.Orgue or CasseGenre.Vigneron => 520,
            CasseCoup.Hache or CasseCoup.Eclats => 280,
            CasseCoup.Fendu when paquet.Etat == CasseEtat.Feu => EffacementMs,
            _ => 0,
        };

        // The value passed depends on the hit: 200 for fire and falls, 520 for axe or shard hits
        // that fell an organ or vigneron object, 280 for other axe or shard hits, EffacementMs for
        // a split that sets fire, and no alert otherwise. The first matching arm wins, so the 520
        // arm must stay above the 280 one.
        if (realle > 0)
        {
            Entities.Figurants.Alerte(paquet.MapId, paquet.X, paquet.Y, realle);
        }
    }

    /// <summary>
    /// Oublie tout ce que cette session a appris de la casse des decors.
    /// </summary>
    public static void Oublier()
    {
        // Shared state is cleared under Verrou and the rest is cleared outside it. The loaded
        // catalogue and _chargement are kept, so the geometry stays available.
        lock (Verrou)
        {
            Etats.Clear();
            Versions.Clear();
            VersionsObjets.Clear();
        }

        Differes.Clear();
        Touches.Clear();
        DernieresVues.Clear();
        _genereServeur = string.Empty;
        _desaccordSignale = false;
        OublierRendus();
        OublierEffets();
    }

    internal static string CoucheDesEboulis(CasseObjet objet)
    {
        var inferieures = Options.Instance.Map.Layers.LowerLayers;
        var toutes = Options.Instance.Map.Layers.All;

        string? plusBasse = null;
        // The object's lowest layer is chosen by its position in Layers.All, and a layer missing
        // from All has index -1, which makes it the lowest. With cells at All indices 4 and 2,
        // index 2 is chosen.
        foreach (var (couche, _, _) in objet.Cases)
        {
            if (plusBasse == null || toutes.IndexOf(couche) < toutes.IndexOf(plusBasse))
            {
                plusBasse = couche;
            }
        }

        // If that layer is not a lower layer, or the object has no cells, the last lower layer is
        // used. An empty string is returned only when there are no cells and no lower layers.
        if (plusBasse != null && inferieures.Contains(plusBasse))
        {
            return plusBasse;
        }

        if (inferieures.Count > 0)
        {
            return inferieures[^1];
        }

        return plusBasse ?? string.Empty;
    }
}

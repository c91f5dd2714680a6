using Intersect.Client.Core;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Core;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Entities;

/// <summary>
/// Gens et bêtes qui animent les rues des villes, côté client seulement.
///
/// Ce ne sont que des <see cref="Critter"/> que la carte de chaque ville garde dans
/// <see cref="MapInstance.LocalCritters"/> : le serveur n'en sait rien.
/// Au premier accroc, tout s'arrête : un figurant ne doit jamais faire planter le jeu.
/// </summary>
public static class Figurants
{
    /// <summary>
    /// Sprite names tried in turn for new passers-by; a name whose texture does not load is left
    /// out once, on the first frame with a map.
    /// </summary>
    private static readonly string[] Civils =
    {
        "villageois.png",
        "villageoise.png",
        "femme_blonde.png",
        "homme_roux.png",
        "fille_salopette.png",
        "vieil_homme.png",
        "garcon_bleu.png",
        "femme_chignon.png",
        "homme_champignon.png",
        "villageois2.png",
        "fillette_rose.png",
        "garcon_bonnet.png",
        "fille_blonde.png",
        "vieux_moine.png",
        "villageois3.png",
        "fillette_rouge.png",
        "fermier.png",
        "fille_petard.png",
    };

    private const string SpriteChien = "chien_ville.png";
    private const string SpriteChat = "chat_ville.png";

    /// <summary>
    /// Filled once and never refreshed, so textures added later are not seen; if it ends up empty,
    /// the feature stays idle with no town populated.
    /// </summary>
    private static string[] _civilsPresents;
    private static bool _chienPresent;
    private static bool _chatPresent;

    /// <summary>Une ville par carte urbaine autour du joueur.</summary>
    private static readonly Dictionary<Guid, Ville> Villes = new();

    /// <summary>Mis à vrai au premier accroc ; la vie de rue s'arrête alors, avec un mot au journal.</summary>
    private static bool _enPanne;

    /// <summary>
    /// Simulated clock in milliseconds, advanced only by clamped frame time; spawn timing and
    /// speech use it, while fear and cries use the real UTC clock.
    /// </summary>
    private static long _t;

    /// <summary>
    /// First speech bubble after about 8 seconds of simulated time.
    /// </summary>
    private static long _prochainePhrase = 8_000;

    public static void NouvelleImage(TimeSpan duree)
    {
        if (_enPanne)
        {
            return;
        }

        try
        {
            // Au plus 100 ms par image : après un gel, les gens ne font pas un bond.
            _t += (long) Math.Clamp(duree.TotalMilliseconds, 0, 100);

            // Without a player map or a map grid, every town is emptied so no critter stays on a
            // map that is no longer shown.
            if (Globals.Me?.MapInstance is not MapInstance carte || Globals.MapGrid == null)
            {
                ToutRetirer();
                return;
            }

            // Filtered on first use rather than at load, because the content manager may not be
            // ready earlier.
            _civilsPresents ??= Civils
                .Where(n => Globals.ContentManager.GetTexture(Framework.Content.TextureType.Entity, n) != null)
                .ToArray();

            if (_civilsPresents.Length == 0)
            {
                return;
            }

            var vues = new HashSet<Guid>();
            // Covers the 3 by 3 block of maps around the player, clipped at the grid edges; at
            // grid corner (0, 0) only four maps are visited.
            for (var gx = Math.Max(carte.GridX - 1, 0); gx <= Math.Min(carte.GridX + 1, Globals.MapGridWidth - 1); gx++)
            {
                for (var gy = Math.Max(carte.GridY - 1, 0); gy <= Math.Min(carte.GridY + 1, Globals.MapGridHeight - 1); gy++)
                {
                    var idCarte = Globals.MapGrid[gx, gy];
                    if (idCarte == Guid.Empty || !MapInstance.TryGet(idCarte, out var instance))
                    {
                        continue;
                    }

                    var donnees = Meteo.VilleDe(instance);
                    // Only urban maps with a non-empty sidewalk array get a town; the others are
                    // skipped and dropped below as orphans.
                    if (donnees?.Urbaine != true || donnees.Trottoir == null || donnees.Trottoir.Length == 0)
                    {
                        continue;
                    }

                    vues.Add(idCarte);
                    // The same map id may come back with a new MapInstance after a reload; the old
                    // town's critters are then removed from the old instance before a new town is
                    // built.
                    if (!Villes.TryGetValue(idCarte, out var ville) || ville.Carte != instance)
                    {
                        if (ville != null)
                        {
                            Retirer(ville);
                        }

                        ville = new Ville { Carte = instance, Donnees = donnees, };
                        Villes[idCarte] = ville;
                    }

                    Peupler(ville);
                    Animer(ville);
                }
            }

            // ToArray takes a copy of the keys so the dictionary can be changed inside the loop.
            foreach (var orpheline in Villes.Keys.Where(k => !vues.Contains(k)).ToArray())
            {
                Retirer(Villes[orpheline]);
                Villes.Remove(orpheline);
            }

            // Une phrase de temps en temps, dans une bulle — par un passant immobile et visible à l'écran.
            if (_t >= _prochainePhrase && Villes.Count > 0)
            {
                // Next line comes 14 to 30 seconds of simulated time later, whether or not anyone
                // could speak this time.
                _prochainePhrase = _t + 14_000 + Globals.Random.Next(16_000);

                var vue = Graphics.WorldViewport;
                var visibles = Villes.Values
                    .SelectMany(v => v.Gens)
                    .Where(f => ALEcran(f, vue) && !f.IsMoving)
                    .ToArray();

                if (visibles.Length > 0 && Strings.Figurants.Phrases.Count > 0)
                {
                    var phrases = Strings.Figurants.Phrases.Values.ToArray();
                    visibles[Globals.Random.Next(visibles.Length)]
                        .AddChatBubble(phrases[Globals.Random.Next(phrases.Length)].ToString());
                }
            }
        }
        catch (Exception exception)
        {
            // Set before cleanup, so a second failure during cleanup cannot loop; from now on
            // every call returns at once.
            _enPanne = true;
            ApplicationContext.Context.Value?.Logger.LogWarning(
                exception, "Figurants coupes : ils ne doivent pas faire planter le jeu"
            );

            try
            {
                ToutRetirer();
            }
            catch
            {
                // Rien d'autre à faire.
            }
        }
    }

    /// <summary>
    /// Combien de gens une ville en veut en même temps : un par tranche de soixante cases de trottoir,
    /// de trois à dix, et un tiers seulement (au moins un) quand les lampes sont allumées.
    /// </summary>
    private static int Voulus(Ville ville)
    {
        // Example: 250 sidewalk tiles gives 250 / 60 = 4 people; 100 tiles gives 1, raised to 3;
        // 900 gives 15, capped at 10.
        var trottoirs = ville.Donnees.Trottoir.Count(t => t);
        var voulus = Math.Clamp(trottoirs / 60, 3, 10);

        // With lamps above 0.6, 10 wanted becomes 3 and 3 becomes 1.
        return Meteo.LampesActuelles > 0.6f ? Math.Max(1, voulus / 3) : voulus;
    }

    /// <summary>Ramène le peuplement de la ville, gens, chiens et chats, au nombre voulu.</summary>
    private static void Peupler(Ville ville)
    {
        var voulus = Voulus(ville);
        var vue = Graphics.WorldViewport;

        // Trop de gens : on retire le premier qui est hors écran — jamais sous les yeux.
        if (ville.Gens.Count > voulus)
        {
            // At most one person is removed per frame, and only if someone is off screen; a crowd
            // fully in view stays until it leaves the view.
            if (ville.Gens.FirstOrDefault(f => !ALEcran(f, vue)) is { } enTrop)
            {
                Retirer(ville, enTrop);
            }
        }
        else if (ville.Gens.Count < voulus && _t >= ville.ProchaineNaissance && Timing.Global.MillisecondsUtc >= ville.PeurJusqua)
        {
            // Une naissance de temps en temps, pas dix d'un coup.
            ville.ProchaineNaissance = _t + 400;

            // Off-screen tiles are tried first so people do not pop up in view; if none is found
            // within 40 tries, a visible tile is accepted.
            if ((CaseLibre(ville, horsEcran: true) ?? CaseLibre(ville, horsEcran: false)) is ({ } x, { } y))
            {
                // Sprites are handed out in turn per town, so neighbours rarely look the same.
                var nom = _civilsPresents[ville.Suivant++ % _civilsPresents.Length];
                var figurant = new Figurant(ville, nom, x, y, 420);
                ville.Gens.Add(figurant);
                ville.Carte.LocalCritters[figurant.Id] = figurant;
            }
        }

        // Un chien qui n'a plus de maître à suivre quitte la ville hors de la vue.
        if (ville.Betes.OfType<Chien>().FirstOrDefault(ch => ch.SansMaitre && !ALEcran(ch, vue)) is { } orphelin)
        {
            Retirer(ville, orphelin);
        }

        // Checked every frame, unlike the people sprites, so a missing dog or cat sprite simply
        // turns those animals off.
        _chienPresent = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Entity, SpriteChien) != null;
        _chatPresent = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Entity, SpriteChat) != null;

        // Two dogs by day, one with lamps above 0.6, none without a sprite.
        var begueulesVoulues = !_chienPresent ? 0 : Meteo.LampesActuelles > 0.6f ? 1 : 2;
        var begueules = ville.Betes.Count(b => b is Chien);
        var paniquee = Timing.Global.MillisecondsUtc < ville.PeurJusqua;

        // A dog needs at least three people in town and a person who has no dog yet as its master.
        if (begueules < begueulesVoulues && ville.Gens.Count >= 3 && !paniquee)
        {
            if (ville.Gens.FirstOrDefault(g => !ville.Betes.OfType<Chien>().Any(ch => ch.Maitre == g)) is { } maitre)
            {
                var chien = new Chien(ville, maitre);
                ville.Betes.Add(chien);
                ville.Carte.LocalCritters[chien.Id] = chien;
            }
        }
        else if (begueules > begueulesVoulues && ville.Betes.OfType<Chien>().FirstOrDefault(b => !ALEcran(b, vue)) is { } enTrop)
        {
            Retirer(ville, enTrop);
        }

        // Deux chats d'ambiance si le sprite est là : ils vivent sur un trottoir.
        if (_chatPresent && !paniquee && ville.Betes.Count(b => b is Chat) < 2 &&
            PlaceDeChat(ville) is ({ } cx, { } cy))
        {
            var chat = new Chat(ville, cx, cy);
            ville.Betes.Add(chat);
            ville.Carte.LocalCritters[chat.Id] = chat;
        }
    }

    /// <summary>Fait avancer les gens et les bêtes, retire ceux qu'une maison recouvre, et tourne l'un vers l'autre ceux qui se croisent.</summary>
    private static void Animer(Ville ville)
    {
        // Iterates over a copy because Retirer changes both lists during the loop.
        foreach (var figurant in ville.Gens.Concat(ville.Betes).ToArray())
        {
            // Checked only when standing still, so a figure is not removed mid-step.
            if (!figurant.IsMoving && Housing.Houses.IsBlocked(figurant.MapId, figurant.X, figurant.Y))
            {
                // Une maison recouvre sa case : il disparaît.
                Retirer(ville, figurant);

                continue;
            }

            // Update is skipped for a figure just removed, since continue follows its removal.
            figurant.Update();
        }

        // Deux passants immobiles voisins sur une ligne se tournent l'un vers l'autre.
        for (var i = 0; i < ville.Gens.Count; i++)
        {
            var un = ville.Gens[i];
            if (un.Etat != Figurant.Etats.Pause || un.IsMoving)
            {
                continue;
            }

            // Every pair is tested once; someone with neighbours on both sides ends up facing the
            // later one in the list.
            for (var j = i + 1; j < ville.Gens.Count; j++)
            {
                var autre = ville.Gens[j];
                if (autre.Etat != Figurant.Etats.Pause || autre.IsMoving || un.Y != autre.Y || Math.Abs(un.X - autre.X) != 1)
                {
                    continue;
                }

                un.DirectionFacing = un.X < autre.X ? Direction.Right : Direction.Left;
                autre.DirectionFacing = autre.X < un.X ? Direction.Right : Direction.Left;
            }
        }
    }

    /// <summary>
    /// Screen test with a 64 px margin around the view and a sprite box taken as 32 by 48 px from
    /// the tile's top-left corner; a figure on an unknown map counts as off screen.
    /// </summary>
    private static bool ALEcran(Entity e, FloatRect vue)
    {
        if (!MapInstance.TryGet(e.MapId, out var carte))
        {
            return false;
        }

        var x = carte.X + e.X * Options.Instance.Map.TileWidth;
        var y = carte.Y + e.Y * Options.Instance.Map.TileHeight;

        return x + 32 >= vue.Left - 64 && x <= vue.Right + 64 && y + 48 >= vue.Top - 64 && y <= vue.Bottom + 64;
    }

    /// <summary>
    /// Removed from both lists because the caller may not know which one holds the figure.
    /// </summary>
    private static void Retirer(Ville ville, Figurant f)
    {
        ville.Gens.Remove(f);
        ville.Betes.Remove(f);
        ville.Carte.LocalCritters.Remove(f.Id);
        f.Dispose();
    }

    /// <summary>
    /// Keeps the town in the dictionary; the caller removes the entry where needed.
    /// </summary>
    private static void Retirer(Ville ville)
    {
        foreach (var f in ville.Gens.Concat(ville.Betes).ToArray())
        {
            ville.Carte.LocalCritters.Remove(f.Id);
            f.Dispose();
        }

        ville.Gens.Clear();
        ville.Betes.Clear();
    }

    /// <summary>Plus de ville du tout : tout le monde quitte la scène.</summary>
    private static void ToutRetirer()
    {
        foreach (var ville in Villes.Values)
        {
            Retirer(ville);
        }

        Villes.Clear();
    }

    /// <summary>
    /// Un danger vient d'éclater : tout ce qui est vivant dans le rayon s'enfuit vers un abri.
    /// </summary>
    public static void Alerte(Guid mapId, float x, float y, int portee)
    {
        // x, y and portee are in pixels relative to the map; a map with no town does nothing.
        if (_enPanne || !Villes.TryGetValue(mapId, out var ville))
        {
            return;
        }

        try
        {
            var maintenant = Timing.Global.MillisecondsUtc;
            // Marks the town as frightened for 15 s, which stops births, dogs and cats for that
            // time.
            ville.PeurJusqua = maintenant + 15_000;

            var tuile = Options.Instance.Map.TileWidth;
            var tuileH = Options.Instance.Map.TileHeight;

            var fuyards = new List<Figurant>();
            foreach (var f in ville.Gens.Concat(ville.Betes).ToArray())
            {
                // A figure already fleeing keeps its current path.
                if (f.Etat == Figurant.Etats.Fuite)
                {
                    continue;
                }

                var px = f.X * tuile + tuile / 2f;
                var py = f.Y * tuileH + tuileH / 2f;
                // Squared distances are compared to avoid a square root; with portee 96, a figure
                // 100 px away does not flee.
                if ((px - x) * (px - x) + (py - y) * (py - y) > portee * portee)
                {
                    continue;
                }

                // Vers un abri plus loin du danger que soi, le plus proche qu'on sait atteindre.
                if (CheminVersUnAbri(ville, f, x / tuile, y / tuileH) is { } abri)
                {
                    f.Fuir(maintenant, abri);
                    fuyards.Add(f);
                }
            }

            // Un cri de temps en temps, par deux passants au plus — les bêtes se taisent, les chiens ont leur propre phrase.
            if (fuyards.Count == 0 || maintenant < ville.ProchainCri)
            {
                return;
            }

            // The cooldown is set even when the cry list turns out empty.
            ville.ProchainCri = maintenant + 3_000;

            var cris = Strings.Recherche.Cris.Values.ToArray();
            foreach (var bruyant in fuyards.Where(f => f is not Chien and not Chat).OrderBy(_ => Globals.Random.Next()).Take(2))
            {
                if (cris.Length > 0)
                {
                    bruyant.AddChatBubble(cris[Globals.Random.Next(cris.Length)].ToString());
                }
            }

            foreach (var chien in fuyards.OfType<Chien>())
            {
                chien.AddChatBubble(Strings.Recherche.Chien.ToString());
            }
        }
        catch (Exception exception)
        {
            _enPanne = true;
            ApplicationContext.Context.Value?.Logger.LogWarning(
                exception, "Figurants coupes : ils ne doivent pas faire planter le jeu"
            );
        }
    }

    /// <summary>Combien de passants, hors fuite, se trouvent à <paramref name="cases"/> cases au plus du joueur.</summary>
    public static int PassantsAutourDeMoi(int cases)
    {
        if (Globals.Me is not { } moi || !Villes.TryGetValue(moi.MapId, out var ville))
        {
            return 0;
        }

        return ville.Gens.Count(f =>
            f.Etat != Figurant.Etats.Fuite &&
            Math.Abs(f.X - moi.X) <= cases && Math.Abs(f.Y - moi.Y) <= cases
        );
    }

    /// <summary>Fait disparaître un figurant de la ville.</summary>
    internal static void Cacher(Ville ville, Figurant f) => Retirer(ville, f);

    /// <summary>
    /// Le chemin vers l'un des trois abris les plus proches du figurant parmi ceux qui l'éloignent du danger ;
    /// une liste vide s'il y est déjà, rien si aucun n'est atteignable.
    /// </summary>
    private static List<(int X, int Y)>? CheminVersUnAbri(Ville ville, Figurant f, float dangerX, float dangerY)
    {
        // Shelters are computed on first need and kept for the life of the town.
        ville.Abris ??= Abris(ville);

        var ici = Distance(f.X, f.Y, dangerX, dangerY);
        var candidats = ville.Abris
            .Where(abri => Distance(abri.X, abri.Y, dangerX, dangerY) > ici + 2f)
            .OrderBy(abri => Math.Abs(abri.X - f.X) + Math.Abs(abri.Y - f.Y))
            .Take(3);

        foreach (var (ax, ay) in candidats)
        {
            if (ax == f.X && ay == f.Y)
            {
                // Already standing on a shelter: an empty path, which differs from null meaning no
                // shelter is reachable.
                return [];
            }

            var chemin = Chemin(ville, f.X, f.Y, ax, ay);
            // An empty path here means no path was found, since start and goal differ.
            if (chemin.Count > 0)
            {
                return chemin;
            }
        }

        return null;
    }

    private static float Distance(float ax, float ay, float bx, float by) => MathF.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    // ===== Trajet des figurants =====
    //
    // Tout est calculé à partir des données de la ville et des attributs de la carte :
    // le trottoir, et la chaussée des routes.

    /// <summary>Les cases où un figurant se met à l'abri : un trottoir accessible au bord de la carte ou devant une porte.</summary>
    private static (int X, int Y)[] Abris(Ville ville)
    {
        var donnees = ville.Donnees;
        List<(int X, int Y)> abris = [];
        var attributs = ville.Carte.Attributes;

        for (var y = 0; y < donnees.TrottoirH; y++)
        {
            for (var x = 0; x < donnees.TrottoirL; x++)
            {
                // Only sidewalk tiles that are free and inside the largest connected area can be
                // shelters.
                if (!Trottoir(ville, x, y) || BloqueeParLaCarte(ville, x, y) || !Accessible(ville, x, y))
                {
                    continue;
                }

                // Au bord de la carte.
                var auBord = x == 0 || y == 0 || x == donnees.TrottoirL - 1 || y == donnees.TrottoirH - 1;

                // Un trottoir qui jouxte une porte.
                var devantUneParcelle = false;
                if (attributs != null)
                {
                    foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    {
                        int cx = x + dx, cy = y + dy;
                        if (cx >= 0 && cy >= 0 && cx < attributs.GetLength(0) && cy < attributs.GetLength(1) &&
                            attributs[cx, cy] is MapWarpAttribute)
                        {
                            devantUneParcelle = true;
                            break;
                        }
                    }
                }

                if (auBord || devantUneParcelle)
                {
                    abris.Add((x, y));
                }
            }
        }

        return abris.ToArray();
    }

    /// <summary>Le trottoir, d'après les données de la ville.</summary>
    internal static bool Trottoir(Ville ville, int x, int y)
    {
        var donnees = ville.Donnees;

        // Sidewalk array is stored row by row: index = y * TrottoirL + x, so with width 40, tile
        // (3, 2) is index 83.
        return x >= 0 && y >= 0 && x < donnees.TrottoirL && y < donnees.TrottoirH && donnees.Trottoir[y * donnees.TrottoirL + x];
    }

    /// <summary>La chaussée : le centre de la case tombe dans l'une des routes de la ville.</summary>
    internal static bool Chaussee(Ville ville, int x, int y)
    {
        var tuile = Options.Instance.Map.TileWidth;
        var tuileH = Options.Instance.Map.TileHeight;

        // Le centre de la case, en pixels.
        var px = x * tuile + tuile / 2;
        var py = y * tuileH + tuileH / 2;

        foreach (var (debut, fin, horizontales) in ville.Donnees.Routes)
        {
            // A horizontal road spans a vertical pixel range, so only the y of the centre is
            // compared; a vertical road uses x.
            var coord = horizontales ? py : px;
            if (coord >= debut && coord <= fin)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Pleine d'après la carte ; une case hors de la carte compte comme pleine.</summary>
    internal static bool BloqueeParLaCarte(Ville ville, int x, int y)
    {
        var attributs = ville.Carte.Attributes;
        if (attributs == null || x < 0 || y < 0 || x >= attributs.GetLength(0) || y >= attributs.GetLength(1))
        {
            return true;
        }

        // Les cases bloquées par une maison.
        if (Housing.Houses.IsBlocked(ville.Carte.Id, x, y))
        {
            return true;
        }

        // Warp tiles count as full, so figures never step onto a door, only next to it.
        return attributs[x, y] is MapBlockedAttribute or MapNpcAvoidAttribute or MapAnimationAttribute { IsBlock: true } or MapWarpAttribute;
    }

    /// <summary>Une ligne tracée sur la carte barre le pas d'une case à sa voisine.</summary>
    internal static bool LigneBarre(Ville ville, int x, int y, int nx, int ny)
    {
        var index = ville.Carte.IndexDesLignes;
        return index is { Aucune: false } && IndexDesLignes.BarreLePas(index, x, y, index, nx, ny, IndexDesLignes.DuPas(nx - x, ny - y));
    }

    /// <summary>Trottoir ou chaussée, libre sur la carte, dans le plus grand morceau d'un seul tenant.</summary>
    internal static bool Accessible(Ville ville, int x, int y)
    {
        // Computed once per town, then cached.
        PreparerLesZones(ville);

        var donnees = ville.Donnees;

        return x >= 0 && y >= 0 && x < donnees.TrottoirL && y < donnees.TrottoirH && ville.Accessibles[y * donnees.TrottoirL + x];
    }

    /// <summary>La case juste à côté d'une porte.</summary>
    internal static bool DevantUnePorte(Ville ville, int x, int y)
    {
        PreparerLesZones(ville);

        var donnees = ville.Donnees;
        return x >= 0 && y >= 0 && x < donnees.TrottoirL && y < donnees.TrottoirH && ville.DevantLesPortes[y * donnees.TrottoirL + x];
    }

    /// <summary>
    /// Une case où un figurant peut se poser : accessible, pas devant une porte, libre sur la carte,
    /// sans autre figurant, et sans événement dessus ni à côté.
    /// </summary>
    internal static bool PeutSArreter(Ville ville, int x, int y, Figurant sauf)
    {
        if (!Accessible(ville, x, y) || DevantUnePorte(ville, x, y) || BloqueeParLaCarte(ville, x, y) || Occupee(ville, x, y, sauf))
        {
            return false;
        }

        var idCarte = ville.Carte.Id;
        // Events on the tile or on its four neighbours rule it out, so figures do not stand on or
        // crowd an event.
        return !Evenement(idCarte, x, y) && !Evenement(idCarte, x + 1, y) && !Evenement(idCarte, x - 1, y)
            && !Evenement(idCarte, x, y + 1) && !Evenement(idCarte, x, y - 1);
    }

    private static void PreparerLesZones(Ville ville)
    {
        // Both arrays are set together at the end, so after one full run this returns at once.
        if (ville.Accessibles != null && ville.DevantLesPortes != null)
        {
            return;
        }

        var donnees = ville.Donnees;
        var l = donnees.TrottoirL;
        var h = donnees.TrottoirH;

        IndexDesLignes? index = ville.Carte.IndexDesLignes is { Aucune: false } lignes ? lignes : null;

        var libre = new bool[l * h];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < l; x++)
            {
                // Tiles cut by a drawn line count as not free.
                libre[y * l + x] = (Trottoir(ville, x, y) || Chaussee(ville, x, y)) && !BloqueeParLaCarte(ville, x, y) &&
                    (index == null || !index.Coupee(x, y));
            }
        }

        // Les morceaux de sol libre d'un seul tenant, coupés par les lignes de la carte.
        var morceau = new int[l * h];
        Array.Fill(morceau, -1);
        var tailles = new List<int>();
        var aFaire = new Queue<int>();

        // Breadth-first flood fill: each free tile gets the number of its connected area and the
        // size of each area is counted.
        for (var depart = 0; depart < l * h; depart++)
        {
            if (!libre[depart] || morceau[depart] >= 0)
            {
                continue;
            }

            var n = tailles.Count;
            tailles.Add(0);
            morceau[depart] = n;
            aFaire.Enqueue(depart);

            while (aFaire.Count > 0)
            {
                var courant = aFaire.Dequeue();
                tailles[n]++;

                var cx = courant % l;
                var cy = courant / l;

                foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = cx + dx, ny = cy + dy;
                    if (nx < 0 || ny < 0 || nx >= l || ny >= h)
                    {
                        continue;
                    }

                    var voisin = ny * l + nx;
                    // A tile is marked when enqueued, so it is never queued twice.
                    if (libre[voisin] && morceau[voisin] < 0 && !LigneBarre(ville, cx, cy, nx, ny))
                    {
                        morceau[voisin] = n;
                        aFaire.Enqueue(voisin);
                    }
                }
            }
        }

        // On ne garde que le plus grand de ces morceaux : aucun figurant ne reste dans un bout de rue coupé du reste.
        var plusGrand = tailles.Count == 0 ? -1 : tailles.IndexOf(tailles.Max());

        var accessibles = new bool[l * h];
        for (var i = 0; i < l * h; i++)
        {
            // If no tile is free at all, nothing is accessible.
            accessibles[i] = plusGrand >= 0 && morceau[i] == plusGrand;
        }

        // Devant une porte : une case voisine d'un passage.
        var devant = new bool[l * h];
        var attributs = ville.Carte.Attributes;
        if (attributs != null)
        {
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < l; x++)
                {
                    foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    {
                        int cx = x + dx, cy = y + dy;
                        if (cx >= 0 && cy >= 0 && cx < attributs.GetLength(0) && cy < attributs.GetLength(1) &&
                            attributs[cx, cy] is MapWarpAttribute)
                        {
                            devant[y * l + x] = true;
                            break;
                        }
                    }
                }
            }
        }

        // Assigned only at the end, so a failure midway leaves the cache empty and it is built
        // again next time.
        ville.Accessibles = accessibles;
        ville.DevantLesPortes = devant;
    }

    internal static bool Evenement(Guid mapId, int x, int y)
    {
        // Goes through every entity on every call; PeutSArreter makes five such calls per tile.
        foreach (var entite in Globals.Entities.Values)
        {
            if (entite is Entities.Events.Event && entite.MapId == mapId && entite.X == x && entite.Y == y)
            {
                return true;
            }
        }

        return false;
    }

    internal static bool Occupee(Ville ville, int x, int y, Figurant sauf)
    {
        foreach (var f in ville.Gens)
        {
            if (f != sauf && f.X == x && f.Y == y)
            {
                return true;
            }
        }

        foreach (var f in ville.Betes)
        {
            if (f != sauf && f.X == x && f.Y == y)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks random tiles 40 times; null if none fits, even if free tiles exist.
    /// </summary>
    private static (int X, int Y)? CaseLibre(Ville ville, bool horsEcran)
    {
        var donnees = ville.Donnees;
        var vue = Graphics.WorldViewport;
        for (var essai = 0; essai < 40; essai++)
        {
            var x = Globals.Random.Next(donnees.TrottoirL);
            var y = Globals.Random.Next(donnees.TrottoirH);
            if (!Trottoir(ville, x, y) || !PeutSArreter(ville, x, y, sauf: null))
            {
                continue;
            }

            if (horsEcran)
            {
                var px = ville.Carte.X + x * Options.Instance.Map.TileWidth;
                var py = ville.Carte.Y + y * Options.Instance.Map.TileHeight;
                // This off-screen test uses a 32 px margin, narrower than the 64 px in ALEcran, so
                // a new figure may appear inside the 64 px band.
                if (px + 32 >= vue.Left - 32 && px <= vue.Right + 32 && py + 48 >= vue.Top - 32 && py <= vue.Bottom + 32)
                {
                    continue;
                }
            }

            return (x, y);
        }

        return null; // pas de trottoir libre
    }

    /// <summary>Un coin de trottoir où poser un chat : contre une case pleine, loin des autres chats.</summary>
    private static (int X, int Y)? PlaceDeChat(Ville ville)
    {
        var donnees = ville.Donnees;

        for (var essai = 0; essai < 60; essai++)
        {
            var x = Globals.Random.Next(donnees.TrottoirL);
            var y = Globals.Random.Next(donnees.TrottoirH);
            if (!Trottoir(ville, x, y) || !PeutSArreter(ville, x, y, sauf: null))
            {
                continue;
            }

            // Only left, right and above are checked, so a cat sits against a full tile beside or
            // above it.
            var pres = BloqueeParLaCarte(ville, x - 1, y) || BloqueeParLaCarte(ville, x + 1, y) || BloqueeParLaCarte(ville, x, y - 1);
            // Cats' resting spots must be at least 8 tiles apart in Manhattan distance.
            if (!pres || ville.Betes.OfType<Chat>().Any(c => Math.Abs(c.Repos.X - x) + Math.Abs(c.Repos.Y - y) < 8))
            {
                continue;
            }

            return (x, y);
        }

        return null;
    }

    /// <summary>
    /// A* case par case entre deux cases, par les seules cases accessibles, sans passer par une case pleine
    /// ni à travers une ligne ; la chaussée coûte plus cher que le trottoir.
    /// </summary>
    internal static List<(int X, int Y)> Chemin(Ville ville, int x0, int y0, int x1, int y1, int maxPas = 40)
    {
        var donnees = ville.Donnees;
        var l = donnees.TrottoirL;
        var h = donnees.TrottoirH;

        // A start or goal outside the sidewalk grid gives an empty path, read by callers as
        // unreachable.
        if (x0 < 0 || y0 < 0 || x0 >= l || y0 >= h || x1 < 0 || y1 < 0 || x1 >= l || y1 >= h)
        {
            return [];
        }

        var dist = new int[l * h];
        var prec = new int[l * h];
        Array.Fill(dist, int.MaxValue);
        var aVisiter = new PriorityQueue<int, int>();

        // The start tile itself is never tested for access, so a figure on a tile that became full
        // can still leave it.
        dist[y0 * l + x0] = 0;
        prec[y0 * l + x0] = -1;
        aVisiter.Enqueue(y0 * l + x0, 0);

        var but = y1 * l + x1;
        while (aVisiter.Count > 0)
        {
            var courant = aVisiter.Dequeue();
            if (courant == but)
            {
                // Stops on the first dequeue of the goal; the Manhattan heuristic never
                // overestimates, since each step costs at least 1.
                break;
            }

            var cx = courant % l;
            var cy = courant / l;
            foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                int nx = cx + dx, ny = cy + dy;
                if (nx < 0 || ny < 0 || nx >= l || ny >= h || !Accessible(ville, nx, ny))
                {
                    continue;
                }

                var voisin = ny * l + nx;
                if (BloqueeParLaCarte(ville, nx, ny))
                {
                    continue;
                }

                // Trottoir = 1, chaussée = 6 : on ne traverse les voies que s'il le faut.
                var depense = Trottoir(ville, nx, ny) ? 1 : 6;
                var d = dist[courant] + depense;
                // Cost cap is maxPas * 6; with 40 that is 240, which allows 240 sidewalk steps or
                // 40 road steps.
                if (d < dist[voisin] && d <= maxPas * 6 && !LigneBarre(ville, cx, cy, nx, ny))
                {
                    dist[voisin] = d;
                    prec[voisin] = courant;
                    aVisiter.Enqueue(voisin, d + Math.Abs(nx - x1) + Math.Abs(ny - y1));
                }
            }
        }

        // The path excludes the start tile and ends on the goal.
        List<(int X, int Y)> chemin = [];
        if (dist[but] == int.MaxValue)
        {
            return chemin;
        }

        // Walks back through prec from the goal; prec is set for every reached tile, so the loop
        // reaches the start.
        var p = but;
        while (p != y0 * l + x0)
        {
            chemin.Add((p % l, p / l));
            p = prec[p];
        }

        chemin.Reverse();

        return chemin;
    }

    /// <summary>Les figurants d'une carte de ville et ce qu'on sait de ses rues.</summary>
    internal sealed class Ville
    {
        public required MapInstance Carte;

        public required Meteo.DonneesVille Donnees;

        public long ProchaineNaissance;

        public int Suivant;

        public long PeurJusqua;

        public long ProchainCri;

        public (int X, int Y)[] Abris;

        public bool[] Accessibles;

        public bool[] DevantLesPortes;

        public readonly List<Figurant> Gens = new();

        public readonly List<Figurant> Betes = new();
    }
}

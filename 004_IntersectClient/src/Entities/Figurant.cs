using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Framework.Entities;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;


/// <summary>
/// Les figurants de la ville, debout sur les trottoirs autour des vitrines.
/// Chacun marche d'une case de trottoir a l'autre et s'arrete parfois devant une vitrine pour la regarder.
/// Le joueur qui leur fait face les fait s'ecarter ; en fuite ils suivent le chemin donne puis se cachent.
/// </summary>
public partial class Figurant : Critter
{
    /// <summary>
    /// Movement 2 and Frequency 1000 are passed as given. Every step is driven by Pas below, and
    /// BlockPlayers makes other walkers treat the occupied tile as blocked.
    /// </summary>
    private static MapCritterAttribute Attribut(string sprite, int vitesse)
    {
        return new MapCritterAttribute()
        {
            Sprite = sprite,
            Movement = 2,
            Speed = vitesse,
            Frequency = 1000,
            Layer = 1,
            Direction = (byte)Direction.Up,
            // chaque figurant bloque la case, c'est ce qui l'empeche de passer a travers les autres
            BlockPlayers = true,
            IgnoreNpcAvoids = false,
        };
    }

    // marche de l'un a l'autre des trottoirs, regarde une vitrine, fuit

    internal enum Etats
    {
        Pause,
        Marche,
        Vitrine,
        Fuite
    }

    /// <summary>
    /// These are the remaining tiles to walk, in absolute map coordinates. Index 0 is always the
    /// next adjacent tile, and it is removed only once a step into it succeeds.
    /// </summary>
    private readonly List<(int, int)> _chemin = new();

    internal Figurant(Figurants.Ville foyer, string sprite, int x, int y, int vitesse = 420) : base(
        foyer.Carte, (byte)x, (byte)y, Attribut(sprite, vitesse)
    )
    {
        Foyer = foyer;
        _jusqua = Timing.Global.MillisecondsUtc + Globals.Random.Next(500, 3500);
        // il regarde vers la rue pour attendre
        DirectionFacing = Direction.Down;
    }

    internal readonly Figurants.Ville Foyer;
    internal Etats Etat;

    /// <summary>
    /// This is the time at which a Pause or Vitrine ends and Choisir picks the next goal.
    /// </summary>
    private long _jusqua;
    private long _fuiteA;
    /// <summary>
    /// Until this time Update skips all behaviour. Attendre also sets it, so a wait suspends
    /// Conduite completely.
    /// </summary>
    private long _reessaiA;
    private int _echecs;
    private bool _versVitrine;

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        // While a step is still animating nothing is decided, so the tile coordinates are never
        // changed mid-step.
        if (IsMoving)
        {
            return true;
        }

        var now = Timing.Global.MillisecondsUtc;

        // un pas refuse : on ne recalcule pas a chaque image (un recalcul de chemin a chaque image ferait marcher sur
        // place vers une case occupee par le joueur ou un voisin)
        if (now < _reessaiA)
        {
            return true;
        }

        if (Etat == Etats.Fuite)
        {
            Fuite(now);
            return true;
        }

        Conduite(now);

        return true;
    }

    public override float GetMovementTime()
    {
        // en fuite il va plus vite
        return Etat == Etats.Fuite ? base.GetMovementTime() * 0.42f : base.GetMovementTime();
    }

    /// <summary>
    /// The path is copied into the field, so the caller may reuse or change its list afterwards.
    /// The 350 ms delay comes before the first fleeing step.
    /// </summary>
    internal void Fuir(long now, List<(int, int)> chemin)
    {
        Etat = Etats.Fuite;
        _fuiteA = now + 350;
        _chemin.Clear();
        _chemin.AddRange(chemin);
        _echecs = 0;
        _reessaiA = 0;
    }

    private void Fuite(long now)
    {
        if (now < _fuiteA)
        {
            return;
        }

        // An empty path means either the end was reached or the path was given up after repeated
        // blocks. Either way the figurant hides where it stands.
        if (_chemin.Count == 0)
        {
            Figurants.Cacher(Foyer, this);

            return;
        }

        var (tx, ty) = _chemin[0];

        if (Pas(tx - X, ty - Y, now))
        {
            _chemin.RemoveAt(0);
            _echecs = 0;
        }
        else
        {
            _reessaiA = now + 120;

            // The ninth consecutive refusal, about a second of retries at 120 ms each, empties the
            // path, so the next update hides it.
            if (++_echecs > 8)
            {
                // coince pour de bon : il abandonne le chemin de fuite et se cache sur place
                _chemin.Clear();
            }
        }
    }

    // le joueur qui lui fait face a une case : le figurant ne lui marche pas dessus, il fait un pas de cote (ou recule)
    // et reprend son chemin apres
    protected bool SEcarterDuJoueur(long now)
    {
        var moi = Globals.Me;

        if (moi == null || moi.MapId != MapId)
        {
            return false;
        }

        // dx and dy point from the player to the figurant. Exactly one of them is ±1 when the two
        // are orthogonally adjacent.
        var dx = X - moi.X;
        var dy = Y - moi.Y;

        if (Math.Abs(dx) + Math.Abs(dy) != 1)
        {
            return false;
        }

        var (vx, vy) = CorpsACorps.Vecteur(moi.DirectionFacing);

        // The player counts as facing the figurant only when the player's facing vector has the
        // same sign as the offset on the axis that separates them.
        if ((dx == 0 || Math.Sign(vx) != dx) && (dy == 0 || Math.Sign(vy) != dy))
        {
            // le joueur ne lui fait pas face : il va son chemin
            return false;
        }

        // The two sideways steps are tried first, in random order so figurants don't all dodge the
        // same way. Stepping straight back, away from the player, is the last resort.
        var depart = Globals.Random.Next(2) == 0 ? 1 : -1;
        (int, int)[] poses = dx != 0
            ? new[] { (0, depart), (0, -depart), (dx, 0) }
            : new[] { (depart, 0), (-depart, 0), (0, dy) };

        foreach (var (pdx, pdy) in poses)
        {
            if (Pas(pdx, pdy, now))
            {
                // A successful dodge drops the current goal, including a shop window. After a 1.5
                // to 3 s pause a new goal is chosen.
                _chemin.Clear();
                _versVitrine = false;
                Etat = Etats.Pause;
                _jusqua = now + Globals.Random.Next(1500, 3000);

                return true;
            }
        }

        return false;
    }

    // ce que le figurant fait, pose devant une vitrine ou marchant sur les trottoirs
    protected virtual void Conduite(long now)
    {
        if (SEcarterDuJoueur(now))
        {
            return;
        }

        switch (Etat)
        {
            case Etats.Pause or Etats.Vitrine:
                if (now >= _jusqua)
                {
                    Choisir(now);
                }

                break;

            case Etats.Marche:
                if (_chemin.Count == 0)
                {
                    Etat = _versVitrine ? Etats.Vitrine : Etats.Pause;
                    _jusqua = now + (_versVitrine ? Globals.Random.Next(3000, 8000) : Globals.Random.Next(1000, 4000));
                    if (_versVitrine)
                    {
                        // il regarde droit devant lui, vers la vitrine : c'est ca qui fait "il regarde"
                        DirectionFacing = Direction.Up;
                    }
                }
                else
                {
                    var (x, y) = _chemin[0];

                    if (Pas(x - X, y - Y, now))
                    {
                        _chemin.RemoveAt(0);
                        _echecs = 0;
                    }
                    else if (++_echecs > 12)
                    {
                        _chemin.Clear();
                        _echecs = 0;
                    }
                    else
                    {
                        // The retry delay is skipped on the failure that clears the path, so
                        // ending the walk is not delayed.
                        _reessaiA = now + 250;
                    }
                }

                break;
        }
    }

    // un prochain but : parfois une vitrine, sinon une case de trottoir
    private void Choisir(long now)
    {
        var donn = Foyer.Donnees;

        _versVitrine = false;

        // environ un but sur cinq, une vitrine plutot que du trottoir
        if (Globals.Random.Next(5) == 0 && donn.Vitres.Length != 0)
        {
            var v = donn.Vitres[Globals.Random.Next(donn.Vitres.Length)];
            // Window bounds are divided by tile size, so they are in pixels. The target is the
            // centre column and the row just below the bottom edge. For example, X0=64, L=32,
            // Y0=32, H=64 with 32 px tiles gives tile (2, 3).
            var vx = (v.X0 + v.L / 2) / Options.Instance.Map.TileWidth;
            var vy = (v.Y0 + v.H) / Options.Instance.Map.TileHeight;

            // la case juste sous la vitrine : on y va seulement si un chemin s'y rend, sinon on choisit du trottoir
            if (Figurants.Trottoir(Foyer, vx, vy) && Figurants.PeutSArreter(Foyer, vx, vy, this))
            {
                var vers = Figurants.Chemin(Foyer, X, Y, vx, vy, 24);

                if (vers.Count > 0)
                {
                    _chemin.Clear();
                    _chemin.AddRange(vers);
                    _versVitrine = true;
                    Etat = Etats.Marche;

                    return;
                }
            }
        }

        // quelques tirages de trottoir a portee : on garde le moins bonde
        (int x, int y)? cible = null;
        var moinsBonde = int.MaxValue;

        for (var essai = 0; essai < 8; essai++)
        {
            var tx = Globals.Random.Next(donn.TrottoirL);
            var ty = Globals.Random.Next(donn.TrottoirH);
            // This is the Manhattan distance from the figurant. Only draws between 4 and 12 tiles
            // away are kept.
            var pas = Math.Abs(tx - X) + Math.Abs(ty - Y);

            // ni trop pres ni trop loin (sinon il traverse toute la ville)
            if (pas is < 4 or > 12 || !Figurants.Trottoir(Foyer, tx, ty) || !Figurants.PeutSArreter(Foyer, tx, ty, this))
            {
                continue;
            }

            // les voisins a portee : on veut un trottoir pas bonde de figurants
            var bonde = Foyer.Gens.Count(g => g != this && Math.Abs(g.X - tx) <= 3 && Math.Abs(g.Y - ty) <= 3) * 3 + Globals.Random.Next(3);

            if (bonde < moinsBonde)
            {
                moinsBonde = bonde;
                cible = (tx, ty);
            }
        }

        if (cible is { } but && Figurants.Chemin(Foyer, X, Y, but.x, but.y, 40) is { Count: > 0 } chemin)
        {
            _chemin.Clear();
            _chemin.AddRange(chemin);
            Etat = Etats.Marche;
        }
        else
        {
            // If all 8 draws were rejected or no path exists, it stays in its current state and
            // tries again after 0.8 to 2.5 s.
            _jusqua = now + Globals.Random.Next(800, 2500);
        }
    }

    // un pas d'une case si la case est libre. false si le pas est empeche (il se tourne quand meme dans ce sens).
    protected bool Pas(int dx, int dy, long now)
    {
        if (Math.Abs(dx) + Math.Abs(dy) != 1)
        {
            // une case a la fois seulement
            return false;
        }

        var nx = X + dx;
        var ny = Y + dy;

        if (nx < 0 || ny < 0 || nx >= Options.Instance.Map.MapWidth || ny >= Options.Instance.Map.MapHeight)
        {
            return false;
        }

        var dir = dx > 0 ? Direction.Right : dx < 0 ? Direction.Left : dy > 0 ? Direction.Down : Direction.Up;

        // It turns before the blocking checks, so a refused step still leaves it facing the tile
        // it wanted.
        DirectionFacing = dir;

        IEntity blocage = null;

        if (IsTileBlocked(new Point(nx, ny), Z, MapId, ref blocage, true, true, false, false) != -1 ||
            PlayerOnTile(MapId, nx, ny) ||
            Figurants.Occupee(Foyer, nx, ny, this) ||
            Figurants.Evenement(MapId, nx, ny) ||
            LigneBarreMonPas(nx, ny) ||
            !Figurants.Accessible(Foyer, nx, ny))
        {
            return false;
        }

        DirectionMoving = dir;
        IsMoving = true;
        // The offset starts one tile back against the direction of movement, so the sprite slides
        // from the old tile to the new one while X and Y already hold the destination.
        OffsetX = dx == 0 ? 0 : dx > 0 ? -Options.Instance.Map.TileWidth : Options.Instance.Map.TileWidth;
        OffsetY = dy == 0 ? 0 : dy > 0 ? -Options.Instance.Map.TileHeight : Options.Instance.Map.TileHeight;
        // The byte casts cannot truncate because nx and ny were bounds-checked against the map
        // size above.
        X = (byte)nx;
        Y = (byte)ny;

        // la duree du pas vient de GetMovementTime (plus courte en fuite)
        MoveTimer = now + (long)GetMovementTime();

        return true;
    }

    protected void Aller(int x, int y, int maxPas = 20)
    {
        _chemin.Clear();
        _chemin.AddRange(Figurants.Chemin(Foyer, X, Y, x, y, maxPas));
        // Callers detect that no path was found by checking for Etat == Marche after this call.
        Etat = _chemin.Count > 0 ? Etats.Marche : Etats.Pause;
    }

    protected bool ArriveAuBout => _chemin.Count == 0;

    protected void Attendre(long now, int ms)
    {
        Etat = Etats.Pause;
        _jusqua = now + ms;
        // Setting _reessaiA as well means Update will not call Conduite again until ms have
        // passed.
        _reessaiA = now + ms;
    }

    protected void SuivreLeChemin(long now)
    {
        if (_chemin.Count == 0)
        {
            return;
        }

        var (x, y) = _chemin[0];

        if (Pas(x - X, y - Y, now))
        {
            _chemin.RemoveAt(0);
        }
        else
        {
            _reessaiA = now + 250;

            if (++_echecs > 8)
            {
                _chemin.Clear();
                _echecs = 0;
            }
        }
    }
}

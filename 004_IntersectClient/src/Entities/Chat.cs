using Intersect.Client.General;
using System;
using System.Linq;
using Intersect.Enums;

namespace Intersect.Client.Entities;

/// <summary>
/// Le chat de la ville ne fait pas de ronde : il reste en place, assis sur une case de trottoir (chat_ville.png) ;
/// quand quelqu'un passe pres, il se leve, va a un autre endroit, et revient a sa place avec le temps.
/// </summary>
public sealed class Chat : Figurant
{
    internal readonly (int X, int Y) Repos;
    /// <summary>
    /// Phases are 0 sitting, 1 going away, 2 waiting away, and 3 returning to Repos.
    /// </summary>
    private int _phase;

    internal Chat(Figurants.Ville foyer, int x, int y) : base(foyer, "chat_ville.png", x, y, 300)
    {
        Repos = (x, y);
        DirectionFacing = Direction.Down;
    }

    protected override void Conduite(long now)
    {
        // quelqu'un le frole : si le joueur ou un figurant est a une case de lui il se leve et va plus loin, puis revient
        var passant = Globals.Entities.Values.Any(
            e => e is Player && e.MapId == MapId && Math.Abs(e.X - X) <= 1 && Math.Abs(e.Y - Y) <= 1
        ) || Foyer.Gens.Any(g => Math.Abs(g.X - X) <= 1 && Math.Abs(g.Y - Y) <= 1);

        switch (_phase)
        {
            default:
                return;

            case 0:
                if (passant)
                {
                    for (var essai = 0; essai < 10; essai++)
                    {
                        // It tries up to 10 random tiles within 4 columns and 3 rows of its
                        // resting spot, each at least 2 steps from where it is now.
                        var tx = Repos.Item1 + Globals.Random.Next(-4, 5);
                        var ty = Repos.Item2 + Globals.Random.Next(-3, 4);

                        if (Math.Abs(tx - X) + Math.Abs(ty - Y) >= 2 && Figurants.Trottoir(Foyer, tx, ty) &&
                            Figurants.PeutSArreter(Foyer, tx, ty, this))
                        {
                            Aller(tx, ty, 10);

                            if (Etat == Etats.Marche)
                            {
                                _phase = 1;

                                return;
                            }
                        }
                    }
                }

                // When there is no one near, or no reachable tile, it checks again every 300 ms.
                Attendre(now, 300);

                break;

            case 1:
                if (ArriveAuBout)
                {
                    _phase = 2;
                    Attendre(now, Globals.Random.Next(4000, 9000));
                }
                else
                {
                    SuivreLeChemin(now);
                }

                break;

            case 2:
                // Attendre has just set Pause and suspended updates, so this runs once the wait is
                // over. If someone is still close, the return is put off by another 300 ms.
                if (Etat == Etats.Pause && !passant)
                {
                    Aller(Repos.Item1, Repos.Item2, 12);
                    // If there is no path home, phase 0 starts over from wherever it is now.
                    _phase = Etat == Etats.Marche ? 3 : 0;
                }
                else
                {
                    Attendre(now, 300);
                }

                break;

            case 3:
                if (ArriveAuBout)
                {
                    _phase = 0;
                    DirectionFacing = Direction.Down;
                    Attendre(now, 300);
                }
                else
                {
                    SuivreLeChemin(now);
                }

                break;
        }
    }
}

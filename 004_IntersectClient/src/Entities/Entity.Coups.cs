using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que les coups font de chaque corps : sa chute quand sa vie tombe à zéro, les suites d'un échange
/// (<see cref="Echanges"/>), les glissades qu'il reçoit, et son dessin (la pose d'un coup ou de la mort, le recul, la garde,
/// l'éclat des coups reçus, les étincelles et le bouclier autour).
/// </summary>
public partial class Entity
{
    /// <summary>Le début de la charge du rayon en cours, 0 sans charge.</summary>
    private long _rayonChargeDepuis;

    partial void OnUpdated(long now)
    {
        Echanges.Observer(this);

        // La vie tombée à zéro : le corps meurt, une seule fois ; une ressource, elle, s'épuise puis repousse (Resource.Life).
        if (IsDead && !IsDying && this is not Resource)
        {
            CombatFeedback.OnDeath(this);
            Mort.Commencer(this);
            IsDying = true;
        }
    }

    partial void OnDashAdded(Dash dash)
    {
        Echanges.OnDash(this, dash);
        if (!Heritage.Actif)
        {
            return;
        }

        var dureeMs = (int)Math.Max(0, dash.EndsAt - dash.StartedAt);
        Heritage.Poussee.Reprise(this);
        Heritage.Rang.SurGlissade(this, dash.Nature);
        Heritage.SurGlissadeDeRuee(this, dash.Nature, dash.AuteurId, dureeMs);
        Heritage.Garde.Talons(this, dash.Nature, dash.EndOffset.X - dash.StartOffset.X, dash.EndOffset.Y - dash.StartOffset.Y, dureeMs);
    }

    partial void OnDrawing(int row, ref IGameTexture texture, ref FloatRect source, ref FloatRect destination, ref Color tint, ref bool drawn)
    {
        // A dodge's dash hides the body until it ends.
        if (Echanges.Cache(this))
        {
            drawn = true;

            return;
        }

        var now = Timing.Global.Milliseconds;
        IGameTexture? pose = texture;
        if (Mort.TryPose(this, row, ref texture, ref source) || Heritage.TryPose(this, row, ref pose, ref source))
        {
            texture = pose ?? texture;
        }
        else if (Echanges.ImageDeCombat(this, SpriteFrames) is { } image && source.Width > 0)
        {
            // A charge holds the first frame of the strike.
            source = source with { X = image * source.Width };
        }

        var origin = Origin;
        if (Clash.Cache(this))
        {
            // Held on its point through a body clash, without the step aside.
            origin = new Pointf(origin.X - OffsetX, origin.Y - OffsetY);
        }

        destination = new FloatRect(MathF.Round(origin.X - source.Width / 2f), MathF.Round(origin.Y - source.Height), source.Width, source.Height);
        destination = destination with { Y = destination.Y - MathF.Round(Echanges.Hauteur(this)) };
        destination = Mort.Pose(this, destination);
        destination = CombatFeedback.AdjustGuardPose(this, destination, false);
        if (Heritage.Actif)
        {
            destination = Heritage.Garde.Tituber(this, destination, now);
        }

        var (_, ecrasement) = Echanges.Pose(this);
        destination = destination with { X = destination.X + ecrasement };

        var alpha = Mort.Alpha(this, tint.A);
        if (IsDying && this is not Player)
        {
            alpha = CombatFeedback.DeathAlpha(this, alpha);
        }

        tint = new Color(Math.Clamp(alpha, 0, 255), tint.R, tint.G, tint.B);

        // The crown of a beam's charge follows its length, read before the body's strips are drawn.
        if (KiBeam.PhaseOf(this) == BeamPhase.Charging)
        {
            _rayonChargeDepuis = _rayonChargeDepuis == 0 ? now : _rayonChargeDepuis;
            Heritage.Rayon.SuivreLaCharge(this, now - _rayonChargeDepuis);
        }
        else
        {
            _rayonChargeDepuis = 0;
        }

        CombatFeedback.DrawSparksBehind(this);
        CombatFeedback.DrawShield(this, destination, false);
        Telegraphe.DessinerContour(this, destination, texture, source);
    }

    partial void OnDrawn(int row, IGameTexture texture, FloatRect source, FloatRect destination, Color tint)
    {
        // L'éclat blanc d'un coup reçu, par-dessus le corps.
        var blanc = CombatFeedback.WhiteFlash(this);
        if (blanc > 0 && KiCharge.MaskOf(texture, source, 0) is { } masque)
        {
            Core.Graphics.DrawGameTexture(masque, new FloatRect(0, 0, masque.Width, masque.Height), destination, new Color(Math.Min(blanc, (int)tint.A), 255, 255, 255));
        }

        Mort.DessinerAme(this, texture, source, destination, tint.A);
        Aureole.Dessiner(this, texture, source, destination, tint.A);
        CombatFeedback.DrawShield(this, destination, true);
        CombatFeedback.DrawSparksInFront(this);
    }
}

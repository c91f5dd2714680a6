using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.GameObjects.NPCs;

namespace Intersect.Client.Entities;

/// <summary>
/// L'état de combat d'une entité, tel que le serveur le dit et que les traits du combat le montrent : la garde,
/// les coups reçus, les glissades, les coups de l'héritage.
/// </summary>
public partial class Entity
{
    #region Les glissades

    /// <summary>La glissade en cours.</summary>
    public Dash? Dashing { get; set; }

    /// <summary>Les glissades reçues qui attendent la fin de celle en cours.</summary>
    public Queue<Dash> DashQueue { get; } = new();

    /// <summary>Le début de la dernière glissade.</summary>
    public long DashTimer { get; set; }

    /// <summary>La position reçue pendant une glissade : elle est prise à la fin de la glissade.</summary>
    public (Guid MapId, int X, int Y, Direction Direction)? PendingDashMove { get; set; }

    /// <summary>Une glissade reçue du serveur : elle commence quand la précédente finit.</summary>
    public void AddDash(Dash dash)
    {
        DashQueue.Enqueue(dash);
        OnDashAdded(dash);
    }

    /// <summary>Ce que les traits du monde font d'une glissade reçue (le combat : projections, ruées, esquives).</summary>
    partial void OnDashAdded(Dash dash);

    private void UpdateDash(long now)
    {
        if (Dashing == null)
        {
            if (!DashQueue.TryDequeue(out var next))
            {
                return;
            }

            Dashing = next;
            DashTimer = now;
            StopMoving();
        }

        var dash = Dashing;
        var duration = Math.Max(1, dash.EndsAt - dash.StartedAt);
        var progress = Math.Clamp((now - dash.StartedAt) / (float)duration, 0f, 1f);
        OffsetX = dash.StartOffset.X + (dash.EndOffset.X - dash.StartOffset.X) * progress;
        OffsetY = dash.StartOffset.Y + (dash.EndOffset.Y - dash.StartOffset.Y) * progress;

        if (progress < 1f)
        {
            return;
        }

        Dashing = null;
        OffsetX = 0;
        OffsetY = 0;

        if (DashQueue.Count == 0 && PendingDashMove is { } move)
        {
            PendingDashMove = null;
            MoveTo(move.MapId, move.X, move.Y, move.Direction);
        }
    }

    #endregion

    #region La garde

    public bool IsBlocking { get; set; }

    /// <summary>La jauge de garde, en pour cent : pleine tant que le serveur n'en a rien dit.</summary>
    public int GuardPercent { get; set; } = 100;

    public float GuardBlend { get; set; }

    public long GuardBlendAt { get; set; }

    public long GuardBreakUntil { get; set; }

    public long GuardFlashUntil { get; set; }

    public long GuardHitAt { get; set; }

    public long GuardLockedUntil { get; set; }

    public long GuardShownUntil { get; set; }

    public long GuardStunnedUntil { get; set; }

    public bool IsGuardStunned => GuardStunnedUntil > Timing.Global.Milliseconds;

    #endregion

    #region Les coups reçus

    public long HitFlashUntil { get; set; }

    public long HitWhiteUntil { get; set; }

    public long HitShakeAt { get; set; }

    public float HitRecoilX { get; set; }

    public float HitRecoilY { get; set; }

    /// <summary>D'où venait la boule de ki qui a tué l'entité.</summary>
    public float KiKillHeadingX { get; set; }

    public float KiKillHeadingY { get; set; }

    /// <summary>Si l'entité saigne sous les coups.</summary>
    public bool Bleeds { get; set; } = true;

    #endregion

    #region L'allure

    public bool IsSprinting { get; set; }

    public bool IsCharging { get; set; }

    public long TransformingUntil { get; set; }

    public bool IsTransforming => TransformingUntil > Timing.Global.Milliseconds;

    public FlightMode FlightMode { get; set; }

    public BossVisual BossVisual { get; set; }

    /// <summary>La part de la vie sous laquelle le boss enrage, en pour cent ; 0 pour jamais.</summary>
    public int BossEnragePercent { get; set; }

    /// <summary>Le rayon du corps, en pixels : la place qu'il prend quand on le frappe ou le pousse.</summary>
    public float RayonDuCorps { get; set; } = 8f;

    public bool EstMonstreAuPixel { get; set; }

    /// <summary>Sa position suit le pixel (déplacement libre) plutôt que la case, pilotée par ce client.</summary>
    public bool EstPiloteLibrement { get; set; }

    /// <summary>Sa position suit le pixel, interpolée entre les positions reçues.</summary>
    public bool EstInterpoleeLibrement { get; set; }

    /// <summary>Il revient au milieu de sa case après une poussée.</summary>
    public bool SeRecentre { get; set; }

    #endregion

    #region Les coups de l'héritage

    public CoupHeritage CoupEnCours { get; set; }

    /// <summary>L'avance du coup en cours sur son premier cadre, en millisecondes.</summary>
    public int AvanceDuCoupEnCours { get; set; }

    public CoupHeritage DernierCoupHeritage { get; set; }

    public Guid CibleDuDernierCoupHeritage { get; set; }

    public long FinDuDernierCoupHeritage { get; set; }

    public bool PousseeHeritageEnCours { get; set; }

    public bool ReculeSousLesCoups { get; set; }

    public bool MassiveSousLesCoups { get; set; }

    #endregion
}

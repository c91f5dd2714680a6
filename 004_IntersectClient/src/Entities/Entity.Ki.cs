using Intersect.Client.Core;
using Intersect.Client.Entities.Events;
using Intersect.Client.Entities.Projectiles;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que le ki, le vol et les formes font de chaque corps : où le vol le porte, sa pose de vol ou de technique,
/// sa forme, son ombre, ses auras derrière et devant lui, et ce qu'ils suivent de lui à chaque image.
/// </summary>
public partial class Entity
{
    /// <summary>Le dessin en cours est celui des corps en vol, par-dessus le décor (<see cref="Flight.DrawAirborne"/>).</summary>
    internal static bool DessinAuVol { get; set; }

    /// <summary>La forme vue à l'image précédente ; rien avant la première.</summary>
    private string? _formeVue;

    private Dash? _glissadeVue;

    private int _imageVue = -1;

    /// <summary>Le début de la course en cours, 0 hors de la course.</summary>
    private long _courtDepuis;

    /// <summary>
    /// L'entité posée sur une autre case (une esquive) se tient au milieu de celle-ci : la poussée des Arts de
    /// bataille et le retour au milieu de la case s'arrêtent.
    /// </summary>
    public void RecalculerLOrigine()
    {
        PousseeHeritageEnCours = false;
        SeRecentre = false;
        OffsetX = 0;
        OffsetY = 0;
    }

    partial void OnKiOrigin(ref float x, ref float y)
    {
        x += Flight.ShiftX(this);
        y += Flight.ShiftY(this) - Flight.Altitude(this);
    }

    partial void OnKiUpdated(long now)
    {
        // La forme prise change : la transformation commence ou s'achève.
        var forme = TransformedSprite ?? string.Empty;
        if (_formeVue != null && forme != _formeVue)
        {
            Transformation.OnSpriteChanged(this, _formeVue, forme);
        }

        _formeVue = forme;

        // Une glissade commence : projeté, le corps laisse ses traces.
        if (!ReferenceEquals(Dashing, _glissadeVue))
        {
            if (Dashing is { IsKnockback: true } glissade && MapInstance is { } carte)
            {
                Knockback.OnStart(this, glissade, carte);
            }

            _glissadeVue = Dashing;
        }

        if (MapInstance is { } map)
        {
            Knockback.Observe(this, map);
        }

        DashAnime.Observer(this);
        if (Dashing == null)
        {
            ChuteDansLeVide.Finir(Id);
        }

        // Chaque image de la marche pose un pied : les empreintes dans le sable.
        if (IsMoving && SpriteFrame != _imageVue)
        {
            SandSteps.OnWalkFrame(this, SpriteFrame, SpriteAnimation == SpriteAnimations.Run);
        }

        _imageVue = IsMoving ? SpriteFrame : -1;
        _courtDepuis = SpriteAnimation != SpriteAnimations.Run ? 0 : _courtDepuis == 0 ? now : _courtDepuis;

        if (this is Event evenement)
        {
            Levitation.Tenir(evenement, now);
        }
    }

    partial void OnKiDrawing(int row, ref IGameTexture texture, ref FloatRect source, ref FloatRect destination, ref Color tint, ref bool drawn)
    {
        // Le corps en vol se dessine par-dessus le décor, pas avec ceux du sol.
        if (!DessinAuVol && Flight.IsAirborne(this))
        {
            drawn = true;

            return;
        }

        if (!DessinAuVol)
        {
            Graphics.AvantLeCorps(this);
        }

        // La pose : une technique de maître ou le vol ; sinon la planche de la forme qui se construit.
        var (largeur, hauteur) = (source.Width, source.Height);
        var pose = texture;
        var portee = 0f;
        if (Maitres.TryPose(this, row, ref pose, ref source) || Flight.TryPose(this, row, ref pose, ref source, out portee))
        {
            texture = pose;
        }
        else if (Transformation.SpriteTexture(this, texture, SpriteFrames <= 1, AnimatedTextures.ContainsKey(SpriteAnimations.Attack)) is { } planche)
        {
            texture = planche;
        }

        // Une pose d'une autre taille garde les pieds où ils étaient.
        if (source.Width != largeur || source.Height != hauteur)
        {
            destination = new FloatRect(MathF.Round(destination.X + (largeur - source.Width) / 2f), destination.Bottom - source.Height, source.Width, source.Height);
        }

        // Un événement qui flotte : sa bande d'ombre reste au sol, le corps monte au-dessus.
        if (this is Event && Levitation.Couper(this, ref source, out var ombre, out var leve))
        {
            Levitation.DessinerLOmbre(texture, ombre, destination, tint);
            destination = new FloatRect(destination.X, destination.Bottom - leve - source.Height, destination.Width, source.Height);
        }

        var (reculX, reculY) = Knockback.Pose(this);
        var (foulee, fouleeY) = SpriteAnimation == SpriteAnimations.Run ? RunStride.Offset(texture, source, SpriteFrame, SpriteFrames) : (0, 0);
        var penche = _courtDepuis == 0 ? 0f : RunStride.Lean(row, _courtDepuis, Timing.Global.Milliseconds);
        destination = destination with
        {
            X = destination.X + reculX + foulee + MathF.Round(penche) + Flight.RiderSway(this),
            Y = destination.Y + reculY + fouleeY - MathF.Round(portee),
        };
        destination = Maitres.Pose(this, destination);
        destination = DashAnime.Pose(this, destination);
        destination = KiBlast.KillProjection(this, destination);

        var alpha = Vanish.Flicker(this, ChuteDansLeVide.Alpha(this, tint.A));
        tint = new Color(alpha, tint.R, tint.G, tint.B);

        // Derrière le corps : l'ombre, le nuage, les langues du sprint, les auras.
        GroundShadow.Draw(this, destination, alpha);
        Flight.DrawCloudBehind(this);
        Flight.DrawSprintBehind(this, destination, texture, source);
        KiCharge.DrawAura(this, destination, texture, source);
        Transformation.DrawAura(this, destination);
        FormAura.DrawBehind(this, destination, texture, source);
        BoulesDeCristal.DrawBehind(this, destination, tint);
        KarmaAura.DrawCriminalFlames(this, destination);
    }

    partial void OnKiDrawn(IGameTexture texture, FloatRect source, FloatRect destination, Color tint)
    {
        // Devant le corps : les lueurs, le devant des auras, le nuage, et la mémoire de l'image pour les fantômes.
        KiCharge.DrawGlow(this, texture, source, destination);
        Transformation.DrawGlow(this, texture, source, destination);
        FormAura.DrawFront(this, destination);
        BoulesDeCristal.DrawFront(this, destination, tint);
        Flight.DrawCloud(this, destination);
        Flight.DrawSprintFront(this, destination, texture, source);
        Afterimages.Remember(this, texture, source, destination);
    }
}

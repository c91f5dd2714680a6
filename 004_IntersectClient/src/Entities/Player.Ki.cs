using Intersect.Client.Core;
using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Enums;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que l'esquive, le sprint et le vol lisent des touches du joueur de ce client, et ce qui le retient.
/// </summary>
public partial class Player
{
    /// <summary>Avant que l'esquive le fige, le joueur se pose sur la case où le serveur le sait déjà : le pas en cours s'achève.</summary>
    public void PoserSaPositionAvantDeSeFiger() => StopMoving();

    /// <summary>Le sens du bond que les touches tenues demandent, sur chaque axe : -1, 0 ou 1.</summary>
    public (sbyte X, sbyte Y) DirectionTenuePourLeBond() => (
        (sbyte)((Controls.IsGameControlPressed(Control.MoveRight) ? 1 : 0) - (Controls.IsGameControlPressed(Control.MoveLeft) ? 1 : 0)),
        (sbyte)((Controls.IsGameControlPressed(Control.MoveDown) ? 1 : 0) - (Controls.IsGameControlPressed(Control.MoveUp) ? 1 : 0))
    );

    /// <summary>La touche du bond était tenue à l'image d'avant : seul l'appui compte.</summary>
    private bool _bondTenu;

    /// <summary>La touche pour se retourner était tenue à l'image d'avant.</summary>
    private bool _retourTenu;

    partial void OnKiLocalUpdated(long now)
    {
        // Le sprint suit sa touche, et le serveur le sait à chaque changement.
        var sprinte = Controls.IsGameControlPressed(Control.Sprint);
        if (sprinte != IsSprinting)
        {
            IsSprinting = sprinte;
            PacketSender.SendSprint(sprinte);
        }

        Vanish.UpdateInput(this);

        // Le bond part à l'appui de sa touche, vers les touches tenues ou le regard : la glissade vient du serveur.
        var bondit = Controls.IsGameControlPressed(Control.Jump);
        if (bondit && !_bondTenu && !IsBusy && !IsDying && Dashing == null)
        {
            var (versX, versY) = DirectionTenuePourLeBond() is (0, 0) ? Delta(DirectionFacing) : DirectionTenuePourLeBond();
            DashAnime.Appui(this, versX, versY);
            PacketSender.SendDashRequest(versX, versY, TargetId);
        }

        _bondTenu = bondit;

        // Se retourner : à l'appui de sa touche, le joueur fait face à l'autre sens, et le dit au serveur.
        var retourne = Controls.IsGameControlPressed(Control.TurnAround);
        if (retourne && !_retourTenu && !IsBusy && !IsDying && DirectionFacing != Direction.None)
        {
            var (dx, dy) = Delta(DirectionFacing);
            TurnTo(DirectionOf(-dx, -dy));
        }

        _retourTenu = retourne;
        SprintDust.Observe(this, SprintSkid.Observe(this));

        // Le tir de Makankosappo chargé suit le pointeur.
        if (Maitres.ChargeDe(this) == TechniqueDeMaitre.Makankosappo)
        {
            Maitres.Viser(this, AngleVersLePointeur());
        }
    }

    partial void OnKiUsingSpell(Guid spellId)
    {
        // Une technique de maître qui se tient commence sa charge sans attendre le serveur, tournée vers le pointeur.
        var technique = Options.Instance.Maitres.TechniqueDe(spellId);
        if (MaitresOptions.SeTient(technique))
        {
            Maitres.CommencerLocal(this, technique, AngleVersLePointeur());
        }
    }

    /// <summary>L'angle du corps vers le pointeur, en degrés, y vers le bas ; sans souris, celui du regard.</summary>
    private float AngleVersLePointeur()
    {
        if (Globals.InputManager is { } entrees)
        {
            var pointeur = Graphics.ConvertToWorldPoint(entrees.GetMousePosition());
            var centre = Center;

            return MathF.Atan2(pointeur.Y - centre.Y, pointeur.X - centre.X) * 180f / MathF.PI;
        }

        var (dx, dy) = Delta(DirectionFacing);

        return MathF.Atan2(dy, dx) * 180f / MathF.PI;
    }

    partial void OnKiMovement(Direction direction, ref bool held)
    {
        var (dx, dy) = Delta(direction);
        held = Vanish.EstFige(this) ||
               Flight.IsDown(this) ||
               Flight.IsAirborne(this) && Flight.BlocksFlight(this, new Point(X + dx, Y + dy));
    }
}

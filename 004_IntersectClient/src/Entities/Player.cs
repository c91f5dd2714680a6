using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Un joueur. Celui de ce client (<see cref="Globals.Me"/>) marche aux touches, vise ses cibles et dit au
/// serveur chacun de ses pas.
/// </summary>
public partial class Player : Entity
{
    public Player(Guid id) : base(id, EntityType.Player)
    {
        Inventory = new Items.Item[Math.Max(0, Options.Instance.Player.MaxInventory)];
        Hotbar = new HotbarInstance[Math.Max(0, Options.Instance.Player.HotbarSlotCount)];
    }

    /// <summary>Le joueur de ce client.</summary>
    public bool IsLocal => ReferenceEquals(Globals.Me, this);

    /// <summary>Le temps de l'image en cours, en millisecondes.</summary>
    public float elapsedtime { get; private set; }

    private long _lastUpdate;

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        var now = Timing.Global.Milliseconds;
        elapsedtime = _lastUpdate == 0 ? 0 : now - _lastUpdate;
        _lastUpdate = now;

        if (IsLocal)
        {
            ProcessTarget();
            ProcessMovement();
            OnLocalUpdated(now);
            OnKiLocalUpdated(now);
        }

        return true;
    }

    /// <summary>Ce que les traits du monde font du joueur de ce client à chaque image, après son pas.</summary>
    partial void OnLocalUpdated(long now);

    /// <summary>Ce que l'esquive, le sprint et la glissade lisent des touches du joueur de ce client.</summary>
    partial void OnKiLocalUpdated(long now);

    /// <summary>Occupé : un dialogue, une fenêtre de commerce ou d'échange retient le joueur.</summary>
    public bool IsBusy => Globals.EventDialogs.Count > 0 || Globals.EventHolds.Count > 0;

    #region La marche

    /// <summary>
    /// La direction que demandent les touches tenues : les deux axes font une diagonale quand la carte les
    /// permet ; sinon l'axe vertical l'emporte, à moins que le joueur regarde déjà sur l'axe horizontal.
    /// </summary>
    public static Direction DirectionFromInput(bool up, bool down, bool left, bool right, bool diagonals, Direction facing)
    {
        var dy = (down ? 1 : 0) - (up ? 1 : 0);
        var dx = (right ? 1 : 0) - (left ? 1 : 0);

        if (dx != 0 && dy != 0 && !diagonals)
        {
            var horizontal = facing is Direction.Left or Direction.Right;
            if (horizontal && DirectionOf(dx, 0) == facing)
            {
                dy = 0;
            }
            else
            {
                dx = 0;
            }
        }

        return DirectionOf(dx, dy);
    }

    /// <summary>La direction que les touches du jeu demandent à cette image.</summary>
    private Direction InputDirection() => DirectionFromInput(
        Controls.IsGameControlPressed(Control.MoveUp),
        Controls.IsGameControlPressed(Control.MoveDown),
        Controls.IsGameControlPressed(Control.MoveLeft),
        Controls.IsGameControlPressed(Control.MoveRight),
        Options.Instance.Map.EnableDiagonalMovement,
        DirectionFacing
    );

    private void ProcessMovement()
    {
        if (IsMoving || Dashing != null || DashQueue.Count > 0 || IsDying || IsBusy || MapInstance == null)
        {
            return;
        }

        var direction = InputDirection();
        if (direction == Direction.None)
        {
            return;
        }

        var held = false;
        OnCombatMovement(direction, ref held);
        OnKiMovement(direction, ref held);
        if (held)
        {
            return;
        }

        TryMove(direction);
    }

    /// <summary>Ce qui retient le joueur de ce client au combat : le geste d'un coup, un clash, un étourdissement.</summary>
    partial void OnCombatMovement(Direction direction, ref bool held);

    /// <summary>Ce qui retient le joueur de ce client : l'esquive qui le fige, la chute du vol, une case où l'on ne vole pas.</summary>
    partial void OnKiMovement(Direction direction, ref bool held);

    /// <summary>
    /// Un pas dans une direction : vers la case voisine, sur la carte voisine au bord. Une case bloquée
    /// retient le joueur, qui se tourne seulement. Vrai quand le pas est fait.
    /// </summary>
    public bool TryMove(Direction direction)
    {
        if (!TryStep(MapId, X, Y, direction, out var toMap, out var toX, out var toY) ||
            IsBlocked(toMap, toX, toY))
        {
            TurnTo(direction);

            return false;
        }

        var previousMap = MapId;
        StartStep(direction, toMap, toX, toY);
        PacketSender.SendMove(toMap, toX, toY, direction);

        if (toMap != previousMap)
        {
            FetchNewMaps();
        }

        return true;
    }

    /// <summary>Si la case (<paramref name="x"/>, <paramref name="y"/>) de la carte retient le joueur.</summary>
    public bool IsBlocked(Guid mapId, int x, int y)
    {
        IEntity? blockedBy = null;

        return IsTileBlocked(new Point(x, y), Z, mapId, ref blockedBy, false, true, true) != -1;
    }

    /// <summary>Se tourne vers une direction, et le dit au serveur quand elle change.</summary>
    public void TurnTo(Direction direction)
    {
        if (direction == Direction.None || direction == DirectionFacing)
        {
            return;
        }

        DirectionFacing = direction;
        PacketSender.SendDirection(direction);
    }

    /// <summary>
    /// Demande les cartes autour de celle du joueur qui ne sont pas chargées, et oublie celles qui sont
    /// sorties du voisinage.
    /// </summary>
    public static void FetchNewMaps()
    {
        if (Globals.Me is not { } me || !Globals.GridMaps.TryGetValue(me.MapId, out var position))
        {
            return;
        }

        var missing = new List<Guid>();
        for (var x = position.X - 1; x <= position.X + 1; x++)
        {
            for (var y = position.Y - 1; y <= position.Y + 1; y++)
            {
                var id = Globals.MapAt(x, y);
                if (id != Guid.Empty && !MapInstance.TryGet(id, out _) && MapInstance.MapNotRequested(id))
                {
                    missing.Add(id);
                }
            }
        }

        if (missing.Count > 0)
        {
            ChargementDesCartes.DemanderLesVoisines(missing.ToArray());
        }

        MapInstance.ForgetFarMaps(position.X, position.Y);
    }

    #endregion

    #region La cible

    /// <summary>L'entité visée, <see cref="Guid.Empty"/> sans cible.</summary>
    public Guid TargetId { get; set; }

    public Entity? Target => TargetId != Guid.Empty && Globals.Entities.TryGetValue(TargetId, out var target) ? target : null;

    /// <summary>Vise une entité.</summary>
    public bool TryTarget(Entity? target)
    {
        if (target == null || target == this || target.IsDisposed)
        {
            return false;
        }

        if (TargetId == target.Id)
        {
            return true;
        }

        TargetId = target.Id;
        Heritage.Cible.CibleDesignee(this, target.Id);

        return true;
    }

    /// <summary>Ne vise plus rien.</summary>
    public void ClearTarget()
    {
        if (TargetId == Guid.Empty)
        {
            return;
        }

        TargetId = Guid.Empty;
    }

    /// <summary>La cible qui n'est plus là est oubliée.</summary>
    private void ProcessTarget()
    {
        if (TargetId != Guid.Empty && Target is not { IsDisposed: false })
        {
            ClearTarget();
        }
    }

    /// <summary>La ressource que le joueur est allé récolter d'un clic, <see cref="Guid.Empty"/> sans.</summary>
    public Guid RecolteAuClic { get; set; }

    /// <summary>Une récolte au clic est en cours.</summary>
    public bool RecolteDejaEnCours => RecolteAuClic != Guid.Empty;

    /// <summary>Renonce à la récolte au clic.</summary>
    public void AnnulerLaRecolteAuClic() => RecolteAuClic = Guid.Empty;

    /// <summary>Un autre joueur du même groupe ou du même clan.</summary>
    public bool IsAllyOf(Player other) =>
        other == this ||
        Party.Any(member => member.Id == other.Id) ||
        (IsInGuild && !string.IsNullOrEmpty(other.Guild) && other.Guild == Guild);

    #endregion
}

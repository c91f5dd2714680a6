/*
 * Shows a full-canvas radial menu that places the current set of entries evenly around the centre
 * and lets a direction vector pick one. Three fields hold the state: `_niveau` (the ring shown
 * now), `_groupe` (the expanded root entry, or null) and `_choix` (the aimed index, or -1).
 * `Ouvrir` resets them and `Viser` updates the aim. `Relacher` and `Valider` pass through
 * `Choisir`, which either swaps the ring for a group's children or closes the wheel and runs the
 * entry's action. `Retour` climbs back to the root or closes the wheel, and `Render` redraws from
 * the same three fields every frame.
 */
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;

using Color = Intersect.Color;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game;

// Roue des menus, en vue d'ensemble : Inventaire, Sorts, Equipement, Quetes, Carte, Progression et Social.
// On vise un onglet, on le lâche, il s'ouvre. Progression et Social déplient un groupe ; `Retour` remonte
// d'un cran, puis ferme la roue.
public sealed class RoueDesMenus : Base
{
    /// <summary>
    /// Distance in pixels from the centre to each entry's centre; only `Render` uses it.
    /// </summary>
    private const int Rayon = 150;
    /// <summary>
    /// Side of each entry's square frame; it also positions the label under the frame.
    /// </summary>
    private const int Taille = 72;
    /// <summary>
    /// Minimum length of the aim vector. It is compared squared to avoid a square root, so (0.4,
    /// 0.4) gives 0.32 &lt; 0.36 and is ignored.
    /// </summary>
    private const float SeuilVisee = 0.6f;

    private readonly Canvas _canvas;
    private readonly Entree[] _racine;

    /// <summary>
    /// Either `_racine` or the `Groupe` array of the expanded entry; its length sets the slice
    /// count for both aiming and drawing.
    /// </summary>
    private Entree[] _niveau;
    /// <summary>
    /// Null while the root ring is shown; otherwise the root entry whose children fill `_niveau`.
    /// </summary>
    private Entree? _groupe;
    /// <summary>
    /// Index into `_niveau`, or -1 for no aim. It must be reset or recomputed whenever `_niveau`
    /// changes, because the rings hold 7, 5 or 3 entries.
    /// </summary>
    private int _choix = -1;

    /// <summary>
    /// Refers to the most recently constructed wheel.
    /// </summary>
    public static RoueDesMenus? Courante { get; private set; }

    public RoueDesMenus(Canvas canvas, GameInterface ui) : base(canvas, nameof(RoueDesMenus))
    {
        _canvas = canvas;
        // The control takes no mouse input, so it is driven only through `Viser`, `Relacher`,
        // `Valider` and `Retour`.
        MouseInputEnabled = false;
        IsHidden = true;
        Courante = this;

        _racine =
        [
            new Entree(
            Strings.GameMenu.Items,
            "hud_inventory.png",
            () => ui.GameMenu?.ToggleInventoryWindow()
            ),
            new Entree(
            Strings.GameMenu.Spells,
            "hud_spell.png",
            () => ui.GameMenu?.ToggleSpellsWindow()
            ),
            new Entree(
            Strings.GameMenu.Character,
            "hud_character.png",
            () => ui.GameMenu?.ToggleCharacterWindow()
            ),
            new Entree(
            Strings.MenuWheel.Quests,
            "hud_quests.png",
            () => ui.GameMenu?.ToggleQuestsWindow()
            ),
            new Entree(Strings.MenuWheel.Map, "hud_map.png", ui.ToggleWorldMapWindow),
            new Entree(
                Strings.GameMenu.Progression,
                "hud_progression.png",
                null,
                Groupe: [
                        new Entree(
                    Strings.MenuWheel.Rewards,
                    "galvoria_menu_icone_cadeau.png",
                    ui.ToggleDailyRewardWindow
                ),
                new Entree(
                    Strings.Achievements.Title,
                    "galvoria_star_gold.png",
                    ui.ToggleAchievementsWindow
                ),
                new Entree(
                    Strings.Professions.Title,
                    "galvoria_menu_icone_metiers.png",
                    ui.ToggleProfessionsWindow
                ),
                new Entree(
                    Strings.MenuWheel.Teachings,
                    "galvoria_star_gold.png",
                    ui.ToggleTeachingsScreen
                ),
                new Entree(
                    Strings.Rankings.Title,
                    "galvoria_menu_icone_classements.png",
                    ui.ToggleRankingsScreen
                ),
                ]
            ),
            new Entree(
            Strings.GameMenu.Social,
            "hud_social.png",
            null,
            Groupe: [
                    new Entree(
                Strings.GameMenu.Friends,
                "galvoria_carte_icone_ami.png",
                () => ui.GameMenu?.ToggleFriendsWindow()
                ),
                new Entree(
                    Strings.GameMenu.Party,
                    "galvoria_carte_icone_groupe.png",
                    () => ui.GameMenu?.TogglePartyWindow()
                ),
                new Entree(
                    Strings.Guilds.Guild,
                    "galvoria_carte_icone_clan.png",
                    () => ui.GameMenu?.ToggleGuildWindow()
                ),
                ]
            )
        ];

        // Starts at the root so the ring is set before the first `Ouvrir`.
        _niveau = _racine;
    }

    /// <summary>
    /// Uses `IsVisibleInTree`, so this is false whenever a parent is hidden, even if the wheel
    /// itself is not.
    /// </summary>
    public bool EstOuverte => IsVisibleInTree;

    protected override void Dispose(bool disposing)
    {
        // Clears the static reference only if it still points here, so disposing an older wheel
        // leaves a newer one registered.
        if (ReferenceEquals(Courante, this))
        {
            Courante = null;
        }

        base.Dispose(disposing);
    }

    // --- La roue -----------------------------------------------------------
    public void Ouvrir()
    {
        _niveau = _racine;
        _groupe = null;
        _choix = -1;
        // Resized on every opening to the current canvas, which keeps the dimmed backdrop
        // full-screen and the ring centred.
        SetBounds(0, 0, _canvas.Width, _canvas.Height);
        IsHidden = false;
        BringToFront();
    }

    // Ferme sans rien ouvrir.
    public void Fermer()
    {
        IsHidden = true;
        // Leaves `_niveau` and `_groupe` as they are; `Ouvrir` resets them on the next opening.
        _choix = -1;
    }

    // `x` et `y` nuls au centre ; sous le seuil, la visée reste celle d'avant.
    public void Viser(float x, float y)
    {
        if ((x * x + y * y) < SeuilVisee * SeuilVisee)
        {
            return;
        }

        // `Atan2(x, y)` measures from +y toward +x, matching `Render`, where entry 0 sits at the
        // top and the indices run clockwise. For 7 entries and an aim of (1, 0): π/2 ÷ 0.898 =
        // 1.75, which rounds to entry 2.
        var angle = MathF.Tau / _niveau.Length;
        var index = (int)MathF.Round(MathF.Atan2(x, y) / angle);
        // C# `%` keeps the sign of the dividend, so adding the length and taking `%` again wraps
        // negatives. For example, an aim of (-1, 0) gives -2, then (-2 % 7 + 7) % 7 = 5.
        _choix = (index % _niveau.Length + _niveau.Length) % _niveau.Length;
    }

    public void Relacher()
    {
        // A valid aim takes priority over closing; `Choisir` may open a group instead of a window.
        if (_choix >= 0)
        {
            Choisir();

            return;
        }

        // Relâcher sans rien prendre, c'est poser la roue. Dans un groupe, la roue reste ouverte.
        if (_groupe is null)
        {
            Fermer();
        }
    }

    // Confirme l'onglet visé ; sans visée, rien ne se passe.
    public void Valider()
    {
        if (_choix >= 0)
        {
            Choisir();
        }
    }

    public void Retour()
    {
        if (_groupe is null)
        {
            Fermer();

            return;
        }

        // Dans un groupe, on remonte d'un cran.
        _choix = Array.IndexOf(_racine, _groupe);
        // The `IndexOf` above leaves the group just left as the aim, so the root ring highlights
        // it and a release or `Valider` reopens it.
        _niveau = _racine;
        _groupe = null;
    }

    private void Choisir()
    {
        // In range here because callers check for ≥ 0, `Viser` wraps the index and every ring
        // change resets or recomputes `_choix`.
        var choix = _niveau[_choix];

        if (choix.Groupe is { } groupe)
        {
            // Un groupe se déplie au lieu d'ouvrir un onglet.
            _groupe = choix;
            _niveau = groupe;
            // The old index could exceed the child ring; for example, 6 at the root against 3
            // entries in Social.
            _choix = -1;

            return;
        }

        Fermer();
        // Runs after `Fermer`, so the wheel is already hidden when the action runs; the `?.` makes
        // an entry without an action only close the wheel.
        choix.Ouvrir?.Invoke();
    }

    // --- Dessin ------------------------------------------------------------
    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        var jeu = skin.Renderer;
        // Dims the whole control before the ring is drawn.
        TechniqueArt.Fill(jeu, new Rectangle(0, 0, Width, Height), TechniqueArt.Alpha(TechniqueArt.Void, 0.55f));

        var cx = Width / 2;
        var cy = Height / 2;
        TechniqueArt.Glow(jeu, cx, cy, 240, TechniqueArt.Alpha(TechniqueArt.Ki, 0.08f), additive: true);

        for (var i = 0; i < _niveau.Length; i++)
        {
            var entree = _niveau[i];
            // Uses the same slice angle as `Viser`. For 7 entries, i = 2 gives a ≈ 1.795, which
            // puts the entry at (cx + 146, cy + 33).
            var a = i * MathF.Tau / _niveau.Length;
            var x = cx + (int)MathF.Round(MathF.Sin(a) * Rayon);
            var y = cy - (int)MathF.Round(MathF.Cos(a) * Rayon);
            var vise = i == _choix;
            var cadre = new Rectangle(x - Taille / 2, y - Taille / 2, Taille, Taille);
            // Inset 3 px on each side, giving a 66×66 fill inside the 72×72 frame.
            var bord = new Rectangle(cadre.X + 3, cadre.Y + 3, Taille - 6, Taille - 6);
            var trace = vise ? TechniqueArt.Mix(TechniqueArt.Ki, TechniqueArt.White, 0.6f) : TechniqueArt.Line2;

            if (vise)
            {
                TechniqueArt.Glow(jeu, x, y, Taille * 0.95f, TechniqueArt.Alpha(TechniqueArt.Ki, 0.45f), additive: true);
            }

            // The draw order is frame outline, dark fill, the aimed radial glow, the icon, then
            // the ring on top.
            TechniqueArt.Image(jeu, "tech_hexa_bord.png", cadre, trace);
            TechniqueArt.Image(jeu, "tech_hexa.png", bord, new Color(240, 8, 11, 19));
            if (vise)
            {
                TechniqueArt.Image(
                    jeu,
                    "tech_hexa_radial.png",
                    bord,
                    TechniqueArt.Mix(TechniqueArt.Ki, new Color(255, 22, 28, 44), 0.35f)
                );
            }

            TechniqueArt.Image(
                jeu,
                entree.Icone,
                new Rectangle(x - 18, y - 18, 36, 36),
                vise ? TechniqueArt.White : TechniqueArt.Alpha(TechniqueArt.White, 0.8f)
            );
            TechniqueArt.Image(jeu, "tech_hexa_anneau.png", cadre, trace);

            // Places the label's centre 11 px below the frame's bottom edge.
            TechniqueArt.TextCenter(
                jeu,
                TechniqueArt.Label,
                10,
                entree.Nom,
                x,
                y + Taille / 2 + 11,
                vise ? TechniqueArt.Text : TechniqueArt.Soft
            );
        }

        // Precedence: the aimed entry's name, then the open group's name, then the wheel title.
        var titre = _choix >= 0
            ? _niveau[_choix].Nom
            : _groupe?.Nom ?? Strings.MenuWheel.Title;
        TechniqueArt.TextCenter(jeu, TechniqueArt.Heavy, 18, titre.ToUpperInvariant(), cx, cy - 9, TechniqueArt.Text);

        // Picks group help inside a group, the "open group" hint when a root group entry is aimed,
        // and root help otherwise.
        var aide = _groupe is not null
            ? Strings.MenuWheel.HelpGroup
            : _choix >= 0 && _niveau[_choix].Groupe is not null
                ? Strings.MenuWheel.HelpOpenGroup
                : Strings.MenuWheel.HelpRoot;
        TechniqueArt.TextCenter(jeu, TechniqueArt.Body, 10, aide, cx, cy + 13, TechniqueArt.Soft);
    }

    /// <summary>
    /// An entry with non-null `Groupe` expands instead of running `Ouvrir`. Record equality
    /// compares `Groupe` by reference, which lets `Retour` find the same instance in `_racine`.
    /// </summary>
    private sealed record Entree(
        string Nom,
        string Icone,
        Action? Ouvrir,
        Entree[]? Groupe = null
    );
}

/*
 * Drives the clan window and redraws it from the local player's clan data on each draw call,
 * choosing one of several views. A player outside a clan gets the foundation rail and the clan
 * directory. A member gets their own clan with a member sheet, the identity editor, or the
 * directory. A public clan page fills the whole width. A handful of fields carry the state between
 * frames: the view flags, the selected member and clan, the open page name and one shared scroll
 * state. Every list writes that scroll state while drawing, and the mouse-wheel handler and the
 * scrollbar read it back. Four text boxes live as real child controls: PlacerChamps shows and
 * places them on each Update, while the drawing code paints their frames and placeholders. Actions
 * open confirmation cards or input boxes, or send packets through PacketSender, often wrapped in
 * Envoyer.
 */
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Localization;
using Intersect.Network.Packets.Server;
using Intersect.Framework.Core.Timing;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Clan;

internal sealed class FenetreClan : FenetreCharte
{
    /// <summary>
    /// Layout values for the 1240 by 748 window, in the same units as the literal offsets used
    /// below. The drawing helpers hand them to _d together with those literals, so changing one
    /// constant moves only the pieces that read it and can push them out of line with neighbours
    /// that use a hard-coded number instead.
    /// </summary>
    private const float Largeur = 1240f;
    private const float Hauteur = 748f;
    private const float BodyTop = 58f;
    private const float BodyHeight = 676f;
    private const float RailLeft = 14f;
    private const float RailWidth = 224f;
    private const float CenterLeft = 248f;
    private const float CenterWidth = 700f;
    private const float Marge = 16f;
    private const float FicheLeft = 958f;
    private const float FicheWidth = 268f;
    private const float ChampTop = 74f;
    private const float ChampHeight = 36f;
    private const float TitreTop = 124f;
    private const float TitreHeight = 34f;
    private const float ListeTop = 170f;
    private const float ListeBas = 718f;
    private const float LigneWidth = 668f;
    private const float MembreHeight = 52f;
    private const float ClanHeight = 58f;
    private const float CandidatureHeight = 44f;
    private const float ObjectifHeight = 46f;
    private const float Pas = 6f;
    /// <summary>
    /// Number of directory entries per server page. DemanderAnnuaire and DrawAnnuaire both derive
    /// page counts from it: with 45 clans in total, the last page index is (45 - 1) / 20 = 2, so
    /// there are three pages.
    /// </summary>
    private const int PageAnnuaire = 20;
    private const float ChampLargeur = 532f;
    private const float LargeurPage = 1212f;
    private const float PageHeroHeight = 232f;
    private const float PageStatsTop = 300f;
    private const float PageStatsHeight = 62f;
    private const float PageBasTop = 372f;
    private const float PageGaucheWidth = 392f;
    private const float PageMeneurHeight = 190f;
    private const int PageColonnes = 4;

    /// <summary>
    /// These colours list alpha first and then red, green and blue, the same component order
    /// Harmonise multiplies. BodyLight and GrisHorsLigne are opaque greys, and GrisHorsLigne also
    /// tints offline members' sprites.
    /// </summary>
    private static readonly Color BodyLight = new Color(255, 196, 204, 220);
    private static readonly Color Rouge = new Color(255, 255, 120, 110);
    private static readonly Color GreyFrame = new Color(255, 70, 78, 96);
    private static readonly Color GrisHorsLigne = new Color(255, 196, 202, 214);

    /// <summary>
    /// True while a clan member is browsing the directory. For a player outside a clan the
    /// directory is shown whatever this flag says, because PlacerChamps and Dessiner test it
    /// together with IsInGuild.
    /// </summary>
    private bool _annuaire;
    /// <summary>
    /// Name of the directory entry highlighted in the list and shown in the right-hand sheet.
    /// DrawClan compares against it to turn a second click into opening the clan page.
    /// </summary>
    private string _clanChoisi = string.Empty;
    /// <summary>
    /// Name of the clan whose full page is open, or empty when no page is open. Several branches
    /// test _page.Length instead of a separate flag, so setting it to any non-empty name switches
    /// views.
    /// </summary>
    private string _page = string.Empty;
    /// <summary>
    /// Id of the member shown in the right-hand sheet. When no member carries this id, MembreChoisi
    /// falls back to the first member and DrawFicheMembre then writes that member's id back here.
    /// </summary>
    private Guid _membreChoisi;
    /// <summary>
    /// Scroll state shared by whichever list is drawn this frame: the first visible row, the total
    /// row count, the visible row count and the list rectangle. Dessiner resets the last three
    /// before drawing, and the wheel handler and Ascenseur read them back.
    /// </summary>
    private int _scroll;
    private int _rangees;
    private int _visibles;
    private Rectangle _liste;
    /// <summary>
    /// The four text boxes built in ConstruireChamps. They are non-null after construction, which
    /// is why later code dereferences them with the null-forgiving operator.
    /// </summary>
    private TextBox? _fondation;
    private TextBox? _invitation;
    private TextBox? _recherche;
    private TextBox? _tag;
    /// <summary>
    /// True while the leader is editing the clan tag, emblem and colour. Hide, the Cancel button
    /// and a successful save clear it.
    /// </summary>
    private bool _identite;
    /// <summary>
    /// Unsaved emblem and colour indexes picked in the identity editor. OuvrirIdentite seeds them
    /// from the current clan, and EnregistrerIdentite only sends them when the tag is valid.
    /// </summary>
    private int _emblemeChoisi;
    private int _couleurChoisie;

    /// <summary>
    /// The text boxes must exist before the first Update, because PlacerChamps dereferences all
    /// four without null checks.
    /// </summary>
    public FenetreClan(Canvas gameCanvas) : base(gameCanvas, nameof(FenetreClan))
    {
        ConstruireChamps();
    }

    protected override Rectangle Place => new(180, 76, 1240, 748);

    /// <summary>
    /// Reopens on the clan's main view: the directory flag, the open page and the scroll position
    /// are all reset. For a player outside a clan, Dessiner still shows the directory.
    /// </summary>
    public void Open()
    {
        _annuaire = false;
        _page = string.Empty;
        _scroll = 0;
        Show();
        BringToFront();
    }

    /// <summary>
    /// Removing keyboard focus from every field before hiding keeps keystrokes from reaching a text
    /// box that is no longer visible. Clearing _identite makes the next opening start on the normal
    /// view rather than the editor.
    /// </summary>
    public override void Hide()
    {
        _identite = false;
        _tag?.Blur();

        _fondation?.Blur();
        _invitation?.Blur();
        _recherche?.Blur();
        base.Hide();
    }

    public void UpdateList()
    {
    }

    /// <summary>
    /// Runs the layout and field placement only while the window is visible. PlacerChamps therefore
    /// runs every frame, which is why it only touches a field when its state actually differs.
    /// </summary>
    public void Update()
    {
        if (!IsHidden)
        {
            Placer();
            PlacerChamps();
        }
    }

    /// <summary>
    /// The wheel scrolls the current list only when the pointer is inside the rectangle that list
    /// recorded in _liste. Each notch moves one row, up for a positive delta, and the result is
    /// clamped to 0 through rows minus visible rows. For example, 12 rows with 8 visible allow
    /// offsets 0 to 4. Outside the list the event goes to the base class.
    /// </summary>
    protected override bool OnMouseWheeled(int delta)
    {
        var mouse = LocalMouse();
        if (!IsHidden && _liste.Contains(mouse.X, mouse.Y))
        {
            _scroll = Math.Clamp(_scroll + (delta > 0 ? -1 : 1), 0, Math.Max(0, _rangees - _visibles));
            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    // ----------------------------------------------------------------------
    // Les champs
    // ----------------------------------------------------------------------

    private void ConstruireChamps()
    {
        // Local factory for the four input fields. Each one starts hidden, draws no background and
        // accepts up to 32 characters, and pressing Enter runs the given action. Each is also
        // added to Interface.FocusComponents.
        TextBox Champ(string nom, Action<TextBox> soumission)
        {
            var champ = new TextBox(this, nom)
            {
                Font = TechniqueArt.Body,
                FontSize = 11,
                ShouldDrawBackground = false,
                MaximumLength = 32,
                IsHidden = true,
            };
            champ.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
            champ.SubmitPressed += (_, _) => soumission(champ);
            Interface.FocusComponents.Add(champ);

            return champ;
        }

        _fondation = Champ("Fondation", _ => Fonder());
        _tag = Champ("Tag", _ => EnregistrerIdentite());
        // The tag allows five characters, which matches the 2 to 5 character rule enforced by
        // EnregistrerIdentite and by the Save button in DrawIdentite.
        _tag.MaximumLength = 5;
        _invitation = Champ("Invitation", _ => Inviter());
        _recherche = Champ("Recherche", _ => DemanderAnnuaire(0));
    }

    /// <summary>
    /// Shows, hides and positions the real text boxes so they match the view Dessiner picks from
    /// the same flags. Outside a clan, the directory counts as shown whatever _annuaire says.
    /// </summary>
    private void PlacerChamps()
    {
        var enClan = Globals.Me?.IsInGuild ?? false;
        var showDirectory = _annuaire || !enClan;

        // Applies the visibility, font size and bounds of one field. Each property is written only
        // when it differs, so calling this every frame leaves fields in the right state untouched.
        void Poser(TextBox champ, bool visible, Rectangle zone)
        {
            // IsHidden equal to visible means the field's state is wrong. A field that is being
            // hidden also loses keyboard focus, so typing cannot go on into an invisible box.
            if (champ.IsHidden == visible)
            {
                champ.IsHidden = !visible;
                if (!visible)
                {
                    champ.Blur();
                }
            }

            if (!visible)
            {
                return;
            }

            if (((Label)champ).FontSize != Pt(13.5f))
            {
                ((Label)champ).FontSize = Pt(13.5f);
            }

            if (champ.X != zone.X || champ.Y != zone.Y || champ.Width != zone.Width || champ.Height != zone.Height)
            {
                champ.SetBounds(zone.X, zone.Y, zone.Width, zone.Height);
            }
        }

        // The foundation name field appears only for a player outside a clan with no clan page
        // open, which is when DrawRail calls DrawFondation.
        Poser(_fondation!, !enClan && _page.Length == 0, _d.R(32, TitreTop, (int)180f, (int)28f));
        // The invitation and search fields share one rectangle, but they are never visible
        // together. The invitation needs a member outside the directory, while the search needs
        // the directory or no clan, so the two conditions cannot both hold.
        Poser(_invitation!, enClan && !_annuaire && PeutInviter(), _d.R(298, 78, (int)488f, (int)28f));
        Poser(_recherche!, showDirectory && _page.Length == 0, _d.R(298, 78, (int)488f, (int)28f));
        Poser(_tag!, enClan && !_annuaire && _identite, _d.R((int)FicheWidth, 192, (int)180f, (int)28f));
    }

    /// <summary>
    /// Tells whether the given box has keyboard focus by reference comparison. The field frames use
    /// it to switch their outline to the Ki colour while the player is typing.
    /// </summary>
    private bool AuClavier(TextBox champ)
    {
        return ReferenceEquals(InputHandler.KeyboardFocus, champ);
    }

    // ----------------------------------------------------------------------
    // Actions
    // ----------------------------------------------------------------------

    private static bool PeutInviter()
    {
        // Rank 0, which the code treats as the leader, may always invite; any other rank needs the
        // Invite permission. With no local player, both sides evaluate to false.
        return Globals.Me?.Rank == 0 || (Globals.Me?.GuildRank?.Permissions.Invite ?? false);
    }

    /// <summary>Le titre d'un rang, tel qu'il est défini dans la configuration du serveur.</summary>
    private static string TitreDuRang(int rang)
    {
        // Clamps the rank into the configured table, so rank 7 with five ranks returns the title
        // at index 4, and a negative rank returns the first title.
        var rangs = Options.Instance.Guild.Ranks;

        return rangs[Math.Clamp(rang, 0, rangs.Length - 1)].Title;
    }

    private static GuildMember[] Membres()
    {
        // These accessors turn missing player data into empty arrays, so the drawing code can
        // count and loop without null checks. Applications come back empty for anyone who may not
        // invite, which hides the applications block from them entirely.
        return Globals.Me?.GuildMembers ?? [];
    }

    private static GuildApplication[] Candidatures()
    {
        if (!PeutInviter())
        {
            return [];
        }

        return Globals.Me?.GuildApplications ?? [];
    }

    private static GuildDirectoryEntry[] Annuaire()
    {
        return Globals.Me?.GuildDirectory ?? [];
    }

    private GuildMember? MembreChoisi()
    {
        // Falls back to the first member when the stored id matches nobody, for example on first
        // opening or after the selected member leaves. Null comes back only when the member list
        // is empty.
        return Membres().FirstOrDefault(membre => membre.Id == _membreChoisi) ?? Membres().FirstOrDefault();
    }

    private GuildDirectoryEntry? ClanChoisi()
    {
        // Same fallback for the directory: an unknown or empty _clanChoisi selects the first entry
        // on the current page.
        return Annuaire().FirstOrDefault(clan => clan.Name == _clanChoisi) ?? Annuaire().FirstOrDefault();
    }

    /// <summary>Le profil reçu du serveur, s'il est bien celui de la page ouverte.</summary>
    private GuildProfile? Page()
    {
        // A profile received for another clan is ignored. Opening a new page therefore shows the
        // loading state until the matching profile arrives, instead of briefly showing the
        // previous clan's data.
        if (_page.Length > 0 && Globals.Me?.GuildProfile is { } profil && profil.Name == _page)
        {
            return profil;
        }

        return null;
    }

    private void OuvrirPage(string clan)
    {
        // Setting _page switches Dessiner to the page view right away, and the view shows a
        // loading panel until Page returns the matching profile. _clanChoisi is set too, so the
        // directory sheet still points at this clan after the page closes.
        _page = clan;
        _clanChoisi = clan;
        _scroll = 0;
        Envoyer(() => PacketSender.SendGuildProfile(clan));
    }

    private void OuvrirIdentite()
    {
        // Seeds the editor with the clan's current emblem, colour and tag, so Save without changes
        // resends the existing identity. Missing values default to index 0 and an empty tag.
        _identite = true;
        _emblemeChoisi = Globals.Me?.GuildEmblem ?? 0;
        _couleurChoisie = Globals.Me?.GuildColor ?? 0;
        _tag!.Text = Globals.Me?.GuildTag ?? string.Empty;
    }

    private void EnregistrerIdentite()
    {
        // The tag is trimmed and upper-cased, then must be 2 to 5 letters or digits; for example "
        // ab1 " becomes "AB1" and is accepted. An invalid tag returns without sending and leaves
        // the editor open. The emblem and colour are copied into locals before the send.
        var tag = (_tag?.Text ?? string.Empty).Trim().ToUpperInvariant();
        if (tag.Length < 2 || tag.Length > 5 || !tag.All(char.IsLetterOrDigit))
        {
            return;
        }

        var emblem = _emblemeChoisi;
        var color = _couleurChoisie;
        Envoyer(() => PacketSender.SendGuildIdentity(tag, emblem, color));
        _identite = false;
        _tag?.Blur();
    }

    private void FermerPage()
    {
        // Closing a page leaves _annuaire as it was, so a member returns to the directory list and
        // a player outside a clan returns to the directory view.
        _page = string.Empty;
        _scroll = 0;
    }

    // ----------------------------------------------------------------------
    // La fondation d'un clan
    // ----------------------------------------------------------------------

    /// <summary>Dit si le personnage peut fonder un clan ; sinon, pourquoi pas, en clair.</summary>
    private static (bool possible, string message) Fondation()
    {
        // The level test comes first, so a player who lacks both level and money sees only the
        // level message. The shortfall is the cost minus the player's zeni, floored at zero and
        // only counted for a positive cost: a cost of 50000 with 32000 zeni leaves 18000 missing.
        // When founding is possible, the message states the cost, or that it is free.
        var cout = Options.Instance.Guild.CreationCost;
        var niveau = Options.Instance.Guild.CreationLevel;
        if ((Globals.Me?.Level ?? 0) < niveau)
        {
            return (false, Strings.Guilds.FoundNeedsLevel.ToString(niveau));
        }

        var manque = cout > 0 ? Math.Max(0L, cout - (Globals.Me?.Zeni ?? 0L)) : 0L;
        if (manque > 0)
        {
            return (false, Strings.Guilds.FoundNeedsZeni.ToString(MarketWindow.FormatAmount(manque), Strings.Guilds.Currency));
        }

        return (true, cout > 0
            ? Strings.Guilds.FoundCost.ToString(MarketWindow.FormatAmount(cout), Strings.Guilds.Currency, niveau)
            : Strings.Guilds.FoundCostFree.ToString(niveau));
    }

    private void Fonder()
    {
        // Founding needs Fondation to allow it and a trimmed name of at least 3 characters. The
        // packet is sent only from the confirmation card's callback, which also empties the field.
        // The card shows the configured cost.
        var nom = _fondation?.Text?.Trim();
        if (!Fondation().possible || string.IsNullOrEmpty(nom) || nom.Length < 3)
        {
            return;
        }

        var cout = Options.Instance.Guild.CreationCost;
        ConfirmCardWindow.Open(new ConfirmCardRequest
        {
            Title = Strings.ConfirmCard.FoundTitle,
            Icon = "galvoria_carte_icone_clan.png",
            Emblem = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_embleme_clan.png"),
            Heading = nom,
            Prompt = Strings.ConfirmCard.FoundPrompt,
            Chip = Strings.ConfirmCard.FoundCost.ToString(cout, Strings.Guilds.Currency),
            ConfirmLabel = Strings.ConfirmCard.Found,
        }, () =>
        {
            PacketSender.SendGuildCreate(nom);
            _fondation!.SetText(string.Empty);
        });
    }

    private void Inviter()
    {
        // Names shorter than 3 characters after trimming are ignored. After sending, the field is
        // cleared.
        var nom = _invitation?.Text?.Trim();
        if (string.IsNullOrEmpty(nom) || nom.Length < 3)
        {
            return;
        }

        PacketSender.SendInviteGuild(nom);
        _invitation!.SetText(string.Empty);
    }

    private void DemanderAnnuaire(int page)
    {
        // Rejects pages outside 0 through the last page the last known total allows. With 45 clans
        // the last page is 2, and with a total of 0 only page 0 can be requested. The trimmed
        // search text travels with every request, so the previous and next buttons keep the
        // current filter. The list scrolls back to the top.
        var total = Globals.Me?.GuildDirectoryTotal ?? 0;
        var dernierePage = total <= 0 ? 0 : (total - 1) / PageAnnuaire;
        if (page < 0 || page > dernierePage)
        {
            return;
        }

        Envoyer(() => PacketSender.SendGuildDirectory(_recherche?.Text?.Trim() ?? string.Empty, page));
        _scroll = 0;
    }

    private void OuvrirAnnuaire()
    {
        // Entering the directory clears the search text and asks for the unfiltered first page, so
        // older results are not reused as they are.
        _annuaire = true;
        _scroll = 0;
        _recherche!.Text = string.Empty;
        Envoyer(() => PacketSender.SendGuildDirectory(string.Empty, 0));
    }

    private void Candidater(string clan)
    {
        // A player already in a clan cannot apply. When the local player is missing, the ?? true
        // default counts them as in a clan, so nothing is sent. Blank clan names are also
        // rejected.
        if ((Globals.Me?.IsInGuild ?? true) || string.IsNullOrWhiteSpace(clan))
        {
            return;
        }

        Envoyer(() => PacketSender.SendGuildApply(clan));
    }

    /// <summary>Un envoi peut échouer si la connexion vient de s'interrompre.</summary>
    private static void Envoyer(Action envoi)
    {
        // Only InvalidOperationException is swallowed; any other exception from the send still
        // propagates to the caller.
        try
        {
            envoi();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static void ModifierMessage()
    {
        // Opens a text input box; submitting a string value sends it trimmed, and a null value
        // becomes an empty message.
        var boite = new InputBox(
            Strings.Guilds.MotdTitle,
            Strings.Guilds.MotdPrompt.ToString(Globals.Me?.Guild),
            InputType.TextInput,
            (sender, args) =>
            {
                if (sender is InputBox && args.Value is InputSubmissionEvent.StringSubmissionValue valeur)
                {
                    PacketSender.SendGuildMotd(valeur.Value?.Trim() ?? string.Empty);
                }
            }
        );
        boite.Focus(false);
    }

    private static void ConfirmerDepart()
    {
        // Leaving goes through a danger-styled confirmation card, and PacketSender.SendLeaveGuild
        // runs only as its confirm callback.
        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = Strings.ConfirmCard.LeaveGuildTitle,
                Icon = "galvoria_carte_icone_clan.png",
                Emblem = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_embleme_clan.png"),
                Heading = Globals.Me?.Guild ?? string.Empty,
                Prompt = Strings.ConfirmCard.LeaveGuildPrompt,
                ConfirmLabel = Strings.ConfirmCard.LeaveGuild,
                Danger = true,
            },
            PacketSender.SendLeaveGuild
        );
    }

    private static void ConfirmerDissolution()
    {
        // Disbanding requires typing the clan name exactly as stored once trimmed. Any other text,
        // including a different case, sends nothing.
        var boite = new InputBox(
            Strings.Guilds.DisbandTitle,
            Strings.Guilds.DisbandPrompt.ToString(Globals.Me?.Guild),
            InputType.TextInput,
            (sender, args) =>
            {
                if (sender is InputBox && args.Value is InputSubmissionEvent.StringSubmissionValue valeur
                                       && valeur.Value?.Trim() == Globals.Me?.Guild)
                {
                    PacketSender.SendGuildDisband();
                }
            }
        );
        boite.Focus(false);
    }

    private static void ChangerRang(GuildMember membre, bool promotion)
    {
        // Rank numbers grow downward from the leader's 0, so a promotion subtracts one. The target
        // must rank below the player, the new rank must still be below the player and must exist
        // in the table. For example, a player at rank 1 can promote rank 3 to 2, but not rank 2 to
        // 1. Demoting from the last rank would produce Ranks.Length and is refused.
        var gradeActuel = Globals.Me?.GuildRank;
        if (gradeActuel is null)
        {
            return;
        }

        // The leader needs no explicit permission. Any other rank needs Promote or Demote,
        // depending on the direction.
        var autorise = Globals.Me!.Rank == 0 || (promotion ? gradeActuel.Permissions.Promote : gradeActuel.Permissions.Demote);
        var nouveauRang = promotion ? membre.Rank - 1 : membre.Rank + 1;
        if (!autorise || membre.Rank <= Globals.Me.Rank || nouveauRang <= Globals.Me.Rank || nouveauRang >= Options.Instance.Guild.Ranks.Length)
        {
            return;
        }

        // These checks run again at click time even though DrawFicheMembre already filters the
        // buttons. The packet carries the precomputed new rank and is sent only once the card is
        // confirmed.
        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = promotion ? Strings.ConfirmCard.PromoteTitle : Strings.ConfirmCard.DemoteTitle,
                Icon = "galvoria_carte_icone_clan.png",
                Heading = membre.Name,
                Prompt = Strings.ConfirmCard.RankPrompt.ToString(TitreDuRang(nouveauRang)),
                ConfirmLabel = promotion ? Strings.ConfirmCard.Promote : Strings.ConfirmCard.Demote,
                Danger = !promotion,
                PlayerName = membre.Name,
            },
            () =>
            {
                if (promotion)
                {
                    PacketSender.SendPromoteGuildMember(membre.Id, nouveauRang);
                }
                else
                {
                    PacketSender.SendDemoteGuildMember(membre.Id, nouveauRang);
                }
            }
        );
    }

    private static void Exclure(GuildMember membre)
    {
        // Kicking needs the Kick permission, or rank 0, and a target of strictly lower rank,
        // meaning a larger rank number. Equals and superiors are refused.
        var gradeActuel = Globals.Me?.GuildRank;
        if (gradeActuel is null || (!gradeActuel.Permissions.Kick && Globals.Me!.Rank != 0) || membre.Rank <= Globals.Me!.Rank)
        {
            return;
        }

        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = Strings.ConfirmCard.KickTitle,
                Icon = "galvoria_carte_icone_clan.png",
                Heading = membre.Name,
                Prompt = Strings.ConfirmCard.KickPrompt,
                ConfirmLabel = Strings.ConfirmCard.Kick,
                Danger = true,
                PlayerName = membre.Name,
            },
            () => PacketSender.SendKickGuildMember(membre.Id)
        );
    }

    private static void Transferer(GuildMember membre)
    {
        // Only rank 0 may transfer. As with disbanding, the transfer is sent only when the typed
        // text matches the clan name.
        var gradeActuel = Globals.Me?.GuildRank;
        if (gradeActuel is null || Globals.Me!.Rank != 0)
        {
            return;
        }

        _ = new InputBox(
            Strings.Guilds.TransferTitle,
            Strings.Guilds.TransferToMemberPrompt.ToString(membre.Name, gradeActuel.Title, Globals.Me.Guild),
            InputType.TextInput,
            (sender, args) =>
            {
                if (sender is InputBox && args.Value is InputSubmissionEvent.StringSubmissionValue valeur
                                       && valeur.Value?.Trim() == Globals.Me?.Guild)
                {
                    PacketSender.SendTransferGuild(membre.Id);
                }
            }
        );
    }

    // ----------------------------------------------------------------------
    // Affichage
    // ----------------------------------------------------------------------

    private static string Decrire(GuildActivityEntry entree)
    {
        // Maps the activity type code to its localized template and fills it with the actor, the
        // target and the extra value. Unknown codes produce an empty string rather than failing.
        var texte = entree.Type switch
        {
            0 => Strings.Guilds.ActivityCreated,
            1 => Strings.Guilds.ActivityDisbanded,
            2 => Strings.Guilds.ActivityJoined,
            3 => Strings.Guilds.ActivityLeft,
            4 => Strings.Guilds.ActivityKicked,
            5 => Strings.Guilds.ActivityPromoted,
            6 => Strings.Guilds.ActivityDemoted,
            7 => Strings.Guilds.ActivityTransfer,
            8 => Strings.Guilds.ActivityRename,
            9 => Strings.Guilds.ActivityMotd,
            10 => Strings.Guilds.ActivityLevelUp,
            _ => null as LocalizedString,
        };

        return texte?.ToString(entree.Actor, entree.Target, entree.Meta) ?? string.Empty;
    }

    private static string Age(long horodatage)
    {
        // The timestamp is read as Unix milliseconds in UTC. Under 1 minute gives "now", under 60
        // gives minutes, under 1440 gives hours, and anything else gives whole days. For example,
        // 90 minutes shows 1 hour and 3000 minutes shows 2 days.
        var ecart = DateTime.UtcNow - DateTime.UnixEpoch.AddMilliseconds(horodatage);

        return ecart.TotalMinutes switch
        {
            < 1 => Strings.Guilds.JournalNow.ToString(),
            < 60 => Strings.Guilds.JournalMinutes.ToString((int)ecart.TotalMinutes),
            < 1440 => Strings.Guilds.JournalHours.ToString((int)(ecart.TotalMinutes / 60)),
            _ => Strings.Guilds.JournalDays.ToString((int)(ecart.TotalMinutes / 1440)),
        };
    }

    /// <summary>
    /// Draws one frame in a fixed order: the frame, the title bar, the header figures, then the
    /// body for the current view. The body is a full-width clan page, or the left rail followed by
    /// the identity editor, the player's own clan with the member sheet, or the directory with the
    /// clan sheet.
    /// </summary>
    protected override void Dessiner(Base renderer, long now)
    {
        DessinerCadre(renderer);
        var enClan = Globals.Me?.IsInGuild ?? false;

        // Le bandeau porte le nom du clan ; hors clan, rien d'autre.
        var y = DessinerBarre(renderer, enClan ? Globals.Me?.Guild ?? string.Empty : Strings.Guilds.NoGuildTitle);

        // The list state is reset before any view runs. A view that draws no list, such as the
        // identity editor, then leaves an empty _liste, so the mouse wheel falls through to the
        // base class instead of scrolling a list from an earlier frame.
        _liste = default;
        _rangees = 0;
        _visibles = 1;
        if (enClan)
        {
            var cote = _d.Y(23f);
            // The member count and the player's own rank title are laid out from right to left.
            // Each value is right-aligned at droit, its spaced label is placed just to its left,
            // and droit then moves past both before the next pair.
            var droit = y - _d.L(18f);
            foreach (var (titre, valeur, accent) in new[]
            {
                (Strings.Guilds.MembersLabel.ToString(), $"{Membres().Length}", TechniqueArt.Text),
                (Strings.Guilds.YourRank.ToString(), TitreDuRang(Globals.Me?.Rank ?? 0), Globals.Me?.Rank == 0 ? TechniqueArt.Gold : TechniqueArt.Text),
            })
            {
                var largeur = TechniqueArt.TextRight(
                    renderer,
                    TechniqueArt.Heavy,
                    Pt(15f),
                    valeur,
                    droit,
                    cote,
                    A(accent)
                );
                droit -= largeur + _d.L(8f);

                var etiquette = titre.ToUpperInvariant();
                var laTaille = TechniqueArt.SpacedWidth(
                    renderer,
                    TechniqueArt.Label,
                    Pt(10f),
                    etiquette,
                    _d.Em(0.16f, 10f)
                );
                TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), etiquette,
                    droit - laTaille, cote + _d.L(1f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));
                droit -= laTaille + _d.L(22f);
            }
        }

        // A clan page opened from the directory, or by a player outside a clan, takes the whole
        // body and returns before the rail is drawn.
        if (_page.Length > 0 && (_annuaire || !enClan))
        {
            DrawPageClan(renderer, enClan);

            return;
        }

        DrawRail(renderer, enClan);

        if (enClan && !_annuaire && _identite)
        {
            DrawIdentite(renderer);
        }
        else if (enClan && !_annuaire)
        {
            DrawMonClan(renderer);
            DrawFicheMembre(renderer);
        }
        else if (_page.Length > 0)
        {
            DrawPageClan(renderer, enClan);
        }
        else
        {
            DrawAnnuaire(renderer, enClan);
            DrawFicheClan(renderer, enClan, ClanChoisi());
        }
    }

    protected override void DessinerDessus(Base renderer, long now)
    {
        DessinerEtiquette(renderer, now);
    }

    /// <summary>
    /// Every large panel in the window is drawn through this one call, so all of them share the
    /// same texture and border size.
    /// </summary>
    private void Panel(Base renderer, Rectangle rect)
    {
        TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);
    }

    /// <summary>Un champ de saisie tout en creux, qui s'éclaire au clavier.</summary>
    private void Champ(Base renderer, Rectangle champ, TextBox? boite, string icone, string vide, Color bordure)
    {
        // Paints only the frame of a field: a dark fill, an outline that turns Ki while the box
        // has focus, an icon centred vertically at the left, and the placeholder when the box is
        // empty. The typed text comes from the TextBox itself, which PlacerChamps positions over
        // this frame.
        TechniqueArt.Fill(renderer, champ, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, champ, A(AuClavier(boite) ? TechniqueArt.Ki : bordure), 1);

        var loupe = _d.L(14f);
        Lisser(
            icone,
            new Rectangle(champ.X + _d.L(10f), champ.Y + (champ.Height - loupe) / 2, loupe, loupe),
            A(TechniqueArt.Soft)
        );

        if (string.IsNullOrEmpty(boite!.Text))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), vide, champ.X + _d.L(34f), champ.Y + champ.Height / 2,
                A(TechniqueArt.Dim));
        }
    }

    /// <summary>Une puce tout en creux — rang, statut, grade — calée sur sa droite.</summary>
    private void Puce(Base renderer, string texte, int droite, int milieu, Color couleur, bool pleine)
    {
        // The chip's width is the measured spaced text plus 12 units of padding, and its height is
        // 18 units centred on milieu. Its right edge sits at droite. A filled chip uses dark text
        // on the colour, and a hollow one uses the colour for its outline at 60 percent and its
        // text over a translucent dark fill.
        var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), texte, _d.Em(0.1f, 10f)) + _d.L(12f);
        var zone = new Rectangle(droite - largeur, milieu - _d.L(9f), largeur, _d.L(18f));
        if (pleine)
        {
            TechniqueArt.Fill(renderer, zone, A(couleur));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10f), texte, zone.X + zone.Width / 2, zone.Y + zone.Height / 2,
                _d.Em(0.1f, 10f), A(Housing.HouseArt.Dark));
        }
        else
        {
            TechniqueArt.Fill(renderer, zone, A(new Color(178, 6, 8, 14)));
            TechniqueArt.Outline(renderer, zone, A(couleur, 0.6f), 1);
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10f), texte, zone.X + zone.Width / 2, zone.Y + zone.Height / 2,
                _d.Em(0.1f, 10f), A(couleur));
        }
    }

    /// <summary>Le buste d'un membre dans son hexagone.</summary>
    private void Portrait(Base renderer, string? sprite, Rectangle hex, Color accent, bool eteint)
    {
        // The hexagon is always drawn. The head is drawn only when the sprite has a standing
        // frame, inset by twice the margin on each side, and greyed when the member is offline.
        Hexagone(renderer, hex, accent, null, TechniqueArt.White, false);

        if (string.IsNullOrWhiteSpace(sprite) ||
            DungeonEntryWindow.StandingFrame(sprite) is not { } debout)
        {
            return;
        }

        // The margin is never below 2, so even very small portraits keep the head clear of the
        // hexagon's edge.
        var marge = Math.Max(2, _d.L(4f));
        var cadre = new Rectangle(hex.X + marge * 2, hex.Y + marge * 2, hex.Width - marge * 4, hex.Height - marge * 4);
        var teinte = eteint ? GrisHorsLigne : TechniqueArt.White;
        // Tete returns the head's top-left corner as texture fractions and its size in pixels, so
        // the far corner is the origin plus the pixel size divided by the texture's width and
        // height.
        var (apercu, source00, source0Y, frameEdge) = Tete(sprite, debout);
        EntityPanel.GalvoriaHud.Draw(
            renderer, apercu,
            cadre.X, cadre.Y, cadre.Width, cadre.Height,
            A(teinte),
            source00,
            source0Y,
            source00 + frameEdge / apercu.Width,
            source0Y + frameEdge / apercu.Height
        );
    }

    /// <summary>
    ///     Le portrait coupé à la tête dans une planche debout. La planche du sprite prend le relais quand
    ///     il n'a pas de planche d'entité.
    /// </summary>
    internal static (Framework.Graphics.IGameTexture texture, float source00, float source0Y, float frameEdge) Tete(string? sprite, (Framework.Graphics.IGameTexture texture, float source00, float source0Y, float largeur, float hauteur) debout)
    {
        // When the entity texture exists and has no entry in SpriteSheets, the whole sheet is read
        // as a grid of four by four frames, using the frame at its top-left corner. The square
        // crop is 62 percent of the frame width and starts 19 percent in. It starts 37 percent
        // down on a frame taller than wide and 12 percent down otherwise. For a 128 by 192 sheet
        // the frame is 32 by 48, the crop is 19.84 pixels, and its origin is 6.08/128 across and
        // 17.76/192 down.
        var (apercu, source00, source0Y, largeur, hauteur) = debout;
        if (!string.IsNullOrWhiteSpace(sprite))
        {
            if (Globals.ContentManager?.GetTexture(TextureType.Entity, sprite) is { } classe
                && classe.Width > 0
                && classe.Height > 0
                && SpriteSheets.ForEntity(sprite) is null)
            {
                apercu = classe;
                source00 = 0;
                source0Y = 0;
                largeur = classe.Width / 4f;
                hauteur = classe.Height / 4f;
            }
        }

        var bande = largeur * 0.62f;
        var coeurX = (source00 + largeur * 0.19f) / apercu.Width;
        var coeurY = (source0Y + (hauteur > largeur ? hauteur * 0.37f : hauteur * 0.12f)) / apercu.Height;

        return (apercu, coeurX, coeurY, bande);
    }

    /// <summary>
    ///     Le corps du membre debout, calé par les pieds, et sa tenue par-dessus dans l'ordre du paperdoll.
    /// </summary>
    private void DeboutHabille(Base renderer, GuildMember membre, int centreX, int piedsY, int hauteur, Color teinte)
    {
        // Without a sprite or a usable standing body, this falls back to Debout, which draws the
        // plain standing frame with no outfit.
        if (string.IsNullOrWhiteSpace(membre.Sprite) ||
            SpriteSheets.StandingBody(membre.Sprite, null, 0) is not { } corps ||
            corps.IsEmpty)
        {
            Debout(renderer, membre.Sprite, centreX, piedsY, hauteur, teinte);

            return;
        }

        // The scale is a whole number of at least 1, found by rounding the target height over the
        // frame height (Item4, with Item3 the width). A 48-pixel frame asked to fill 116 rounds
        // 2.42 down to 2 and is drawn 96 tall, with its feet on piedsY.
        var facteur = Math.Max(1, (int)MathF.Round(hauteur / (float)corps.Frame.Item4));
        var largeur = corps.Frame.Item3 * facteur;
        var haut = corps.Frame.Item4 * facteur;
        var x = centreX - largeur / 2;
        var y = piedsY - haut;

        // Every layer is stretched over the same rectangle as the body, so each outfit frame has
        // to line up with the body frame pixel for pixel.
        void Peindre(IGameTexture texture, (int X, int Y, int W, int H) cadre, Color couleur)
        {
            EntityPanel.GalvoriaHud.Draw(
                renderer, texture,
                x, y, largeur, haut,
                A(couleur),
                cadre.X / (float)texture.Width, cadre.Y / (float)texture.Height,
                (cadre.X + cadre.W) / (float)texture.Width, (cadre.Y + cadre.H) / (float)texture.Height
            );
        }

        Peindre(corps.Texture, corps.Frame, teinte);

        var equipement = membre.Equipment ?? [];
        var slots = Options.Instance.Equipment.Slots;

        // Outfit layers are drawn in the order the paperdoll configuration lists them for
        // direction index 1, so later slots cover earlier ones. A slot is skipped when it is not
        // in the slot list or outside the member's equipment array, when it is empty or holds an
        // unknown item, when the item has no paperdoll for the member's gender and class, or when
        // no outfit frame is found.
        foreach (var emplacement in Options.Instance.Equipment.Paperdoll.Directions[1])
        {
            var slot = slots.IndexOf(emplacement);
            if (slot < 0 || slot >= equipement.Length ||
                equipement[slot] == Guid.Empty ||
                !ItemDescriptor.TryGet(equipement[slot], out var objet))
            {
                continue;
            }

            // Gender 0 selects the male paperdoll and any other value the female one.
            var pose = Paperdolls.ForClass(membre.Gender == 0 ? objet.MalePaperdoll : objet.FemalePaperdoll, membre.ClassId);
            if (string.IsNullOrWhiteSpace(pose))
            {
                continue;
            }

            if (SpriteSheets.StandingOutfit(membre.Sprite, pose, corps, 0) is not { IsEmpty: false } tenue)
            {
                continue;
            }

            Peindre(tenue.Texture, tenue.Frame, Harmonise(objet.Color, teinte));
        }
    }

    private static Color Harmonise(Color a, Color b)
    {
        // Multiplies each channel and divides by 255, truncating. White leaves the other colour
        // unchanged. An item colour of (255, 200, 100, 50) under GrisHorsLigne gives (255, 153,
        // 79, 41), so an offline member's outfit keeps its item colour but darker.
        return new Color(a.A * b.A / 255, a.R * b.R / 255, a.G * b.G / 255, a.B * b.B / 255);
    }

    /// <summary>
    /// Le personnage debout en entier, calé par ses pieds, à une échelle entière.
    /// </summary>
    private void Debout(Base renderer, string? sprite, int centreX, int piedsY, int hauteur, Color teinte)
    {
        // Uses the same whole-number scaling as DeboutHabille. The drawn rectangle is centred on
        // centreX and its bottom sits on piedsY, so characters of different heights all stand on
        // the same line.
        if (string.IsNullOrWhiteSpace(sprite) ||
            DungeonEntryWindow.StandingFrame(sprite) is not { } debout)
        {
            return;
        }

        var (texture, source00, source0Y, largeur, haut) = debout;
        var facteur = Math.Max(1, (int)MathF.Round(hauteur / haut));
        var echelleX = (int)(largeur * facteur);
        var echelleY = (int)(haut * facteur);
        EntityPanel.GalvoriaHud.Draw(
            renderer, texture,
            centreX - echelleX / 2, piedsY - echelleY,
            echelleX, echelleY,
            A(teinte),
            source00 / texture.Width, source0Y / texture.Height,
            (source00 + largeur) / texture.Width, (source0Y + haut) / texture.Height
        );
    }

    /// <summary>Le titre d'une page : le losange d'accent du jeu, le titre, puis son complément.</summary>
    private void Titre(Base renderer, float top, string titre, string complement)
    {
        // The complement starts 12 units after the measured width of the title, slightly lower and
        // in a smaller, dimmer font, so it never overlaps a long title.
        var cote = _d.Y(top + 17f);
        var gauche = _d.X(264f);

        DungeonHud.Diamond(
            renderer,
            gauche + _d.L(6f),
            cote,
            _d.L(10f),
            A(TechniqueArt.Green)
        );

        var largeurTitre = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22f), titre.ToUpperInvariant(), gauche + _d.L(20f), cote, A(TechniqueArt.Text));
        if (!string.IsNullOrEmpty(complement))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(13f), complement, gauche + _d.L(20f) + largeurTitre + _d.L(12f), cote + _d.L(2f), A(TechniqueArt.Dim));
        }
    }

    /// <summary>Un filet discret à droite de la liste quand elle défile.</summary>
    private void Ascenseur(Base renderer)
    {
        // Nothing is drawn when every row fits. The thumb's height follows the visible share of
        // the rows but is never below 24 units. Its position is proportional to the scroll offset
        // within the scrollable range: with 20 rows, 10 visible and an offset of 5, the thumb sits
        // halfway along the rail.
        if (_rangees <= _visibles)
        {
            return;
        }

        var rail = new Rectangle(_liste.Right + _d.L(5f), _liste.Y, _d.L(3f), _liste.Height);
        TechniqueArt.Fill(renderer, rail, A(TechniqueArt.White, 0.05f));

        var longueur = Math.Max(_d.L(24f), rail.Height * _visibles / _rangees);
        var position = rail.Y + (rail.Height - longueur) * _scroll / Math.Max(1, _rangees - _visibles);

        TechniqueArt.Fill(renderer, new Rectangle(rail.X, position, rail.Width, longueur), A(TechniqueArt.Line2));
    }

    // ----------------------------------------------------------------------
    // Le bandeau de gauche : le niveau, l'information du jour, les actions
    // ----------------------------------------------------------------------

    private void DrawRail(Base renderer, bool enClan)
    {
        // Outside a clan the rail holds only the foundation panel. Members get, from top to
        // bottom, the clan's emblem with its glow, the tag chip, the clan name on one line, the
        // player's rank title, the level block, then either the browsing hint or the message of
        // the day with the journal, and finally the action buttons.
        Panel(renderer, _d.R((int)RailLeft, (int)BodyTop, (int)RailWidth, (int)BodyHeight));

        if (!enClan)
        {
            DrawFondation(renderer);

            return;
        }

        // L'identité du clan, tout en haut.
        var emblemeTaille = _d.L(72f);
        var centre = _d.X(126f);
        TechniqueArt.Glow(
            renderer,
            centre, _d.Y(114f), _d.L(70f),
            A(ClanEmbleme.Couleur(Globals.Me?.GuildColor ?? 0), 0.22f),
            true
        );
        ClanEmbleme.Dessiner(
            renderer,
            new Rectangle(centre - emblemeTaille / 2, _d.Y(114f) - emblemeTaille / 2, emblemeTaille, emblemeTaille),
            Globals.Me?.GuildEmblem ?? 0, Globals.Me?.GuildColor ?? 0, null, _fade
        );

        if (!string.IsNullOrWhiteSpace(Globals.Me?.GuildTag))
        {
            Puce(renderer, "[" + Globals.Me.GuildTag + "]", centre + _d.L(98f), _d.Y(78f), ClanEmbleme.Couleur(Globals.Me.GuildColor), false);
        }

        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(17f),
            TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(17f), Globals.Me?.Guild, _d.L(200f), 1).FirstOrDefault() ?? string.Empty,
            centre, _d.Y(ListeTop), A(TechniqueArt.Text));
        TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(11.5f), TitreDuRang(Globals.Me?.Rank ?? 0),
            centre, _d.Y(190f), A(Globals.Me?.Rank == 0 ? TechniqueArt.Gold : TechniqueArt.Soft));

        var bas = DrawNiveau(renderer, 208f);
        var meneur = Globals.Me?.Rank == 0;
        var actions = new List<(string nom, string libelle, Color? couleur, Action? effet)>();

        if (_annuaire)
        {
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), Strings.Guilds.BrowseHint,
                         _d.L(192f), 4))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), ligne, _d.X(30f), _d.Y(bas), A(BodyLight));
                bas += Marge;
            }
        }
        else
        {
            bas = DrawMessageDuJour(renderer, bas);
            // The journal's lower limit leaves room for the buttons stacked below it. The leader
            // has three buttons, giving 722 - 108 - 12 - 14 = 588, just above the top button at
            // 602. Any other member has two, giving 630, just above the top button at 644.
            DrawJournal(renderer, bas + 10f, 722f - 36 * (meneur ? 3 : 2) - 6 * (meneur ? 2 : 1) - RailLeft);
        }

        // The first action depends on the view: back to the directory from an open page, back to
        // the clan from the directory, or open the directory. The last action is disband for the
        // leader and leave for everyone else, both in red.
        actions.Add(_page.Length > 0
            ? ("rail:annuaire-retour", Strings.Guilds.BackToDirectory.ToString(), null, FermerPage)
            : _annuaire
                ? ("rail:retour", Strings.Guilds.DirectoryBack.ToString(), null, () => { _annuaire = false; _scroll = 0; })
                : ("rail:annuaire", Strings.Guilds.DirectoryButton.ToString(), null, OuvrirAnnuaire));
        actions.Add(meneur
            ? ("rail:dissoudre", Strings.Guilds.Disband.ToString(), Rouge, ConfirmerDissolution)
            : ("rail:quitter", Strings.Guilds.Leave.ToString(), Rouge, ConfirmerDepart));

        if (meneur && !_annuaire)
        {
            // The identity button goes between navigation and the red action, and only for the
            // leader outside the directory.
            actions.Insert(1, ("rail:identite", Strings.Guilds.IdentityButton.ToString(), null, OuvrirIdentite));
        }

        var y = 686f;
        // Buttons are laid out in reverse from y = 686 upward in steps of 42, so the red action is
        // always at the bottom. The leader's list [directory, identity, disband] lands at 602, 644
        // and 686.
        foreach (var (nom, libelle, accent, geste) in actions.AsEnumerable().Reverse())
        {
            var zone = _d.R((int)RailLeft + 16, (int)y, (int)192f, (int)ChampHeight);
            Housing.HouseArt.Hollow(renderer, _d, zone, libelle, IsHot(nom), _fade, accent);
            AddHit(zone, nom, geste);
            y -= 36 + 6;
        }
    }

    private void DrawFondation(Base renderer)
    {
        // The foundation panel consists of a heading, a one-line hint and the name field frame,
        // followed by the Found button. Below it are the reasons from Fondation and, pinned to the
        // bottom, the hint about applying.
        var gauche = _d.X(30f);
        var largeur = _d.L(192f);

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Guilds.Found.ToString().ToUpperInvariant(), gauche, _d.Y(80f),
            _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));

        var (possible, message) = Fondation();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f),
            TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Guilds.FoundHint, largeur, 1).FirstOrDefault() ?? string.Empty,
            gauche, _d.Y(BodyTop + 44), A(BodyLight));

        var nom = _d.R(RailLeft + 16, BodyTop + 62, (int)192f, (int)ChampHeight);
        TechniqueArt.Fill(renderer, nom, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, nom, A(AuClavier(_fondation) ? TechniqueArt.Ki : TechniqueArt.Line2), 1);
        if (string.IsNullOrEmpty(_fondation!.Text))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), Strings.Guilds.FoundNamePlaceholder, nom.X + _d.L(10f), nom.Y + nom.Height / 2,
                A(TechniqueArt.Dim));
        }

        // Le bouton est toujours là : il s'éteint au lieu de disparaître.
        var bouton = _d.R(RailLeft + 16, BodyTop + 108, (int)192f, (int)ChampHeight);
        // The button is enabled only when Fondation allows it and the trimmed name has 3 or more
        // characters. Its hit zone is registered either way, and Fonder repeats both checks when
        // it runs.
        var disponible = possible && ((_fondation?.Text?.Trim().Length ?? 0) >= 3);
        Housing.HouseArt.Cta(renderer, _d, bouton, Strings.Guilds.FoundButton.ToString(), disponible, disponible && IsHot("fonder"), _fade);
        AddHit(bouton, "fonder", Fonder);

        var causeY = 216f;
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), message, largeur, 3))
        {
            // The same message reads as the cost when founding is possible, shown in Soft, and as
            // the reason it is not, shown in red, up to three wrapped lines.
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), ligne, gauche, _d.Y(causeY), A(possible ? TechniqueArt.Soft : Rouge));
            causeY += 15;
        }

        // The hint is drawn from its last wrapped line upward, starting at 722, so it stays at the
        // bottom of the rail however many lines it wraps to.
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Guilds.ApplyHint, largeur, 4);
        var laBas = _d.Y(722f);
        for (var cpt = lignes.Count - 1; cpt >= 0; cpt--)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), lignes[cpt], gauche, laBas - _d.L(7f), A(TechniqueArt.Dim));
            laBas -= _d.L(14f);
        }
    }

    /// <summary>Le niveau du clan, sa barre d'expérience et les dons de la semaine.</summary>
    private float DrawNiveau(Base renderer, float y)
    {
        // The level is shown as at least 1. The bar fills experience over experience-to-next,
        // clamped to 0 through 1: 2500 out of 10000 fills a quarter. A next value of 0 or less
        // means the maximum level, with a full bar and the max-level caption. A non-zero fill is
        // never narrower than 2 units.
        var zone = _d.R((int)(RailLeft + 10), (int)y, (int)204f, (int)64f);
        TechniqueArt.Fill(renderer, zone, A(TechniqueArt.White, 0.03f));
        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Line), 1);
        TechniqueArt.Fill(renderer, new Rectangle(zone.X, zone.Y, _d.L(3f), zone.Height), A(TechniqueArt.Ki));

        var niveau = Math.Max(1, Globals.Me?.GuildLevel ?? 1);
        var xp = Globals.Me?.GuildExperience ?? 0L;
        var prochain = Globals.Me?.GuildExperienceToNext ?? 0L;

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Guilds.ClanLevel.ToString().ToUpperInvariant(),
            zone.X + _d.L(14f), zone.Y + _d.L(14f), _d.Em(0.12f, 10f), A(TechniqueArt.Soft));
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(16f), $"{niveau}", zone.Right - _d.L(12f), zone.Y + _d.L(14f), A(TechniqueArt.Ki));

        var rail = new Rectangle(zone.X + _d.L(14f), zone.Y + _d.L(27f), zone.Width - _d.L(26f), _d.L(8f));
        TechniqueArt.Fill(renderer, rail, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, rail, A(TechniqueArt.Line), 1);

        var part = prochain <= 0 ? 1f : Math.Clamp(xp / (float)prochain, 0f, 1f);
        if (part > 0f)
        {
            TechniqueArt.FillHorizontal(renderer, new Rectangle(rail.X + 1, rail.Y + 1, Math.Max(2, (int)((rail.Width - 2) * part)), rail.Height - 2), A(TechniqueArt.Ki, 0.7f), A(TechniqueArt.Ki), A(TechniqueArt.Gold));
        }

        var legende = prochain <= 0 ? Strings.Guilds.MaxLevel.ToString() : Strings.Guilds.ExperienceBar.ToString(MarketWindow.FormatAmount(xp), MarketWindow.FormatAmount(prochain));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(10.5f), legende, zone.X + _d.L(14f), zone.Y + _d.L(44f), A(BodyLight));
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(10.5f), Strings.Guilds.Perks.ToString(niveau), zone.Right - _d.L(12f), zone.Y + _d.L(56f),
            A(TechniqueArt.Dim));

        // The hover text reports the perks as (level - 1) * 5, so level 4 shows 15, along with the
        // clan's experience for the week.
        if (IsHot("niveau"))
        {
            Etiqueter("niveau", zone,
                Strings.Guilds.PerksTip.ToString(niveau, (niveau - 1) * 5, MarketWindow.FormatAmount(Globals.Me?.GuildWeekExperience ?? 0L)));
        }

        // The block gets a no-op action under the id "niveau", the same id the IsHot check above
        // reads.
        AddHit(zone, "niveau", () => { });

        // The returned position is the bottom of the 64-unit block plus an 8-unit gap, which
        // DrawRail uses as the top of the message of the day.
        return y + 64f + 8f;
    }

    private float DrawMessageDuJour(Base renderer, float y)
    {
        // Shows up to four wrapped lines of the message, or the dimmed empty text. The edit link
        // and the clickable block are offered to the leader and to ranks with the Promote
        // permission; no separate message-of-the-day permission is read here.
        var zone = _d.R((int)(RailLeft + 10), (int)y, (int)204f, (int)118f);
        TechniqueArt.Fill(renderer, zone, A(TechniqueArt.White, 0.03f));
        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Line), 1);
        TechniqueArt.Fill(renderer, new Rectangle(zone.X, zone.Y, _d.L(3f), zone.Height), A(TechniqueArt.Gold));

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Guilds.Motd.ToString().ToUpperInvariant(),
            zone.X + _d.L(14f), zone.Y + _d.L(Marge), _d.Em(0.12f, 10f), A(TechniqueArt.Soft));

        var message = Globals.Me?.GuildMotd ?? string.Empty;
        var vide = string.IsNullOrWhiteSpace(message);
        var ligne = zone.Y + _d.L(36f);
        foreach (var texte in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f),
                     vide ? Strings.Guilds.MotdEmpty.ToString() : message, (int)(zone.Width - _d.L(26f)), 4))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), texte, zone.X + _d.L(14f), ligne, A(vide ? TechniqueArt.Dim : BodyLight));
            ligne += _d.L(15f);
        }

        var meneur = Globals.Me?.Rank == 0;
        if (meneur || (Globals.Me?.GuildRank?.Permissions.Promote ?? false))
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Guilds.MotdEdit.ToString(),
                zone.Right - _d.L(12f), zone.Bottom - _d.L(12f), A(IsHot("motd") ? TechniqueArt.Ki : TechniqueArt.Soft));
            AddHit(zone, "motd", ModifierMessage);
        }

        // Returns the bottom of the 118-unit block with no gap, and DrawRail adds 10 before
        // placing the journal.
        return y + 118f;
    }

    /// <summary>Le journal : ce qui s'est fait dans le clan, le plus récent en tête.</summary>
    private void DrawJournal(Base renderer, float haut, float bas)
    {
        // Entries are drawn in array order, each with an age line followed by up to two wrapped
        // lines of text. Drawing stops at the first entry whose estimated block, 12 + 14 per line
        // + 6 units (46 for two lines), would pass the lower limit, so later entries are dropped
        // rather than cut off.
        var gauche = _d.X(30f);
        var largeur = _d.L(192f);

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Guilds.Journal.ToString().ToUpperInvariant(), gauche, _d.Y(haut + 10f),
            _d.Em(0.12f, 10f), A(TechniqueArt.Soft));

        var laHaut = _d.Y(haut + 28f);
        var laBas = _d.Y(bas);
        var journal = Globals.Me?.GuildActivity ?? [];
        if (journal.Length == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f),
                TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Guilds.JournalEmpty, largeur, 1).FirstOrDefault() ?? string.Empty,
                gauche, laHaut, A(TechniqueArt.Dim));

            return;
        }

        foreach (var entree in journal)
        {
            var texte = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11f), Decrire(entree), largeur, 2);
            var pave = _d.L(12f) + texte.Count * _d.L(14f) + _d.L(6f);
            if (laHaut + pave > laBas)
            {
                break;
            }

            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9f), Age(entree.TimeStamp).ToUpperInvariant(), gauche, laHaut + _d.L(5f),
                _d.Em(0.08f, 9f), A(TechniqueArt.Dim));
            laHaut += _d.L(14f);
            foreach (var ligne in texte)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f), ligne, gauche, laHaut + _d.L(5f), A(BodyLight));
                laHaut += _d.L(14f);
            }

            laHaut += _d.L(6f);
        }
    }

    // ----------------------------------------------------------------------
    // Mon clan
    // ----------------------------------------------------------------------

    private void DrawMonClan(Base renderer)
    {
        // The invitation row, when the player may invite, pushes everything below it down to 124;
        // without it, the content starts at ChampTop. The applications come next, then the
        // objectives, then the scrolling member list, which takes the remaining height.
        Panel(renderer, _d.R((int)CenterLeft, (int)BodyTop, (int)700f, (int)BodyHeight));

        var top = 74f;
        if (PeutInviter())
        {
            Champ(renderer, _d.R(264, (int)ChampTop, (int)532f, (int)ChampHeight), _invitation, "galvoria_amis_icone_ajout.png",
                Strings.Guilds.InvitePlaceholder, TechniqueArt.Line2);
            var bouton = _d.R(264 + 532 + 8, (int)ChampTop, (int)128f, (int)ChampHeight);
            var pret = (_invitation?.Text?.Trim().Length ?? 0) >= 3;
            Housing.HouseArt.Cta(renderer, _d, bouton, Strings.Guilds.Invite.ToString(), pret, pret && IsHot("inviter"), _fade);
            AddHit(bouton, "inviter", Inviter);
            top = 124f;
        }
        else
        {
            top = ChampTop;
        }

        // Les candidatures en premier : elles attendent une réponse, le reste non.
        var candidatures = Candidatures();
        if (candidatures.Length > 0)
        {
            Titre(renderer, top, Strings.Guilds.Applications.ToString(candidatures.Length), Strings.Guilds.ApplicationsHint);
            var cote = top + TitreHeight + 8;
            // At most three applications are shown, 50 units apart (44-unit rows with 6 units
            // between). A dimmed line counts the rest, and the section ends with an 8-unit gap.
            foreach (var candidature in candidatures.Take(3))
            {
                DrawCandidature(renderer, candidature, 264, cote);
                cote += 50f;
            }

            if (candidatures.Length > 3)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f), Strings.Guilds.ApplicationsMore.ToString(candidatures.Length - 3),
                    _d.X(264 + 4), _d.Y(cote + 8), A(TechniqueArt.Dim));
                cote += 20;
            }

            top = cote + 8;
        }

        top = DrawObjectifs(renderer, 264, top);

        var membres = Membres();
        Titre(renderer, top, Strings.Guilds.MembersLabel, Strings.Guilds.MembersCount.ToString(membres.Length, membres.Count(membre => membre.Online)));

        // La liste prend ce qui reste de la hauteur.
        var debut = top + TitreHeight + 12f;
        var rangHaute = MembreHeight;
        // The visible count is how many 58-unit rows (52 plus 6 of spacing) fit between the list's
        // top and ListeBas, with one spacing added back because the last row needs none. With the
        // invitation row and nothing above the list, it starts at 170, and (718 - 170 + 6) / 58
        // gives 9 rows.
        _visibles = Math.Max(1, (int)((ListeBas - debut + Pas) / (rangHaute + 6)));
        _rangees = membres.Length;
        // The offset is clamped again each frame, because the member count or the space above the
        // list can change while the window is open.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, _rangees - _visibles));

        _liste = _d.R(264, debut, LigneWidth, _visibles * (rangHaute + 6) - 6);
        var zone = TechniqueArt.BeginClip(renderer, _liste);
        // Only rows in the visible window are drawn, inside a clip, so a row partly outside the
        // list rectangle is cut off at its edge.
        for (var index = _scroll; index < membres.Length && index - _scroll < _visibles; index++)
        {
            DrawMembre(renderer, membres[index], 264, debut + (index - _scroll) * (rangHaute + 6));
        }
        TechniqueArt.EndClip(renderer, zone);
        Ascenseur(renderer);
    }

    /// <summary>
    /// Les objectifs du clan pour la période en cours, avec leur récompense et leur progression.
    /// </summary>
    private float DrawObjectifs(Base renderer, float gauche, float top)
    {
        // With no objectives the section takes no space and the given top comes back unchanged.
        var objectifs = Globals.Me?.GuildObjectives ?? [];
        if (objectifs.Length == 0)
        {
            return top;
        }

        // The time left is converted to seconds and split into days and leftover hours, and a past
        // deadline shows as zero. For example, 100000 seconds shows 1 day and 3 hours, since 27 %
        // 24 is 3.
        var restantes = Math.Max(0L, (Globals.Me?.GuildObjectivesEndAt ?? 0L) - Global.Milliseconds) / 1000L;
        var fin = Strings.Guilds.ObjectivesEnds.ToString(Strings.Guilds.ObjectiveDuration.ToString(restantes / 86400L, restantes / 3600L % 24L));
        Titre(renderer, top, Strings.Guilds.ObjectivesTitle, $"{fin} · {Strings.Guilds.ObjectivesHint}");
        var cote = top + TitreHeight + 8;
        foreach (var objectif in objectifs)
        {
            var ligne = _d.R((int)gauche, (int)cote, (int)LigneWidth, (int)ObjectifHeight);
            var fait = objectif.Done;
            if (fait)
            {
                TechniqueArt.FillHorizontal(renderer, ligne, A(TechniqueArt.Green, 0.14f), A(TechniqueArt.Green, 0.06f), A(TechniqueArt.Green, 0.02f));
                TechniqueArt.Outline(renderer, ligne, A(TechniqueArt.Green, 0.6f), 1);
                TechniqueArt.Fill(renderer, new Rectangle(ligne.X, ligne.Y, _d.L(3f), ligne.Height), A(TechniqueArt.Green));
            }
            else
            {
                TechniqueArt.Fill(renderer, ligne, A(TechniqueArt.White, 0.03f));
                TechniqueArt.Outline(renderer, ligne, A(TechniqueArt.Line), 1);
                TechniqueArt.Fill(renderer, new Rectangle(ligne.X, ligne.Y, _d.L(3f), ligne.Height), A(TechniqueArt.Ki, 0.7f));
            }

            var milieu = (int)(ligne.Y + ligne.Height / 2);
            var titre = DecrireObjectif(objectif);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(14f),
                TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(14f), titre, _d.L(300), 1).FirstOrDefault() ?? string.Empty,
                ligne.X + _d.L(16), milieu - _d.L(8), A(fait ? TechniqueArt.Green : TechniqueArt.Text));

            var recompense = Strings.Guilds.ObjectiveReward.ToString(MarketWindow.FormatAmount(objectif.RewardExperience),
                MarketWindow.FormatAmount(objectif.RewardZeni), objectif.Participants);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(10.5f),
                TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(10.5f), recompense, _d.L(306), 1).FirstOrDefault() ?? string.Empty,
                ligne.X + _d.L(16), milieu + _d.L(9), A(TechniqueArt.Dim));

            // La progression, en barre.
            var jauge = new Rectangle(ligne.X + _d.L(330), milieu - _d.L(6), _d.L(220), _d.L(12));
            TechniqueArt.Fill(renderer, jauge, A(new Color(255, 7, 10, 18)));
            TechniqueArt.Outline(renderer, jauge, A(TechniqueArt.Line), 1);
            // A goal of 0 or less draws a full bar. Otherwise the fill is the progress over the
            // goal, clamped, and never narrower than 2 units once it is above zero.
            var part = objectif.Goal <= 0 ? 1f : Math.Clamp(objectif.Progress / (float)objectif.Goal, 0f, 1f);
            if (part > 0f)
            {
                var couleur = fait ? TechniqueArt.Green : TechniqueArt.Ki;
                TechniqueArt.FillHorizontal(renderer, new Rectangle(jauge.X + 1, jauge.Y + 1, Math.Max(2, (int)((jauge.Width - 2) * part)), jauge.Height - 2), A(couleur, 0.7f), A(couleur), A(couleur, 0.9f));
            }

            var compte = fait ? Strings.Guilds.ObjectiveDone.ToString() : $"{MarketWindow.FormatAmount(objectif.Progress)} / {MarketWindow.FormatAmount(objectif.Goal)}";
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(13f), compte, ligne.Right - _d.L(14), milieu, A(fait ? TechniqueArt.Green : TechniqueArt.Text));

            // Rows are ObjectifHeight (46) tall but advance by MembreHeight (52), leaving a 6-unit
            // gap between rows.
            cote += MembreHeight;
        }

        return cote + 8;
    }

    private static string DecrireObjectif(GuildObjective objectif)
    {
        // Unknown objective kinds fall through to the clan experience text, with the goal
        // formatted as an amount.
        return (GuildObjectiveKind)objectif.Kind switch
        {
            GuildObjectiveKind.Monsters => Strings.Guilds.ObjectiveMonsters.ToString(objectif.Goal),
            GuildObjectiveKind.Monster => Strings.Guilds.ObjectiveMonster.ToString(objectif.Goal, Traduction.Contenu(objectif.TargetName)),
            GuildObjectiveKind.Quests => Strings.Guilds.ObjectiveQuests.ToString(objectif.Goal),
            GuildObjectiveKind.Gathering => Strings.Guilds.ObjectiveGathering.ToString(objectif.Goal),
            GuildObjectiveKind.Crafts => Strings.Guilds.ObjectiveCrafting.ToString(objectif.Goal),
            _ => Strings.Guilds.ObjectiveClanExperience.ToString(MarketWindow.FormatAmount(objectif.Goal)),
        };
    }

    private void DrawCandidature(Base renderer, GuildApplication candidature, float x, float y)
    {
        // A gold-tinted row shows the applicant's name, then the level and class line after the
        // measured name. Refuse is drawn at the right edge and Accept to its left. The age sits
        // left of both buttons.
        var zone = _d.R((int)x, (int)y, (int)LigneWidth, (int)CandidatureHeight);
        TechniqueArt.FillHorizontal(renderer, zone, A(TechniqueArt.Gold, 0.12f), A(TechniqueArt.Gold, 0.05f), A(TechniqueArt.Gold, 0.02f));
        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Gold, 0.5f), 1);
        TechniqueArt.Fill(renderer, new Rectangle(zone.X, zone.Y, _d.L(3), zone.Height), A(TechniqueArt.Gold));

        var milieu = zone.Y + zone.Height / 2;
        var fin = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15f), candidature.Name,
            zone.X + _d.L(Marge), milieu, A(TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f),
            Strings.Guilds.Tooltip.ToString(candidature.Level, candidature.ClassName),
            zone.X + _d.L(Marge) + fin + _d.L(12), milieu + _d.L(1), A(TechniqueArt.Soft));

        var droite = zone.Right - _d.L(10);
        foreach (var (nom, libelle, accent, accepte) in new[] { ("refuser", Strings.Guilds.Refuse.ToString(), Rouge, false), ("accepter", Strings.Guilds.Accept.ToString(), TechniqueArt.Green, true) })
        {
            var largeur = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(11f), libelle).X + _d.L(24);
            var bouton = new Rectangle(droite - largeur, zone.Y + (zone.Height - _d.L(28f)) / 2, largeur, _d.L(28f));
            // The id includes the application id, so each application's buttons have distinct
            // hover and hit ids. The id is copied into a local before being captured by the
            // response action.
            var id = $"cand-{candidature.Id}:{nom}";
            var vise = IsHot(id);

            TechniqueArt.Fill(renderer, bouton, A(accent, vise ? 0.3f : 0.12f));
            TechniqueArt.Outline(renderer, bouton, A(accent, vise ? 1f : 0.6f), 1);
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(11f), libelle, bouton.X + bouton.Width / 2, bouton.Y + bouton.Height / 2,
                A(vise ? TechniqueArt.White : accent));

            var candidat = candidature.Id;
            AddHit(bouton, id, () => PacketSender.SendGuildApplicationResponse(candidat, accepte));
            droite -= largeur + _d.L(8);
        }

        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(10f), Age(candidature.When), droite - _d.L(6), milieu, A(TechniqueArt.Dim));
    }

    private void DrawMembre(Base renderer, GuildMember membre, float x, float y)
    {
        // The selected row is highlighted in Ki. Other rows are slightly brighter while hovered
        // and fainter when the member is offline. Clicking any row selects that member for the
        // sheet on the right.
        var zone = _d.R((int)x, (int)y, (int)LigneWidth, (int)MembreHeight);
        var moi = membre.Id == Globals.Me?.Id;
        var choisi = membre.Id == _membreChoisi;
        var id = $"membre-{membre.Id}";
        var vise = IsHot(id);

        if (choisi)
        {
            TechniqueArt.FillHorizontal(renderer, zone, A(TechniqueArt.Ki, 0.14f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Ki), 1);
            TechniqueArt.Fill(renderer, new Rectangle(zone.X, zone.Y, _d.L(3), zone.Height), A(TechniqueArt.Ki));
        }
        else
        {
            TechniqueArt.Fill(renderer, zone, A(TechniqueArt.White, vise ? 0.05f : membre.Online ? 0.035f : 0.02f));
            TechniqueArt.Outline(renderer, zone, A(vise ? TechniqueArt.Line2 : TechniqueArt.Line), 1);
        }

        var milieu = zone.Y + zone.Height / 2;
        // The portrait's accent follows a fixed precedence: the leader in gold, then the player in
        // Ki, then online members in green, and everyone else in grey.
        Portrait(renderer, membre.Sprite, _d.R((int)(x + 8), (int)(y + 6), (int)40f, (int)40f),
            membre.Rank == 0 ? TechniqueArt.Gold : moi ? TechniqueArt.Ki : membre.Online ? TechniqueArt.Green : GreyFrame, !membre.Online);

        var point = _d.L(8);
        TechniqueArt.Fill(renderer, new Rectangle(zone.X + _d.L(42), zone.Bottom - _d.L(12), point, point),
            A(membre.Online ? TechniqueArt.Green : TechniqueArt.Dim, membre.Online ? 1f : 0.6f));

        var gauche = zone.X + _d.L(60);
        var largeurNom = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15f), membre.Name, gauche, milieu,
            A(moi ? TechniqueArt.Gold : membre.Online ? TechniqueArt.Text : BodyLight));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f),
            Strings.Guilds.Tooltip.ToString(membre.Level, membre.ClassName),
            gauche + largeurNom + _d.L(12), milieu + _d.L(1), A(TechniqueArt.Soft));

        // Le grade en tête, calé à droite — c'est ce qui répond à « qui décide ».
        var droite = zone.Right - _d.L(12);
        var titreGrade = TitreDuRang(membre.Rank).ToUpperInvariant();
        // The rank chip's width is measured the same way Puce measures it, so droite can step left
        // past the chip before the contribution and location are right-aligned.
        var largeurGrade = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), titreGrade, _d.Em(0.1f, 10f)) + _d.L(12);
        Puce(
            renderer,
            titreGrade,
            droite,
            milieu,
            membre.Rank == 0 ? TechniqueArt.Gold : TechniqueArt.Line2,
            membre.Rank == 0
        );
        droite -= largeurGrade + _d.L(14);

        // Contributions of zero are not shown at all, and the location appears only for online
        // members, trimmed to one line of 180 units.
        if (membre.Contribution > 0)
        {
            var don = Strings.Guilds.ContributionShort.ToString(MarketWindow.FormatAmount(membre.Contribution));
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(11f), don, droite, milieu,
                A(TechniqueArt.Gold, 0.85f));
            droite -= TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(11f), don).X + _d.L(Marge);
        }

        if (membre.Online)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(11f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11f), Traduction.Contenu(membre.MapName), _d.L(180), 1).FirstOrDefault() ?? string.Empty, droite,
                milieu, A(TechniqueArt.Dim));
        }

        var nom = membre.Id;
        AddHit(zone, id, () => _membreChoisi = nom);
    }

    private void DrawFicheMembre(Base renderer)
    {
        // With no members, a prompt fills the sheet. Otherwise the sheet shows a stage with the
        // member's figure, a status chip, the name and rank, four detail pairs, and then buttons
        // for the actions the player's rank allows on this member.
        Panel(renderer, _d.R((int)FicheLeft, (int)BodyTop, (int)FicheWidth, (int)BodyHeight));
        var centre = _d.X(FicheLeft + 16);
        var largeur = _d.L(236);

        var membre = MembreChoisi();
        if (membre is null)
        {
            var ligneY = 98f;
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Guilds.PickMember, largeur, 6))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, centre, _d.Y(ligneY), A(BodyLight));
                ligneY += Marge;
            }

            return;
        }

        // The fallback member from MembreChoisi is stored back, so the list highlight and any
        // later actions refer to the member the sheet is showing.
        _membreChoisi = membre.Id;
        var moi = membre.Id == Globals.Me?.Id;
        var meneur = membre.Rank == 0;
        var accent = meneur ? TechniqueArt.Gold : moi ? TechniqueArt.Ki : membre.Online ? TechniqueArt.Green : GreyFrame;

        // Le membre debout dans sa tenue ; sans sprite, l'icône du clan dans son hexagone.
        var socle = _d.R(FicheLeft + 12, BodyTop + 12, (int)(FicheWidth - 24f), 150);
        TechniqueArt.FillVertical(renderer, socle, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, socle.X + socle.Width / 2f, socle.Bottom - _d.L(40), _d.L(80), A(accent, 0.25f), true);
        TechniqueArt.Outline(renderer, socle, A(TechniqueArt.Line), 1);

        if (string.IsNullOrWhiteSpace(membre.Sprite))
        {
            var cadre = _d.L(92);
            Hexagone(renderer, new(socle.X + (socle.Width - cadre) / 2, socle.Y + (socle.Height - cadre) / 2, cadre, cadre), accent, TechniqueArt.Tex("galvoria_carte_icone_clan.png"),
                TechniqueArt.White, !membre.Online);
        }
        else
        {
            DeboutHabille(renderer, membre, socle.X + socle.Width / 2, socle.Bottom - _d.L(10),
                _d.L(116), membre.Online ? TechniqueArt.White : GrisHorsLigne);
        }

        var statut = (membre.Online ? Strings.Guilds.Online : Strings.Guilds.Offline).ToString().ToUpperInvariant();

        // Puce anchors a chip by its right edge, so the measured status width plus 20 units is
        // added to the left margin to keep the chip flush with that margin.
        var voyant = new Rectangle(socle.X + _d.L(8) + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), statut, _d.Em(0.1f, 10f)) + _d.L(12), socle.Y + _d.L(18), _d.L(8), _d.L(8));
        Puce(renderer, statut, voyant.X, voyant.Y, membre.Online ? TechniqueArt.Green : TechniqueArt.Line2, membre.Online);

        var cote = 242f;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(23f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(23f), membre.Name, largeur, 1).FirstOrDefault() ?? string.Empty, centre,
            _d.Y(cote), A(moi ? TechniqueArt.Gold : TechniqueArt.Text));
        cote += 22;

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TitreDuRang(membre.Rank), centre, _d.Y(cote),
            A(meneur ? TechniqueArt.Gold : TechniqueArt.Soft));
        cote += 26;

        foreach (var (titre, valeur) in new[]
        {
            (Strings.Guilds.LevelLabel.ToString(), $"{membre.Level}"),
            (Strings.Guilds.ClassLabel.ToString(), membre.ClassName ?? string.Empty),
            (Strings.Guilds.WhereLabel.ToString(), membre.Online ? Traduction.Contenu(membre.MapName) : Strings.Guilds.Offline.ToString()),
            (Strings.Guilds.Contribution.ToString(), Strings.Guilds.ContributionShort.ToString(MarketWindow.FormatAmount(membre.Contribution))),
        })
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), titre.ToUpperInvariant(), centre, _d.Y(cote),
                _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
            cote += 15;

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), valeur, largeur, 1).FirstOrDefault() ?? string.Empty, centre, _d.Y(cote),
                A(TechniqueArt.Text));
            cote += 22;
        }

        var gestes = new List<(string nom, string libelle, Color? couleur, Action geste)>();
        // No actions are offered on the player's own sheet, and none without a known rank. The
        // message action appears only for online members and puts "/pm name " into the chat box.
        if (!moi)
        {
            var gradeActuel = Globals.Me?.GuildRank;
            if (gradeActuel is not null)
            {
                var miRang = Globals.Me!.Rank;
                var meneurVise = miRang == 0;

                if (membre.Online)
                {
                    var nom = membre.Name;
                    gestes.Add(("fiche:message", Strings.Friends.MessageButton.ToString(), null, () => Interface.GameUi?.SetChatboxText("/pm " + nom + " ")));
                }

                // The promote button appears only where ChangerRang would accept it: the right
                // permission or rank 0, a target below the player, and a new rank still below the
                // player. The demote button also needs the next rank to exist in the table.
                if ((meneurVise || gradeActuel.Permissions.Promote) &&
                    membre.Rank > miRang &&
                    membre.Rank - 1 > miRang)
                {
                    var rangSuivant = membre.Rank - 1;
                    gestes.Add(("fiche:promouvoir", Strings.Guilds.Promote.ToString(TitreDuRang(rangSuivant)), null, () => ChangerRang(membre, promotion: true)));
                }

                if ((meneurVise || gradeActuel.Permissions.Demote) &&
                    membre.Rank > miRang &&
                    membre.Rank + 1 < Options.Instance.Guild.Ranks.Length)
                {
                    var rangSuivant = membre.Rank + 1;
                    gestes.Add(("fiche:retrograder", Strings.Guilds.Demote.ToString(TitreDuRang(rangSuivant)), null, () => ChangerRang(membre, promotion: false)));
                }

                if (meneurVise)
                {
                    gestes.Add(("fiche:transferer", Strings.Guilds.TransferButton.ToString(), null, () => Transferer(membre)));
                }

                if ((meneurVise || gradeActuel.Permissions.Kick) && membre.Rank > miRang)
                {
                    gestes.Add(("fiche:exclure", Strings.Guilds.KickButton.ToString(), Rouge, () => Exclure(membre)));
                }
            }
        }

        var geste = 686f;
        // As in the rail, the buttons are stacked upward from 686 in reverse order, so Kick, when
        // offered, sits at the bottom.
        foreach (var (nom, libelle, couleur, effet) in gestes.AsEnumerable().Reverse())
        {
            var zone = _d.R(FicheLeft + 16, (int)geste, (int)236f, (int)ChampHeight);
            Housing.HouseArt.Hollow(renderer, _d, zone, libelle, IsHot(nom), _fade, couleur);
            AddHit(zone, nom, effet);
            geste -= 36 + 6;
        }
    }

    private void DrawIdentite(Base renderer)
    {
        // The editor's left side holds the tag field frame, a 6 by 2 grid of emblems and a row of
        // colour swatches, with Save and Cancel at the bottom. The right side previews the choices
        // before anything is sent.
        Panel(renderer, _d.R((int)CenterLeft, (int)BodyTop, (int)700f, (int)BodyHeight));
        var gauche = 264f;

        Titre(renderer, 84f, Strings.Guilds.IdentityTitle, Strings.Guilds.IdentityHint);

        var cote = 164f;
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Guilds.TagLabel.ToString().ToUpperInvariant(),
            _d.X(gauche + 4), _d.Y(cote + 10), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
        var champ = _d.R(gauche + 4, cote + 24, (int)180f, (int)ChampHeight);
        TechniqueArt.Fill(renderer, champ, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, champ, A(AuClavier(_tag) ? TechniqueArt.Ki : TechniqueArt.Line2), 1);
        if (string.IsNullOrEmpty(_tag!.Text))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), Strings.Guilds.TagPlaceholder, champ.X + _d.L(10), champ.Y + champ.Height / 2,
                A(TechniqueArt.Dim));
        }

        foreach (var (texte, index) in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Guilds.TagHint, _d.L(400),
                                                         2).Select((texte, index) => (texte, index)))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), texte, _d.X(gauche + 200), _d.Y(cote + TitreHeight + index * 15), A(BodyLight));
        }

        cote += 82;
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Guilds.EmblemLabel.ToString().ToUpperInvariant(),
            _d.X(gauche + 4), _d.Y(cote + 10), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
        cote += 26;

        for (var emblem = 0; emblem < 12; emblem++)
        {
            // Emblems sit on an 80-unit grid, six per row. Emblem 7 lands in column 7 % 6 = 1 and
            // row 7 / 6 = 1, at 80 units right of and below the first cell.
            var zone = _d.R(gauche + 4 + (emblem % 6) * 80, cote + (emblem / 6) * 80, (int)72f, (int)72f);
            var choisi = emblem == _emblemeChoisi;
            var id = $"emb:{emblem}";

            if (choisi)
            {
                TechniqueArt.FillHorizontal(renderer, zone, A(TechniqueArt.Ki, 0.16f), A(TechniqueArt.Ki, 0.08f), A(TechniqueArt.Ki, 0.03f));
                TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Ki), 1);
            }
            else
            {
                TechniqueArt.Fill(renderer, zone, A(TechniqueArt.White, IsHot(id) ? 0.06f : 0.03f));
                TechniqueArt.Outline(renderer, zone, A(IsHot(id) ? TechniqueArt.Line2 : TechniqueArt.Line), 1);
            }

            // Le dessin, plus petit que sa case.
            var image = _d.L(MembreHeight);
            ClanEmbleme.Dessiner(
                renderer,
                new Rectangle(zone.X + (zone.Width - image) / 2, zone.Y + (zone.Height - image) / 2, image, image),
                emblem, _couleurChoisie, null, _fade
            );

            var choix = emblem;
            AddHit(zone, id, () => _emblemeChoisi = choix);
        }

        cote += 174;
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Guilds.ColorLabel.ToString().ToUpperInvariant(),
            _d.X(gauche + 4), _d.Y(cote + 10), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
        cote += 26;

        // Colour names come from one pipe-separated localized string. Swatches beyond the number
        // of names are still drawn and selectable, just without a caption.
        var noms = Strings.Guilds.ColorNames.ToString().Split('|');
        for (var couleur = 0; couleur < ClanEmbleme.Couleurs.Length; couleur++)
        {
            var zone = _d.R(gauche + 4 + couleur * 60, cote, (int)MembreHeight, (int)40f);
            var choisi = couleur == _couleurChoisie;
            var id = $"col:{couleur}";
            TechniqueArt.Fill(renderer, zone, A(ClanEmbleme.Couleurs[couleur], choisi ? 1f : IsHot(id) ? 0.8f : 0.6f));
            TechniqueArt.Outline(renderer, zone, A(choisi ? TechniqueArt.White : TechniqueArt.Line2), choisi ? 2 : 1);
            if (couleur < noms.Length)
            {
                TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(10f), noms[couleur], zone.X + zone.Width / 2, zone.Bottom + _d.L(10),
                    A(choisi ? TechniqueArt.Text : TechniqueArt.Dim));
            }

            var choix = couleur;
            AddHit(zone, id, () => _couleurChoisie = choix);
        }

        // Save is enabled under the same tag rule EnregistrerIdentite enforces, 2 to 5 trimmed
        // letters or digits. Its hit zone is registered either way, and an invalid tag makes the
        // click do nothing.
        var tagValide = (_tag!.Text ?? string.Empty).Trim().Length is >= 2 and <= 5 && (_tag.Text ?? string.Empty).Trim().All(char.IsLetterOrDigit);
        var enregistrer = _d.R((int)gauche, 682, (int)220f, (int)ChampHeight);
        Housing.HouseArt.Cta(renderer, _d, enregistrer, Strings.Guilds.Save.ToString(), tagValide, tagValide && IsHot("ident:enregistrer"), _fade);
        AddHit(enregistrer, "ident:enregistrer", EnregistrerIdentite);
        var annuler = _d.R(gauche + PageHeroHeight, 682, (int)160f, (int)ChampHeight);
        Housing.HouseArt.Hollow(renderer, _d, annuler, Strings.Guilds.Cancel.ToString(), IsHot("ident:annuler"), _fade);
        AddHit(annuler, "ident:annuler", () => { _identite = false; _tag?.Blur(); });

        // L'aperçu à droite.
        Panel(renderer, _d.R((int)FicheLeft, BodyTop, (int)FicheWidth, (int)BodyHeight));
        var socle = _d.R(FicheLeft + 12, BodyTop + 12, (int)(FicheWidth - 24f), (int)196f);
        TechniqueArt.FillVertical(renderer, socle, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, socle.X + socle.Width / 2f, socle.Y + socle.Height / 2f, _d.L(90), A(ClanEmbleme.Couleur(_couleurChoisie), 0.25f), true);
        TechniqueArt.Outline(renderer, socle, A(TechniqueArt.Line), 1);
        var grand = _d.L(120);
        ClanEmbleme.Dessiner(
            renderer,
            new Rectangle(socle.X + (socle.Width - grand) / 2, socle.Y + (socle.Height - grand) / 2, grand, grand),
            _emblemeChoisi, _couleurChoisie, null, _fade
        );

        // The preview shows the player's name prefixed with the upper-cased tag, or the bare name
        // while the tag is empty, and then a small emblem next to the clan name in the chosen
        // colour.
        var tag = (_tag.Text ?? string.Empty).Trim().ToUpperInvariant();
        cote = 288f;
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Guilds.PreviewLabel.ToString().ToUpperInvariant(), _d.X(FicheLeft + 16), _d.Y(cote),
            _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
        cote += 22;

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(Marge), tag.Length == 0 ? Globals.Me?.Name : $"[{tag}] {Globals.Me?.Name}", _d.X(FicheLeft + 16), _d.Y(cote),
            A(TechniqueArt.Text));
        cote += 22;

        var taille = _d.L(Marge);
        ClanEmbleme.Dessiner(
            renderer,
            new Rectangle(_d.X(FicheLeft + 16), _d.Y(cote) - taille / 2, taille, taille),
            _emblemeChoisi, _couleurChoisie, null, _fade
        );

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Globals.Me?.Guild, _d.X(FicheLeft + 16) + taille + _d.L(6f), _d.Y(cote),
            A(ClanEmbleme.Couleur(_couleurChoisie)));
    }

    // ----------------------------------------------------------------------
    // La page d'un clan
    // ----------------------------------------------------------------------

    private void DrawPageClan(Base renderer, bool enClan)
    {
        // The page combines the received profile with the matching directory entry. The colour
        // comes from the profile, then the entry, then index 0. Until the matching profile
        // arrives, only the banner, filled from the entry, and a loading panel are drawn.
        var page = Page();
        var entree = Annuaire().FirstOrDefault(clan => clan.Name == _page);
        var couleurIndex = page?.Color ?? entree?.Color ?? 0;
        var accent = ClanEmbleme.Couleur(couleurIndex);
        DrawPageBanniere(renderer, enClan, page, entree, couleurIndex, accent);

        if (page is null)
        {
            Panel(renderer, _d.R(RailLeft, PageStatsTop, LargeurPage, 434f));
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(15f), Strings.Guilds.PageLoading, _d.X(620f), _d.Y(460f),
                A(TechniqueArt.Soft));

            return;
        }

        DrawPageChiffres(renderer, page, accent);
        DrawPageMeneur(renderer, page, accent);
        DrawPageInvestis(renderer, page, accent);
        DrawPageEffectif(renderer, page, accent);
    }

    private void DrawPageBanniere(Base renderer, bool enClan, GuildProfile? page, GuildDirectoryEntry? entree, int couleurIndex, Color accent)
    {
        // Each banner field prefers the profile, then the directory entry, and the name finally
        // falls back to _page, so a page opened on a clan no longer listed still has a title. The
        // level is shown as at least 1.
        var nom = page?.Name ?? entree?.Name ?? _page;
        var etiquette = page?.Tag ?? entree?.Tag ?? string.Empty;
        var emblem = page?.Emblem ?? entree?.Emblem ?? 0;
        var niveau = Math.Max(1, page?.Level ?? entree?.Level ?? 1);
        var hero = _d.R((int)RailLeft, (int)BodyTop, (int)LargeurPage, (int)PageHeroHeight);

        Panel(renderer, hero);
        TechniqueArt.FillHorizontal(renderer, hero, A(accent, 0.32f), A(accent, 0.11f), A(accent, 0.02f));
        TechniqueArt.FillVertical(
            renderer,
            new Rectangle(hero.X, hero.Y + hero.Height / 2, hero.Width, hero.Height / 2),
            A(TechniqueArt.Void, 0f),
            A(TechniqueArt.Void, 0.5f)
        );

        var lueur = TechniqueArt.BeginClip(renderer, hero);
        var dessin = _d.L(420);
        ClanEmbleme.DessinerPicto(
            renderer,
            new Rectangle(hero.Right - _d.L(400), hero.Y + hero.Height / 2 - dessin / 2 + _d.L(40), dessin, dessin),
            emblem, A(accent, 0.09f)
        );
        TechniqueArt.EndClip(renderer, lueur);
        TechniqueArt.FillHorizontal(renderer, new Rectangle(hero.X, hero.Bottom - _d.L(3), hero.Width, _d.L(3)), A(accent), A(accent, 0.6f), A(accent, 0.1f));

        var retour = _d.R(30, 72, (int)210f, (int)32f);
        Housing.HouseArt.Hollow(renderer, _d, retour, Strings.Guilds.BackToDirectory.ToString(), IsHot("page:retour"), _fade);
        AddHit(retour, "page:retour", FermerPage);

        // L'emblème en médaillon, au cœur de l'en-tête.
        var badge = _d.L(150);
        var medaillon = new Rectangle(_d.X(56), _d.Y(120), badge, badge);
        TechniqueArt.Glow(renderer, medaillon.X + badge / 2f, medaillon.Y + badge / 2f, _d.L(130), A(accent, 0.38f), true);
        ClanEmbleme.Dessiner(renderer, medaillon, emblem, couleurIndex, null, _fade);

        var niveauTaille = _d.L(56);
        var puceNiveau = new Rectangle(medaillon.Right - niveauTaille + _d.L(10), medaillon.Bottom - niveauTaille + _d.L(4), niveauTaille, niveauTaille);
        Hexagone(renderer, puceNiveau, accent, null, TechniqueArt.White, false);
        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(22f), $"{niveau}", puceNiveau.X + niveauTaille / 2, puceNiveau.Y + niveauTaille / 2,
            A(TechniqueArt.Text));

        // La tête du bloc : le tag (s'il y en a un), la ligne d'accroche, puis le nom en grand.
        var texteGauche = _d.X(250);
        var cote = _d.Y(138f);
        var largeurTag = 0;
        if (!string.IsNullOrWhiteSpace(etiquette))
        {
            var marque = "[" + etiquette + "]";
            var largeurMarque = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), marque, _d.Em(0.12f, 11f)) + _d.L(Marge);
            var pastille = new Rectangle(texteGauche, cote - _d.L(11), largeurMarque, _d.L(22));
            TechniqueArt.Fill(renderer, pastille, A(accent));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(11f), marque, pastille.X + pastille.Width / 2, pastille.Y + pastille.Height / 2,
                _d.Em(0.12f, 11f), A(Housing.HouseArt.Dark));
            largeurTag = largeurMarque + _d.L(12);
        }

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), Strings.Guilds.PageKicker.ToString(niveau).ToUpperInvariant(), texteGauche + largeurTag, cote,
            _d.Em(0.22f, 11f), A(TechniqueArt.Mix(accent, TechniqueArt.White, 0.6f)));

        var taille = Pt(44f);
        var titre = TechniqueArt.Wrap(renderer, TechniqueArt.Display, taille, nom.ToUpperInvariant(), _d.L(560), 1).FirstOrDefault() ?? nom;
        var laTaille = TechniqueArt.Measure(renderer, TechniqueArt.Display, taille, titre);
        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            taille,
            titre,
            texteGauche,
            _d.Y(182) - laTaille.Y / 2,
            new TechniqueArt.Stops(TechniqueArt.White, 0.3f, TechniqueArt.Mix(accent, TechniqueArt.White, 0.45f), 0.85f, accent),
            _fade
        );

        // La ligne d'état : le meneur, la fondation, l'effectif.
        var meneur = page?.Leader ?? entree?.Leader ?? string.Empty;
        var fonde = page?.FoundedAt ?? entree?.FoundedAt ?? 0L;
        var effectif = page?.Members.Length ?? entree?.Members ?? 0;
        var etat = $"{Strings.Guilds.DirectoryLeader.ToString(meneur)}     ·     {Strings.Guilds.FoundedLabel} {Age(fonde)}     ·     {Strings.Guilds.DirectoryMembers.ToString(effectif)}";
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), etat, texteGauche, _d.Y(224),
            A(TechniqueArt.Soft));

        // The experience bar, its caption and the ranking block appear only once the full profile
        // has arrived. A rank of 0 or less shows a dash instead of a number.
        if (page is not null)
        {
            var rail = new Rectangle(texteGauche, _d.Y(250), _d.L(420), _d.L(10));
            TechniqueArt.Fill(renderer, rail, A(new Color(255, 7, 10, 18)));
            TechniqueArt.Outline(renderer, rail, A(TechniqueArt.Line), 1);

            var part = page.ExperienceToNext <= 0 ? 1f : Math.Clamp(page.Experience / (float)page.ExperienceToNext, 0f, 1f);
            if (part > 0f)
            {
                TechniqueArt.FillHorizontal(renderer, new Rectangle(rail.X + 1, rail.Y + 1, Math.Max(2, (int)((rail.Width - 2) * part)), rail.Height - 2), A(accent, 0.7f), A(accent), A(TechniqueArt.Mix(accent, TechniqueArt.White, 0.6f)));
            }

            var legende = page.ExperienceToNext <= 0
                ? Strings.Guilds.MaxLevel.ToString()
                : Strings.Guilds.PageNextLevel.ToString(MarketWindow.FormatAmount(page.Experience), MarketWindow.FormatAmount(page.ExperienceToNext), niveau + 1);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), legende, rail.Right + _d.L(RailLeft), rail.Y + rail.Height / 2,
                A(TechniqueArt.Dim));

            // Le rang du classement : or, argent ou bronze pour les trois premiers, sinon le rang tout court.
            var droite = _d.X(1198);
            TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Guilds.PageRank.ToString().ToUpperInvariant(), droite, _d.Y(90),
                _d.Em(0.18f, 10.5f), A(TechniqueArt.Dim));

            var rang = page.Rank > 0 ? $"#{page.Rank}" : "—";
            var largeurRang = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(42f), rang);
            var couleurRang = page.Rank switch
            {
                1 => TechniqueArt.Gold,
                2 => new Color(255, 214, 222, 236),
                3 => new Color(255, 232, 156, 96),
                _ => TechniqueArt.Text,
            };
            TechniqueArt.Styled(
                renderer,
                TechniqueArt.Display,
                Pt(42f),
                rang,
                droite - largeurRang.X - _d.L(6),
                _d.Y(130) - largeurRang.Y / 2,
                new TechniqueArt.Stops(TechniqueArt.White, 0.25f, couleurRang, 0.9f, couleurRang),
                _fade
            );
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Rankings.GuildLevel.ToString(), droite, _d.Y(164),
                A(TechniqueArt.Soft));
        }

        // Le geste : rejoindre, ou se dire que c'est déjà fait.
        var geste = _d.R(948, 226, (int)250f, (int)CandidatureHeight);
        // The banner action follows a fixed order. The player's own clan shows a gold marker. Any
        // other clan, for a player already in one, shows a note. A clan the player has applied to
        // shows a green marker. Only the remaining case gets a live Apply button.
        var deCeClan = enClan && nom == Globals.Me?.Guild;
        var candidat = nom == Globals.Me?.GuildAppliedTo;
        if (deCeClan)
        {
            Housing.HouseArt.Hollow(renderer, _d, geste, Strings.Guilds.YourClan.ToString(), false, _fade, TechniqueArt.Gold);
        }
        else if (enClan)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12f), Strings.Guilds.PageAlreadyInClan.ToString(), geste.Right, geste.Y + geste.Height / 2,
                A(TechniqueArt.Dim));
        }
        else if (candidat)
        {
            Housing.HouseArt.Hollow(renderer, _d, geste, Strings.Guilds.Applied.ToString(), false, _fade, TechniqueArt.Green);
        }
        else
        {
            Housing.HouseArt.Cta(renderer, _d, geste, Strings.Guilds.Apply.ToString(), true, IsHot("page:candidater"), _fade);
            var cible = nom;
            AddHit(geste, "page:candidater", () => Candidater(cible));
        }
    }

    /// <summary>Les chiffres de l'effectif, en tuiles côte à côte.</summary>
    private void DrawPageChiffres(Base renderer, GuildProfile page, Color accent)
    {
        // The five tiles share the page width with 10-unit gaps: (1212 - 40) / 5 gives 234.4 units
        // each. The objectives figure turns green only when the total is above zero and every
        // objective is done.
        var enLigne = page.Members.Count(membre => membre.Online);
        (string nom, string valeur, Color accent)[] jetons =
        [
            (Strings.Guilds.MembersLabel.ToString(), $"{page.Members.Length}", TechniqueArt.Text),
            (Strings.Guilds.Online.ToString(), $"{enLigne}", enLigne > 0 ? TechniqueArt.Green : TechniqueArt.Dim),
            (Strings.Guilds.PageWeek.ToString(), "+" + MarketWindow.FormatAmount(page.WeekExperience), TechniqueArt.Mix(accent, TechniqueArt.White, 0.55f)),
            (Strings.Guilds.ObjectivesTitle.ToString(), $"{page.ObjectivesDone} / {page.ObjectivesTotal}",
                page.ObjectivesTotal > 0 && page.ObjectivesDone >= page.ObjectivesTotal ? TechniqueArt.Green : TechniqueArt.Text),
            (Strings.Guilds.PageAge.ToString(), Duree(page.FoundedAt), TechniqueArt.Text),
        ];

        var largeur = (LargeurPage - 10f * (jetons.Length - 1)) / jetons.Length;
        for (var index = 0; index < jetons.Length; index++)
        {
            var (nom, valeur, couleur) = jetons[index];
            var tuile = _d.R(RailLeft + index * (largeur + 10f), PageStatsTop, largeur, PageStatsHeight);
            TechniqueArt.FillVertical(renderer, tuile, A(new Color(255, 13, 18, 30)), A(new Color(255, 9, 12, 21)));
            TechniqueArt.Outline(renderer, tuile, A(TechniqueArt.Line), 1);
            TechniqueArt.Fill(renderer, new Rectangle(tuile.X, tuile.Y, tuile.Width, _d.L(2f)), A(accent, 0.85f));

            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), nom.ToUpperInvariant(), tuile.X + _d.L(16), tuile.Y + _d.L(19),
                _d.Em(0.16f, 10f), A(TechniqueArt.Dim));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(23f), valeur, tuile.X + _d.L(16), tuile.Y + _d.L(43),
                A(couleur));
        }
    }

    /// <summary>L'en-tête d'un bloc de la page : le losange, le titre du bloc et son complément.</summary>
    private void TitrePanneau(Base renderer, Rectangle rect, string titre, string? complement, Color couleur)
    {
        // The title is spaced text, and the complement starts 14 units after its measured width.
        var cote = rect.Y + _d.L(24f);
        DungeonHud.Diamond(renderer, rect.X + _d.L(22f), cote, _d.L(10), A(couleur));
        var largeurTitre = TechniqueArt.Spaced(
            renderer,
            TechniqueArt.Label,
            Pt(11.5f),
            titre.ToUpperInvariant(),
            rect.X + _d.L(36f),
            cote,
            _d.Em(0.2f, 11.5f),
            A(TechniqueArt.Text)
        );
        if (!string.IsNullOrEmpty(complement))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), complement, rect.X + _d.L(36f) + largeurTitre + _d.L(14), cote, A(TechniqueArt.Dim));
        }
    }

    private void DrawPageMeneur(Base renderer, GuildProfile page, Color accent)
    {
        // The leader is the first member of rank 0 in the profile. Without one, the panel shows
        // only its title.
        var rect = _d.R(RailLeft, PageBasTop, PageGaucheWidth, PageMeneurHeight);
        Panel(renderer, rect);
        TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Gold, 0.08f), A(TechniqueArt.Gold, 0.02f), A(TechniqueArt.Gold, 0f));
        TitrePanneau(renderer, rect, Strings.Guilds.PageLeader.ToString(), null, TechniqueArt.Gold);

        var meneur = page.Members.FirstOrDefault(membre => membre.Rank == 0);
        if (meneur is null)
        {
            return;
        }

        // Le personnage debout avec sa tenue, posé au pied du cadre.
        var centreX = rect.X + _d.L(96f);
        var piedsY = rect.Bottom - _d.L(20f);
        TechniqueArt.Glow(renderer, centreX, piedsY - _d.L(10), _d.L(80f), A(TechniqueArt.Gold, meneur.Online ? 0.28f : 0.12f), true);
        TechniqueArt.FillHorizontal(
            renderer,
            new Rectangle(centreX - _d.L(52f), piedsY - _d.L(1f), _d.L(104f), _d.L(3f)),
            A(TechniqueArt.Gold, 0f), A(TechniqueArt.Gold, 0.75f), A(TechniqueArt.Gold, 0f)
        );
        DeboutHabille(renderer, meneur, centreX, piedsY, _d.L(126f), meneur.Online ? TechniqueArt.White : GrisHorsLigne);

        var largeurTexte = rect.X + _d.L(188f);
        var libelle = Strings.Guilds.LeaderLabel.ToString().ToUpperInvariant();
        Puce(renderer, libelle, largeurTexte + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), libelle, _d.Em(0.1f, 10f)) + _d.L(12f),
            rect.Y + _d.L(60f), TechniqueArt.Gold, true);
        var largeurNom = rect.Right - _d.L(16) - largeurTexte;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(24f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(24f), meneur.Name, largeurNom, 1).FirstOrDefault() ?? string.Empty, largeurTexte, rect.Y + _d.L(90f),
            A(TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.Guilds.Tooltip.ToString(meneur.Level, meneur.ClassName),
            largeurTexte, rect.Y + _d.L(116f), A(TechniqueArt.Soft));

        var pastille = _d.L(8f);
        TechniqueArt.Fill(renderer, new Rectangle(largeurTexte, rect.Y + _d.L(140f) - pastille / 2, pastille, pastille), A(meneur.Online ? TechniqueArt.Green : TechniqueArt.Dim));
        var ou = meneur.Online ? Traduction.Contenu(meneur.MapName) : Strings.Guilds.Offline.ToString();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f),
            TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), string.IsNullOrWhiteSpace(ou) ? Strings.Guilds.Online.ToString() : ou, largeurNom - pastille - _d.L(8), 1).FirstOrDefault() ?? string.Empty, largeurTexte + pastille + _d.L(8),
            rect.Y + _d.L(140f), A(meneur.Online ? TechniqueArt.Green : TechniqueArt.Dim));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), $"{Strings.Guilds.Contribution} · {Strings.Guilds.ContributionShort.ToString(MarketWindow.FormatAmount(meneur.Contribution))}",
            largeurTexte, rect.Y + _d.L(164f), A(TechniqueArt.Gold, 0.9f));
    }

    private void DrawPageInvestis(Base renderer, GuildProfile page, Color accent)
    {
        // Up to three members with a positive contribution are ranked by amount. Each bar is
        // scaled against the first: contributions of 1000, 600 and 250 fill 100, 60 and 25
        // percent. Math.Max(1, ...) guards the division.
        var haut = 572f;
        var rect = _d.R(RailLeft, haut, PageGaucheWidth, 734f - haut);
        Panel(renderer, rect);
        TitrePanneau(renderer, rect, Strings.Guilds.PageTop.ToString(), Strings.Guilds.PageTopHint.ToString(), accent);

        var podium = page.Members
            .Where(membre => membre.Contribution > 0)
            .OrderByDescending(membre => membre.Contribution)
            .Take(3)
            .ToArray();
        if (podium.Length == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.Guilds.PageNoContribution.ToString(), rect.X + _d.L(22f), rect.Y + _d.L(64),
                A(TechniqueArt.Dim));
            return;
        }

        var couleurs = new[] { TechniqueArt.Gold, new Color(255, 214, 222, 236), new Color(255, 232, 156, 96) };
        var maximum = Math.Max(1L, podium[0].Contribution);
        for (var index = 0; index < podium.Length; index++)
        {
            var membre = podium[index];
            var cote = rect.Y + _d.L(48 + index * 38);
            var couleur = couleurs[index];

            var numero = $"{index + 1}";
            var largeurNum = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(20f), numero);
            TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(20f), numero, rect.X + _d.L(20f), cote + _d.L(16f) - largeurNum.Y / 2, TechniqueArt.Stops.Solid(couleur),
                _fade);

            Portrait(renderer, membre.Sprite, new Rectangle(rect.X + _d.L(20 + 26f), cote + _d.L(1f), _d.L(30f), _d.L(30f)), couleur, !membre.Online);

            var gaucheNom = rect.X + _d.L(20 + 26f + 30f + 10f);
            var droiteNom = rect.Right - _d.L(18);
            var dons = Strings.Guilds.ContributionShort.ToString(MarketWindow.FormatAmount(membre.Contribution));
            var largeurDons = TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12f), dons, droiteNom, cote + _d.L(11f), A(couleur));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(14f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(14f), membre.Name,
                droiteNom - gaucheNom - largeurDons - _d.L(10), 1).FirstOrDefault() ?? string.Empty, gaucheNom, cote + _d.L(11f), A(TechniqueArt.Text));

            // La part rapportée à celle du premier contributeur.
            var barre = new Rectangle(gaucheNom, cote + _d.L(24f), droiteNom - gaucheNom, _d.L(4f));
            TechniqueArt.Fill(renderer, barre, A(TechniqueArt.White, 0.06f));
            TechniqueArt.FillHorizontal(
                renderer,
                new Rectangle(barre.X, barre.Y, Math.Max(2, (int)(barre.Width * (membre.Contribution / (float)maximum))), barre.Height),
                A(couleur, 0.5f), A(couleur), A(couleur, 0.8f)
            );
        }
    }

    private void DrawPageEffectif(Base renderer, GuildProfile page, Color accent)
    {
        // Members are shown as cards, four per row with two rows visible, and the wheel scrolls a
        // whole row at a time through the shared scroll state. The inner width is 810 - 32 = 778,
        // so each card is (778 - 30) / 4 = 187 units wide and (722 - 418 - 10) / 2 = 147 units
        // tall.
        var gauche = 416f;
        var largeur = 810f;
        var rect = _d.R(gauche, PageBasTop, largeur, 362f);
        Panel(renderer, rect);

        var enLigne = page.Members.Count(membre => membre.Online);
        TitrePanneau(
            renderer,
            rect,
            Strings.Guilds.MembersLabel.ToString(),
            Strings.Guilds.MembersCount.ToString(page.Members.Length, enLigne),
            accent
        );

        // Quatre cartes par rangée, deux rangées visibles : l'effectif défile rangée par rangée.
        var intérieur = largeur - Marge * 2;
        var largeurCarte = (intérieur - 10f * (PageColonnes - 1)) / PageColonnes;
        var cartesTop = 418f;
        var hauteurCarte = (722f - cartesTop - 10f) / 2;
        _visibles = 2;
        // The row count rounds up, so 10 members make 3 rows and allow one step of scroll. At
        // offset 1 the loop starts at index 4 and stops at the last member, index 9.
        _rangees = (page.Members.Length + PageColonnes - 1) / PageColonnes;
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, _rangees - _visibles));

        _liste = _d.R(gauche + Marge, cartesTop, intérieur, hauteurCarte * 2 + 10f);
        var zone = TechniqueArt.BeginClip(renderer, _liste);
        for (var index = _scroll * PageColonnes; index < page.Members.Length && index < (_scroll + _visibles) * PageColonnes; index++)
        {
            var i = index - _scroll * PageColonnes;
            var carte = _d.R(gauche + Marge + i % PageColonnes * (largeurCarte + 10f), cartesTop + i / PageColonnes * (hauteurCarte + 10f), largeurCarte, hauteurCarte);
            DrawCartePage(renderer, page.Members[index], carte, accent);
        }

        TechniqueArt.EndClip(renderer, zone);
        Ascenseur(renderer);
    }

    private void DrawCartePage(Base renderer, GuildMember membre, Rectangle carte, Color accent)
    {
        // Every card shows its status, rank chip, figure, name, level and class, plus the
        // contribution when it is positive. Only online members react to the pointer: hovering
        // shows the message hint and clicking puts "/pm name " into the chat box.
        var id = $"page-membre-{membre.Id}";
        var meneur = membre.Rank == 0;
        var couleur = meneur ? TechniqueArt.Gold : accent;
        var vise = IsHot(id) && membre.Online;

        TechniqueArt.FillVertical(
            renderer,
            carte,
            A(couleur, membre.Online ? (vise ? 0.2f : 0.13f) : 0.04f),
            A(new Color(255, 8, 11, 19), 0.95f)
        );
        TechniqueArt.Outline(renderer, carte, A(vise ? TechniqueArt.Mix(couleur, TechniqueArt.White, 0.6f) : meneur ? TechniqueArt.Alpha(TechniqueArt.Gold, 0.55f) : TechniqueArt.Line), 1);

        var statut = _d.L(8);
        TechniqueArt.Fill(renderer, new Rectangle(carte.X + _d.L(10), carte.Y + _d.L(12f), statut, statut), A(membre.Online ? TechniqueArt.Green : TechniqueArt.Dim, membre.Online ? 1f : 0.6f));

        var titre = TitreDuRang(membre.Rank).ToUpperInvariant();
        Puce(renderer, titre, carte.Right - _d.L(8), carte.Y + _d.L(Marge), meneur ? TechniqueArt.Gold : TechniqueArt.Line2,
            meneur);

        var milieu = carte.X + carte.Width / 2;
        var pietd = carte.Y + _d.L(94);
        TechniqueArt.Glow(renderer, milieu, pietd - _d.L(8), _d.L(44), A(couleur, membre.Online ? 0.24f : 0.08f), true);
        TechniqueArt.FillHorizontal(renderer, new Rectangle(milieu - _d.L(34), pietd - _d.L(1f), _d.L(68), _d.L(2f)), A(couleur, 0f), A(couleur, membre.Online ? 0.7f : 0.25f), A(couleur, 0f));
        DeboutHabille(renderer, membre, milieu, pietd, _d.L(70), membre.Online ? TechniqueArt.White : GrisHorsLigne);

        var largeurTexte = carte.Width - _d.L(Marge);
        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(15f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(15f), membre.Name, largeurTexte, 1).FirstOrDefault() ?? string.Empty, milieu,
            carte.Y + _d.L(108f), A(membre.Online ? TechniqueArt.Text : TechniqueArt.Soft));
        TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(11f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11f),
            Strings.Guilds.Tooltip.ToString(membre.Level, membre.ClassName), largeurTexte, 1).FirstOrDefault() ?? string.Empty, milieu, carte.Y + _d.L(124f),
            A(TechniqueArt.Dim));
        if (membre.Contribution > 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Guilds.ContributionShort.ToString(MarketWindow.FormatAmount(membre.Contribution)), milieu,
                carte.Y + _d.L(139f), A(TechniqueArt.Gold, 0.85f));
        }

        if (membre.Online)
        {
            if (IsHot(id))
            {
                Etiqueter(id, carte, Strings.Friends.MessageTip.ToString());
            }

            var nom = membre.Name;
            AddHit(carte, id, () => Interface.GameUi?.SetChatboxText("/pm " + nom + " "));
        }
    }

    private static string Duree(long fonde)
    {
        // The founding time is read as Unix milliseconds in UTC, and a future time counts as zero.
        // Under 24 hours the age is shown in hours, otherwise in whole days, so 50 hours reads as
        // 2 days.
        var heures = Math.Max(0d, (DateTime.UtcNow - DateTime.UnixEpoch.AddMilliseconds(fonde)).TotalHours);

        return heures < 24
            ? Strings.Guilds.AgeHours.ToString((int)heures)
            : Strings.Guilds.AgeDays.ToString((int)(heures / 24));
    }

    // ----------------------------------------------------------------------
    // L'annuaire des clans
    // ----------------------------------------------------------------------

    private void DrawAnnuaire(Base renderer, bool enClan)
    {
        // The search frame and its button come first, then the title with the total and the page,
        // the previous and next arrows, and up to eight clan rows at a 64-unit pitch. The Search
        // button and Enter in the field both ask for page 0 with the current text.
        Panel(renderer, _d.R((int)CenterLeft, (int)BodyTop, (int)CenterWidth, (int)BodyHeight));
        var gauche = 264f;

        Champ(renderer, _d.R(gauche, (int)ChampTop, (int)ChampLargeur, (int)ChampHeight), _recherche, "inv_loupe.png", Strings.Guilds.SearchPlaceholder,
            TechniqueArt.Line2);
        var bouton = _d.R(gauche + ChampLargeur + 8, (int)ChampTop, (int)128f, (int)ChampHeight);
        Housing.HouseArt.Cta(renderer, _d, bouton, Strings.Guilds.SearchButton.ToString(), true, IsHot("chercher"), _fade);
        AddHit(bouton, "chercher", () => DemanderAnnuaire(0));

        var total = Globals.Me?.GuildDirectoryTotal ?? 0;
        var page = Globals.Me?.GuildDirectoryPage ?? 0;
        // The page count is at least 1, so an empty directory still reads as page 1 of 1.
        var pages = total <= 0 ? 1 : (total - 1) / PageAnnuaire + 1;
        Titre(renderer, 124f, Strings.Guilds.Directory, Strings.Guilds.DirectoryPage.ToString(total, page + 1, pages));

        var cote = _d.Y(141f);
        var droite = _d.X(932f);
        // The arrows are laid out from the right, next first, then previous to its left. An arrow
        // that cannot move is drawn faded and gets no hit zone, so the first page has no active
        // previous arrow and the last page has no active next arrow.
        foreach (var (nom, suivante, possible) in new[] { ("page:suivante", true, page < pages - 1), ("page:precedente", false, page > 0) })
        {
            var zone = new Rectangle(droite - _d.L(30f), cote - _d.L(14f), _d.L(30f), _d.L(28f));
            var vise = possible && IsHot(nom);
            TechniqueArt.Fill(renderer, zone, A(new Color(255, 10, 14, 24)));
            TechniqueArt.Outline(renderer, zone, A(vise ? TechniqueArt.Line2 : TechniqueArt.Line, possible ? 1f : 0.4f), 1);
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(15f),
                (suivante ? Strings.Guilds.DirectoryNext : Strings.Guilds.DirectoryPrevious).ToString(),
                zone.X + zone.Width / 2, cote, A(vise ? TechniqueArt.Ki : TechniqueArt.Soft, possible ? 1f : 0.3f));
            if (possible)
            {
                var cible = suivante ? page + 1 : page - 1;
                AddHit(zone, nom, () => DemanderAnnuaire(cible));
            }

            droite -= _d.L(30f) + _d.L(Pas);
        }

        var annuaire = Annuaire();
        if (annuaire.Length == 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(14f), Strings.Guilds.DirectoryEmpty.ToString(), _d.X(598), _d.Y(270),
                A(TechniqueArt.Soft));

            return;
        }

        _visibles = Math.Max(1, 8);
        _rangees = annuaire.Length;
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, _rangees - _visibles));

        _liste = _d.R(264, (int)ListeTop, (int)LigneWidth, (int)(_visibles * 64f - 6));
        var clip = TechniqueArt.BeginClip(renderer, _liste);
        for (var index = _scroll; index < annuaire.Length && index - _scroll < _visibles; index++)
        {
            DrawClan(renderer, annuaire[index], 264, ListeTop + (index - _scroll) * 64f, enClan);
        }

        TechniqueArt.EndClip(renderer, clip);
        Ascenseur(renderer);
    }

    private void DrawClan(Base renderer, GuildDirectoryEntry clan, float x, float y, bool enClan)
    {
        // A row shows the emblem, the tag and name, the leader, the member count, the founding age
        // and a level chip. Rows for the player's own clan or an applied-to clan get a marker chip
        // after the name.
        var zone = _d.R((int)x, (int)y, (int)LigneWidth, (int)ClanHeight);
        var choisi = clan.Name == _clanChoisi;
        var id = "clan-" + clan.Name;
        var vise = IsHot(id);
        var deCeClan = enClan && clan.Name == Globals.Me?.Guild;
        var candidat = clan.Name == Globals.Me?.GuildAppliedTo;

        if (choisi)
        {
            TechniqueArt.FillHorizontal(renderer, zone, A(TechniqueArt.Ki, 0.14f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Ki), 1);
            TechniqueArt.Fill(renderer, new Rectangle(zone.X, zone.Y, _d.L(3), zone.Height), A(TechniqueArt.Ki));
        }
        else
        {
            TechniqueArt.Fill(renderer, zone, A(TechniqueArt.White, vise ? 0.05f : 0.03f));
            TechniqueArt.Outline(renderer, zone, A(vise ? TechniqueArt.Line2 : TechniqueArt.Line), 1);
        }

        // L'emblème, à gauche — c'est ce qui distingue une ligne d'une autre avant même de la lire.
        var image = _d.L(40f);
        ClanEmbleme.Dessiner(
            renderer,
            new Rectangle(zone.X + _d.L(11), zone.Y + (zone.Height - image) / 2, image, image),
            clan.Emblem, clan.Color, null, _fade
        );

        var gauche = zone.X + _d.L(62);
        var entete = string.IsNullOrWhiteSpace(clan.Tag) ? clan.Name : $"[{clan.Tag}] {clan.Name}";
        var largeur = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16f), entete, gauche, zone.Y + _d.L(20), A(deCeClan ? TechniqueArt.Gold : TechniqueArt.Text));
        if (deCeClan)
        {
            Puce(
                renderer,
                Strings.Guilds.YourClan.ToString().ToUpperInvariant(),
                gauche + largeur + _d.L(12) + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), Strings.Guilds.YourClan.ToString().ToUpperInvariant(), _d.Em(0.1f, 10f)) + _d.L(12),
                zone.Y + _d.L(20),
                TechniqueArt.Gold,
                true
            );
        }
        else if (candidat)
        {
            var statut = Strings.Guilds.Applied.ToString().ToUpperInvariant();
            Puce(
                renderer,
                statut,
                gauche + largeur + _d.L(12) + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), statut, _d.Em(0.1f, 10f)) + _d.L(12),
                zone.Y + _d.L(20),
                TechniqueArt.Green,
                false
            );
        }

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f), Strings.Guilds.DirectoryLeader.ToString(clan.Leader),
            gauche, zone.Y + _d.L(41), A(TechniqueArt.Soft));

        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(15f), Strings.Guilds.DirectoryMembers.ToString(clan.Members),
            zone.Right - _d.L(14), zone.Y + _d.L(20), A(TechniqueArt.Text));
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(11f), $"{Strings.Guilds.FoundedLabel} {Age(clan.FoundedAt)}",
            zone.Right - _d.L(14), zone.Y + _d.L(41), A(TechniqueArt.Dim));

        var niveau = Strings.Guilds.LevelChip.ToString(Math.Max(1, clan.Level)).ToUpperInvariant();
        Puce(renderer, niveau, zone.Right - _d.L(150), zone.Y + _d.L(20), TechniqueArt.Ki, false);

        var nom = clan.Name;
        // The first click on a row only selects it for the sheet, and a click on the already
        // selected row opens its page.
        AddHit(zone, id, () =>
        {
            if (_clanChoisi == nom)
            {
                OuvrirPage(nom);
            }
            else
            {
                _clanChoisi = nom;
            }
        });
    }

    private void DrawFicheClan(Base renderer, bool enClan, GuildDirectoryEntry? entree)
    {
        // With no entry, a prompt fills the sheet. Otherwise the selected clan is stored back, and
        // the sheet shows its emblem, name and four details, a View page button, and for a player
        // outside a clan the apply text and button.
        Panel(renderer, _d.R((int)FicheLeft, (int)BodyTop, (int)FicheWidth, (int)BodyHeight));
        var centre = _d.X(FicheLeft + 16);
        var largeur = _d.L(236);

        if (entree is not { } clan)
        {
            var ligneY = 98f;
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Guilds.PickClan, largeur, 6))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, centre, _d.Y(ligneY), A(BodyLight));
                ligneY += Marge;
            }

            return;
        }

        _clanChoisi = clan.Name;
        var deCeClan = enClan && clan.Name == Globals.Me?.Guild;
        var candidat = clan.Name == Globals.Me?.GuildAppliedTo;
        var accent = deCeClan ? TechniqueArt.Gold : candidat ? TechniqueArt.Green : TechniqueArt.Ki;

        var socle = _d.R((int)FicheLeft + 12, (int)BodyTop + 12, (int)FicheWidth - 24, (int)150f);
        TechniqueArt.FillVertical(renderer, socle, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, socle.X + socle.Width / 2f, socle.Y + socle.Height / 2f, _d.L(80), A(accent, 0.25f), true);
        TechniqueArt.Outline(renderer, socle, A(TechniqueArt.Line), 1);

        // L'emblème du clan, en grand, centré dans le socle.
        var emblemeTaille = _d.L(96);
        ClanEmbleme.Dessiner(
            renderer,
            new Rectangle(socle.X + (socle.Width - emblemeTaille) / 2, socle.Y + (socle.Height - emblemeTaille) / 2, emblemeTaille, emblemeTaille),
            clan.Emblem, clan.Color, null, _fade
        );

        if (!string.IsNullOrWhiteSpace(clan.Tag))
        {
            Puce(renderer, "[" + clan.Tag + "]", socle.Right - _d.L(8), socle.Y + _d.L(18), ClanEmbleme.Couleur(clan.Color), false);
        }

        var cote = 242f;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(23f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(23f), clan.Name, largeur, 1).FirstOrDefault() ?? string.Empty, centre, _d.Y(cote),
            A(deCeClan ? TechniqueArt.Gold : TechniqueArt.Text));
        cote += 30f;

        foreach (var (titre, valeur) in new[]
        {
            (Strings.Guilds.ClanLevel.ToString(), $"{Math.Max(1, clan.Level)}"),
            (Strings.Guilds.LeaderLabel.ToString(), clan.Leader),
            (Strings.Guilds.MembersLabel.ToString(), Strings.Guilds.DirectoryMembers.ToString(clan.Members)),
            (Strings.Guilds.FoundedLabel.ToString(), Age(clan.FoundedAt)),
        })
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), titre.ToUpperInvariant(), centre, _d.Y(cote),
                _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
            cote += 15;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), valeur, largeur, 1).FirstOrDefault() ?? string.Empty, centre, _d.Y(cote),
                A(TechniqueArt.Text));
            cote += 22;
        }

        var geste = 686f;
        if (_page.Length == 0)
        {
            // Outside a clan the View page button moves up by one button height plus the gap, from
            // 686 to 644, leaving 686 for the Apply button below.
            var page = _d.R(FicheLeft + 16, (int)(enClan ? geste : geste - Pas - ChampHeight), (int)236f, (int)ChampHeight);
            Housing.HouseArt.Hollow(renderer, _d, page, Strings.Guilds.ViewPage.ToString(), IsHot("voir-page"), _fade);
            var nomDeLaPage = clan.Name;
            AddHit(page, "voir-page", () => OuvrirPage(nomDeLaPage));
        }

        // Members stop here, so they can view a clan's page but are never offered an application
        // from the directory.
        if (enClan)
        {
            // Déjà dans un clan : pas de candidature par-dessus.
            return;
        }

        cote += Pas;
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f),
                     candidat ? Strings.Guilds.AppliedHint.ToString() : Strings.Guilds.ApplyTip.ToString(), largeur, 4))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), ligne, centre, _d.Y(cote), A(candidat ? TechniqueArt.Green : BodyLight));
            cote += 15;
        }

        var zone = _d.R(FicheLeft + 16, 686, (int)236f, (int)ChampHeight);
        // A clan already applied to gets a disabled green marker instead of the button. Any other
        // clan gets an Apply button that calls Candidater with the clan name.
        if (candidat)
        {
            Housing.HouseArt.Hollow(renderer, _d, zone, Strings.Guilds.Applied.ToString(), false, _fade * 0.6f, TechniqueArt.Green);
        }
        else
        {
            var nom = clan.Name;
            Housing.HouseArt.Cta(renderer, _d, zone, Strings.Guilds.Apply.ToString(), true, IsHot("candidater"), _fade);
            AddHit(zone, "candidater", () => Candidater(nom));
        }
    }
}

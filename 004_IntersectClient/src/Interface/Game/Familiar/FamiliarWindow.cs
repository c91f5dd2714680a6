/*
 * Lists the familiars the player owns in a fixed-size window, with a summon button per entry and a
 * stat tooltip on each icon. Rebuilding is lazy: NotifyUpdate and ToggleVisibility only set
 * _needsRefresh. This class's Update then rebuilds the whole list from Globals.OwnedFamiliars and
 * Globals.SummonedFamiliarId on the first call made while that flag is set and the window is
 * visible. Each row shows a familiar whose descriptor can be found, and BuildTooltip turns that
 * descriptor's bonuses into text.
 */
using System.Text;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Familiar;

public class FamiliarWindow : Window
{
    private readonly IFont? _defaultFont;
    private readonly ScrollControl _listContainer;
    private readonly Label _infoLabel;

    /// <summary>
    /// Dirty flag read by Update. It stays set while the window is hidden, so changes made in the
    /// meantime are applied on the next visible Update.
    /// </summary>
    private bool _needsRefresh;

    public FamiliarWindow(Canvas gameCanvas)
        : base(gameCanvas, "Familier", false, nameof(FamiliarWindow))
    {
        DisableResizing();

        // Registered here for the window's lifetime; this class never removes it.
        Interface.InputBlockingComponents.Add(this);

        Alignment = [Alignments.Center];
        SetSize(340, 400);
        MinimumSize = new Point(340, 400);
        IsResizable = false;
        IsClosable = true;

        _defaultFont = GameContentManager.Current?.GetFont(TitleLabel.FontName);
        TitleLabel.FontSize = 12;
        TitleLabel.TextColorOverride = Color.White;

        _infoLabel = new Label(this, null, false)
        {
            Text = "Tes Familiers :",
            Font = _defaultFont,
            FontSize = 11,
            TextColorOverride = new Color(255, 200, 200, 200),
            Alignment = [Alignments.Top, Alignments.CenterH],
            Y = 30,
        };

        // Fills the window below the heading, starting at (10,50), 340-20 wide and 400-60 high.
        _listContainer = new ScrollControl(this, null)
        {
            X = 10,
            Y = 50,
            Width = 320,  // 340 - 20 de marge
            Height = 340, // 400 - 60 de marge
        };

        _needsRefresh = true;
        IsHidden = true;
    }

    /// <summary>
    /// An empty override, so the base version is not called; every control is built in the
    /// constructor.
    /// </summary>
    protected override void EnsureInitialized()
    {
    }

    public void ToggleVisibility()
    {
        if (IsHidden)
        {
            Show();
            // Set after Show, so the next Update call rebuilds the list for the window that is now
            // visible.
            _needsRefresh = true;
        }
        else
        {
            Hide();
        }
    }

    public void NotifyUpdate()
    {
        _needsRefresh = true;
    }

    /// <summary>
    /// This hides the base Update rather than overriding it, so the rebuild check runs only when
    /// called through a FamiliarWindow reference. The flag is cleared before rebuilding, so one
    /// request causes one rebuild.
    /// </summary>
    public new void Update()
    {
        if (!_needsRefresh || IsHidden)
        {
            return;
        }

        _needsRefresh = false;
        RebuildList();
    }

    /// <summary>
    /// Builds the tooltip text: the description, five base stats, then HP/MP, regeneration, combat
    /// bonuses, level and intangible lines, each only when nonzero or set. StatBonuses must hold at
    /// least five entries, since indices 0 to 4 are read directly. For example, HpRegenBonus 5 with
    /// MpRegenBonus 0 adds a blank line, the regeneration header and only "Régen HP : +5".
    /// </summary>
    private string BuildTooltip(Intersect.GameObjects.FamiliarDescriptor descriptor)
    {
        var sb = new StringBuilder();

        // Description
        if (!string.IsNullOrEmpty(descriptor.Description))
        {
            sb.AppendLine(descriptor.Description);
            // The blank line separates the description from the stats header.
            sb.AppendLine();
        }

        // Statistiques de base
        sb.AppendLine("--- Statistiques ---");
        sb.AppendLine($"ATK : {descriptor.StatBonuses[0]}");
        sb.AppendLine($"AP  : {descriptor.StatBonuses[1]}");
        sb.AppendLine($"DEF : {descriptor.StatBonuses[2]}");
        sb.AppendLine($"MR  : {descriptor.StatBonuses[3]}");
        sb.AppendLine($"SPD : {descriptor.StatBonuses[4]}");

        // HP/MP
        if (descriptor.HpBonus != 0)
        {
            sb.AppendLine($"HP Bonus : {descriptor.HpBonus}");
        }
        if (descriptor.MpBonus != 0)
        {
            sb.AppendLine($"MP Bonus : {descriptor.MpBonus}");
        }

        // Regeneration
        if (descriptor.HpRegenBonus != 0 || descriptor.MpRegenBonus != 0)
        {
            sb.AppendLine();
            sb.AppendLine("--- Régénération ---");
            if (descriptor.HpRegenBonus != 0)
            {
                sb.AppendLine($"Régen HP : +{descriptor.HpRegenBonus}");
            }
            if (descriptor.MpRegenBonus != 0)
            {
                sb.AppendLine($"Régen MP : +{descriptor.MpRegenBonus}");
            }
        }

        // Badges
        var hasBadges = descriptor.ExpBonus != 0 || descriptor.LootBonus != 0 ||
                       descriptor.CritChanceBonus != 0 || descriptor.DamageBonus != 0 ||
                       descriptor.DamageReduction != 0 || descriptor.LifestealBonus != 0 ||
                       descriptor.CooldownReduction != 0;
        // The combat header appears if any of the seven bonuses is nonzero. Damage reduction and
        // cooldown reduction are printed without a plus sign; the others get one.
        if (hasBadges)
        {
            sb.AppendLine();
            sb.AppendLine("--- Combat ---");
            if (descriptor.ExpBonus != 0)
            {
                sb.AppendLine($"Bonus EXP : +{descriptor.ExpBonus}%");
            }
            if (descriptor.LootBonus != 0)
            {
                sb.AppendLine($"Bonus Loot : +{descriptor.LootBonus}%");
            }
            if (descriptor.CritChanceBonus != 0)
            {
                sb.AppendLine($"Chance Crit : +{descriptor.CritChanceBonus}%");
            }
            if (descriptor.DamageBonus != 0)
            {
                sb.AppendLine($"Bonus Dégâts : +{descriptor.DamageBonus}%");
            }
            if (descriptor.DamageReduction != 0)
            {
                sb.AppendLine($"Réduction Dégâts : {descriptor.DamageReduction}%");
            }
            if (descriptor.LifestealBonus != 0)
            {
                sb.AppendLine($"Vol de Vie : +{descriptor.LifestealBonus}%");
            }
            if (descriptor.CooldownReduction != 0)
            {
                sb.AppendLine($"Réduction CD : {descriptor.CooldownReduction}%");
            }
        }

        // Level required
        if (descriptor.LevelRequired > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"Niveau requis : {descriptor.LevelRequired}");
        }

        // Intangible
        if (descriptor.Intangible)
        {
            sb.AppendLine("[Intangible - Ne bloque pas]");
        }

        // TrimEnd drops the final line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private void RebuildList()
    {
        // Every row is recreated with its own click handler, so the old rows are cleared first to
        // avoid keeping stale buttons.
        _listContainer.DeleteAllChildren();

        var ownedFamiliars = Globals.OwnedFamiliars;

        // A null list and an empty list both show the single placeholder label and nothing else.
        if (ownedFamiliars is null || ownedFamiliars.Length == 0)
        {
            _ = new Label(_listContainer, null, false)
            {
                Text = "Tu ne possèdes aucun familier.",
                Font = _defaultFont,
                FontSize = 10,
                TextColorOverride = new Color(255, 150, 150, 150),
                X = 10,
                Y = 10,
                AutoSizeToContents = true,
            };
            return;
        }

        // Rows are 60 px high with a 5 px gap, so row n sits at y = 5 + 65n; the third row is at
        // 135.
        var yOffset = 5;
        foreach (var familiarId in ownedFamiliars)
        {
            // Unknown ids are skipped without advancing yOffset, so no empty gap is left.
            if (!DatabaseObject<Intersect.GameObjects.FamiliarDescriptor>.TryGet(familiarId, out var descriptor))
            {
                continue;
            }

            // Only the familiar matching Globals.SummonedFamiliarId gets the green background, the
            // green name and the " [Invoqué]" suffix.
            var isSummoned = familiarId == Globals.SummonedFamiliarId;

            // Panel pour ce familier
            var itemPanel = new Panel(_listContainer, null)
            {
                X = 2,
                Y = yOffset,
                Width = 296,
                Height = 60,
                ShouldDrawBackground = true,
                BackgroundColor = isSummoned ? new Color(255, 40, 70, 40) : new Color(255, 50, 53, 55),
            };

            // Icône du familier à droite (52x52 pour centrer dans une hauteur de 60)
            var iconPanel = new ImagePanel(itemPanel, null)
            {
                X = 240,
                Y = 4,    // Centré verticalement (60 - 52) / 2 = 4
                Width = 52,
                Height = 52,
                RenderColor = new Color(255, 255, 255, 255),
            };

            // Charger l'icône depuis le sprite du familier
            string? tooltipText;
            if (!string.IsNullOrEmpty(descriptor.Sprite))
            {
                var spriteTexture = Globals.ContentManager?.GetTexture(Framework.Content.TextureType.Entity, descriptor.Sprite);
                if (spriteTexture is not null)
                {
                    // Première frame, première direction
                    var frameWidth = spriteTexture.Width / Options.Instance.Sprites.NormalFrames;
                    var frameHeight = spriteTexture.Height / Options.Instance.Sprites.Directions;
                    iconPanel.Texture = spriteTexture;
                    iconPanel.SetTextureRect(0, 0, frameWidth, frameHeight);
                    iconPanel.SetSize(52, 52);
                }
            }

            // Tooltip avec toutes les informations
            tooltipText = BuildTooltip(descriptor);
            // The tooltip is attached even when no sprite loaded, so hovering the empty icon area
            // still shows the stats.
            iconPanel.SetToolTipText(tooltipText);

            // Nom du familier
            var nameLabel = new Label(itemPanel, null, false)
            {
                Text = descriptor.Name + (isSummoned ? " [Invoqué]" : ""),
                Font = _defaultFont,
                FontSize = 11,
                TextColorOverride = isSummoned ? new Color(255, 100, 255, 100) : new Color(255, 220, 220, 220),
                X = 10,
                Y = 5,
                AutoSizeToContents = true,
            };

            // Description tronquée si trop longue
            var shortDescription = !string.IsNullOrEmpty(descriptor.Description)
                ? (descriptor.Description.Length > 35 ? descriptor.Description[..35] + "..." : descriptor.Description)
                : (descriptor.Intangible ? "[Intangible]" : "");

            // Descriptions over 35 characters keep their first 35 plus "...". With no description,
            // intangible familiars show "[Intangible]" and the others get no second line.
            if (!string.IsNullOrEmpty(shortDescription))
            {
                var descLabel = new Label(itemPanel, null, false)
                {
                    Text = shortDescription,
                    Font = _defaultFont,
                    FontSize = 9,
                    TextColorOverride = new Color(255, 150, 150, 150),
                    X = 10,
                    Y = 22,
                    AutoSizeToContents = true,
                };
            }

            // Boutons en bas à gauche
            var actionButton = new Button(itemPanel, null, false)
            {
                Text = isSummoned ? "Renvoyer" : "Invoquer",
                Font = _defaultFont,
                FontSize = 10,
                X = 10,
                Y = 37,
                Width = 85,  // Plus petit pour laisser place à l'icône
                Height = 20,
            };

            var capturedId = familiarId;
            actionButton.Clicked += (sender, args) =>
            {
                // The same summon request is sent whether the button reads Invoquer or Renvoyer;
                // capturedId pins this row's id for the handler.
                Networking.PacketSender.SendSummonFamiliar(capturedId);
            };

            yOffset += 65; // 60 + espacement
        }
    }

    public override void Hide()
    {
        base.Hide();
    }
}

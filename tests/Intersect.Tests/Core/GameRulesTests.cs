/*
 * Checks pure game rules against small hand-built descriptors. It covers power level, technique
 * mastery and lineage, rolled item rarity, quest rewards read from event commands, dungeon tiers
 * and scaling, and a body sliding along blocked tiles. Descriptors placed in the global lookup are
 * deleted in finally.
 */
using Intersect.Enums;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Framework.Core.GameObjects.Events.Commands;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.GameObjects;
using Intersect.GameObjects.Ranges;

using Xunit;

namespace Intersect.Tests.Core;

[Collection(nameof(Options))]
public class GameRulesTests
{
    [Fact]
    public void PowerLevelCountsStatsAndPoolsAndGrowsWithLevel()
    {
        Assert.Equal(600, PowerLevel.Of(11, [10, 20], 100, 50));
        Assert.Equal(150, PowerLevel.Of(1, [-40, 20], -5, 50));
        // Negative stats and pools go through without error, and a level-0 character with no stats
        // still scores 1, not 0.
        Assert.Equal(1, PowerLevel.Of(0, null, 0, 0));
    }

    [Fact]
    public void TechniquesGrowWithRankAndFollowTheirLineage()
    {
        var premier = new SpellDescriptor { Name = "Kamé", VitalCost = [0, 20], CooldownDuration = 1000 };
        var second = new SpellDescriptor { Name = "Super Kamé" };
        premier.Combat.VitalDiff = [-40, 0];
        premier.Mastery = new SpellMasteryDescriptor
        {
            ExperiencePerRank = 100, DamagePerRank = 10, KiCostPerRank = 5, CooldownPerRankMs = -600, EvolvesIntoId = second.Id,
        };
        SpellDescriptor.Lookup.Set(premier.Id, premier);
        SpellDescriptor.Lookup.Set(second.Id, second);
        try
        {
            // At rank 3 the figures match two steps past the first rank: -40 - 2 × 10 = -60
            // damage, 20 + 2 × 5 = 30 Ki, 1000 - 2 × 600 = -200 ms held at 0, and 100 × 3 = 300
            // experience to the next rank.
            Assert.Equal(-60, SpellMastery.VitalDiff(premier, Vital.Health, 3));
            Assert.Equal(30, SpellMastery.VitalCost(premier, Vital.Ki, 3));
            Assert.Equal(0, SpellMastery.Cooldown(premier, 3));
            Assert.Equal(300, SpellMastery.ExperienceToNext(premier, 3));
            // The lineage of the evolved technique starts from the one that evolves into it, found
            // through the lookup, which is why both descriptors are registered above.
            Assert.Equal([premier, second], SpellMastery.Lineage(second));
            Assert.Equal(TechniqueFamily.Support, SpellMastery.FamilyOf(premier));
        }
        finally
        {
            SpellDescriptor.Lookup.Delete(premier.Id);
            SpellDescriptor.Lookup.Delete(second.Id);
        }
    }

    [Fact]
    public void ItemRarityComesFromTheRolledStatsUnderTheModelsCeiling()
    {
        var modele = new ItemDescriptor { Rarity = 4 };
        modele.EquipmentProperties.StatRanges[Stat.Attack] = new ItemRange(0, 100);
        Assert.Equal(4, JetDObjet.Plafond(modele));
        // Splitting the 0..100 range under ceiling 4 puts band 2 at 25..49, so 60 lands a band
        // higher at rarity 3 and 100 reaches the ceiling. With no rolled properties, the model's
        // ceiling stands.
        Assert.Equal(3, JetDObjet.Rarete(modele, new ItemProperties { StatModifiers = [60, 0, 0, 0, 0] }));
        Assert.Equal(4, JetDObjet.Rarete(modele, new ItemProperties { StatModifiers = [100, 0, 0, 0, 0] }));
        Assert.Equal(4, JetDObjet.Rarete(modele, null));
        Assert.Equal((25, 49), JetDObjet.Intervalle(0, 100, 4, 2));
        Assert.Equal(0, JetDObjet.Plafond(new ItemDescriptor { Rarity = 4 }));
    }

    [Fact]
    public void QuestRewardsAreReadFromTheEventAndMerged()
    {
        var potion = Guid.NewGuid();
        var page = new EventPage();
        page.CommandLists[Guid.NewGuid()] =
        [
            new GiveExperienceCommand { Exp = 50 },
            new GiveExperienceCommand { Exp = 999, UseVariable = true },
            new ChangeItemsCommand { Add = true, ItemId = potion, Quantity = 2 },
            new ChangeItemsCommand { Add = false, ItemId = potion, Quantity = 5 },
        ];
        // Only fixed experience and added items count: the variable-based 999 and the removal of 5
        // potions are left out.
        var evenement = QuestReward.FromEvent(new EventDescriptor { Pages = [page] });
        Assert.Equal(50, evenement.Experience);
        Assert.Equal(2, Assert.Single(evenement.Items).Quantity);

        // Combine skips the null reward, gives 0 for a Zeni total of -10, and adds quantities of
        // the same item: 2 + 3 = 5.
        var total = QuestReward.Combine(evenement, null, new QuestReward { Zeni = -10, Items = [new QuestRewardItem { ItemId = potion, Quantity = 3 }] });
        Assert.Equal(0, total.Zeni);
        Assert.Equal(5, Assert.Single(total.Items).Quantity);
    }

    [Fact]
    public void DungeonTiersOpenInOrderAndScaleTheMonsters()
    {
        Assert.True(DungeonRules.IsUnlocked(0, DungeonDifficulty.Easy));
        Assert.False(DungeonRules.IsUnlocked(0, DungeonDifficulty.Hard));
        Assert.True(DungeonRules.IsUnlocked(DungeonRules.Bit(DungeonDifficulty.Normal), DungeonDifficulty.Hard));

        var donjon = new DungeonDescriptor { SoloHealthPercent = 60, HealthPercentPerExtraPlayer = 25 };
        Assert.Equal(60, DungeonRules.HealthPercent(donjon, 1));
        Assert.Equal(150, DungeonRules.HealthPercent(donjon, 4));
        Assert.Equal(210, DungeonRules.HealthPercent(donjon, 4, DungeonDifficulty.Heroic));
    }

    [Fact]
    public void AFreeBodySlidesAlongAWallItRunsInto()
    {
        // A wall fills the column of tiles at x = 2 (64..96 px); the body, 6 px wide, moves right
        // and down from (40, 40): it stops against the wall and keeps going down.
        CorpsLibre.EstBloquee mur = (x, _) => x == 2;
        // Moving 40 px right, the 6 px body stops near 64 - 6 = 58, short of the wall's left edge
        // at 64, while the full 20 px down still applies.
        var (x, y) = CorpsLibre.Deplacer(40f, 40f, 40f, 20f, 32, 32, mur, 6f, 0f, null, null);
        Assert.InRange(x, 56f, 58f);
        Assert.Equal(60f, y, 3);

        // With no wall in reach, the move is applied whole.
        var (libreX, libreY) = CorpsLibre.Deplacer(10f, 10f, 5f, 0f, 32, 32, mur, 6f, 0f, null, null);
        Assert.Equal((15f, 10f), (libreX, libreY));
    }
}

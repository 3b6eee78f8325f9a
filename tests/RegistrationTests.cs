/*
 * Checks what waking ObjectDB registers: one cloned prefab and one recipe per festive item, with
 * config stats, base armour fallbacks, missing ingredients dropped, set data in one of two forms,
 * and the ZNetScene lookup. Bases and clones are checked side by side, so a clone must never
 * change the armour it was built from. Waking again or copying the database must add nothing
 * twice.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace UglyYuleSweaters.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// Single makes a duplicated or missing recipe fail the test.
        /// </summary>
        private static Recipe RecipeOf(Host host, string item) => host.World.ObjectDB.m_recipes.Single(r => r.name == "Recipe_" + item);

        [Fact]
        public void WakingObjectDB_RegistersSixteenCraftableItems()
        {
            using var host = new Host("[1 - Stats]\nChest Armor = 7\nLegs Armor = 6\nHat Armor = 3\nArmor Per Upgrade = 1\nMax Upgrade Level = 3\n");
            var db = host.World.ObjectDB;
            // The workbench is read from the leather chest's vanilla recipe, so every clone must
            // use the same station object.
            var workbench = RecipeOf(host, "ArmorLeatherChest").m_craftingStation;
            // The YD_ items must appear in the same order as FestiveItems.All, with none added or
            // missing.
            Assert.Equal(FestiveItems.All.Select(d => d.PrefabName), db.m_items.Where(i => i.name.StartsWith("YD_")).Select(i => i.name));
            foreach (var def in FestiveItems.All)
            {
                var shared = host.Data(def.PrefabName).m_shared;
                Assert.Equal(def.DisplayName, shared.m_name);
                // Each slot reads its own armour setting: chest 7, legs 6, hat 3.
                Assert.Equal(def.Slot == Slot.Chest ? 7 : def.Slot == Slot.Legs ? 6 : 3, shared.m_armor);
                Assert.Equal((1f, 3), (shared.m_armorPerLevel, shared.m_maxQuality));
                var recipe = RecipeOf(host, def.PrefabName);
                Assert.Same(host.Item(def.PrefabName), recipe.m_item.gameObject);
                Assert.Same(workbench, recipe.m_craftingStation);
                // Ingredients must match the definition in order, amount and per-level amount.
                Assert.Equal(def.Recipe.Select(r => (r.Item, r.Amount, r.PerLevel)),
                    recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));
            }
            var leather = host.Data("ArmorLeatherChest").m_shared;
            // The base keeps its own name token, its armour and its drop prefab.
            Assert.Equal(("$item_armorleatherchest", 2f), (leather.m_name, leather.m_armor));
            Assert.Same(host.Item("ArmorLeatherChest"), host.Data("ArmorLeatherChest").m_dropPrefab);
        }

        [Fact]
        public void BaseGroups_FallBackToTheNextName_OrAreSkipped()
        {
            using var host = new Host("[4 - Base Armor]\nSweater Base = ArmorNope, ArmorLeatherChest\nSummer Hat Base = HelmetNope\n");
            // A missing name in the list is logged, and the next name is tried.
            Assert.Contains("Sweater Base: 'ArmorNope' not in this game version, trying next", host.Log);
            Assert.Contains("YD_UglySweaterSnowman built from ArmorLeatherChest", host.Log);
            Assert.Contains("[Warning:Ugly Yule Sweaters] Summer Hat Base: none of [HelmetNope] found, skipping YD_SummerStrawHat", host.Log);
            // When no name in the list exists, the item is skipped entirely: no prefab, no recipe.
            // That leaves 15 items.
            Assert.Null(host.Item("YD_SummerStrawHat"));
            Assert.DoesNotContain(host.World.ObjectDB.m_recipes, r => r.name == "Recipe_YD_SummerStrawHat");
            Assert.Equal(15, host.World.ObjectDB.m_items.Count(i => i.name.StartsWith("YD_")));
        }

        [Fact]
        public void MissingIngredient_IsDroppedFromTheRecipe()
        {
            // Feathers are removed before ObjectDB wakes, so the Santa hat recipe cannot find
            // them.
            using var host = new Host(beforeWake: w => w.ObjectDB.m_items.RemoveAll(i => i.name == "Feathers"));
            Assert.Contains("[Warning:Ugly Yule Sweaters] Recipe ingredient 'Feathers' not found for YD_SantaHat", host.Log);
            // The other ingredients stay, in their order.
            Assert.Equal(new[] { "LeatherScraps", "Raspberry" }, RecipeOf(host, "YD_SantaHat").m_resources.Select(r => r.m_resItem.name));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SetData_IsTheTooltipWhenTimed_OrAClassicSet(bool timed)
        {
            using var host = new Host($"[2 - Set Bonuses]\nTimed Set Bonuses = {timed}\n");
            var coat = host.Data("YD_SantaCoat").m_shared;
            var effect = FestiveItems.SetEffect(FestiveSet.Santa);
            if (timed)
            {
                // With timed bonuses, the game's own set fields are left empty and the bonus is
                // described in the tooltip.
                Assert.Equal(("", 0, null), (coat.m_setName, coat.m_setSize, coat.m_setStatusEffect));
                Assert.EndsWith(SetTimers.Describe(FestiveSet.Santa), coat.m_description);
                Assert.Contains("Full set (Santa's coat + trousers + hat): Sleigh Ready", coat.m_description);
                Assert.Contains("+100 carry weight", coat.m_description);
                Assert.Contains("Night only: put the set on after dark for up to 9 minutes, until dawn. Once per night.", coat.m_description);
                Assert.Contains("Daytime only: lasts 10 minutes", host.Data("YD_SummerStrawHat").m_shared.m_description);
            }
            else
            {
                // Without timed bonuses, the classic three-piece set uses the Santa status effect,
                // and the description carries no timer text.
                Assert.Equal(("YD_SantaSet", 3, (StatusEffect)effect), (coat.m_setName, coat.m_setSize, coat.m_setStatusEffect));
                Assert.Equal("Red velvet, white fur, one heroic belt. Somebody has to deliver the mead.", coat.m_description);
            }
            // The status effects are registered in both modes.
            Assert.Contains(effect, host.World.ObjectDB.m_StatusEffects);
            Assert.Contains(FestiveItems.SetEffect(FestiveSet.Summer), host.World.ObjectDB.m_StatusEffects);
        }

        [Fact]
        public void WakingAgain_OrCopyOtherDB_AddsNothingTwice()
        {
            using var host = new Host();
            var db = host.World.ObjectDB;
            // Runs Awake a second time, then copies the database into itself.
            db.gameObject.SendMessage("Awake");
            db.CopyOtherDB(db);
            Assert.Equal(16, db.m_items.Count(i => i.name.StartsWith("YD_")));
            Assert.Equal(16, db.m_recipes.Count(r => r.name.StartsWith("Recipe_YD_")));
            Assert.Equal(db.m_StatusEffects.Distinct().Count(), db.m_StatusEffects.Count);
            // The item lookup must still find a clone after both calls.
            Assert.NotNull(db.GetItemPrefab("YD_SantaHat"));
        }

        [Fact]
        public void ZNetScene_HoldsTheClonesByStableHash()
        {
            using var host = new Host();
            var named = Traverse.Create(host.World.ZNetScene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (var clone in FestiveItems.Prefabs)
            {
                Assert.Contains(clone, host.World.ZNetScene.m_prefabs);
                // Each clone is reachable both in m_prefabs and by the stable hash of its name.
                Assert.Same(clone, named[clone.name.GetStableHashCode()]);
            }
            Assert.Equal(16, FestiveItems.Prefabs.Count());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HideTunicSkirt_RemovesTheSkinPartsOfATunicBase(bool hide)
        {
            using var host = new Host($"Hide Tunic Skirt = {hide}\n[4 - Base Armor]\nSweater Base = ArmorLeatherChest\n");
            Assert.Equal(hide ? 0 : 1, host.Item("YD_UglySweaterSnowflake").transform.Find("attach_skin").childCount);
            Assert.Equal(hide, host.Log.Contains("YD_UglySweaterSnowflake: removed tunic part 'LeatherSkirt'"));
            // The base leather chest keeps its own skirt part.
            Assert.Equal(1, host.Item("ArmorLeatherChest").transform.Find("attach_skin").childCount);
        }

        [Fact]
        public void LogArmorBases_LogsTheCatalogOnce()
        {
            using var host = new Host("[4 - Base Armor]\nLog Armor Bases = true\n");
            // A second Awake must not log the catalog again.
            host.World.ObjectDB.gameObject.SendMessage("Awake");
            var log = host.Log;
            Assert.Equal(log.IndexOf("==== Armor bases"), log.LastIndexOf("==== Armor bases"));
            Assert.Matches(@"Chest\s+ArmorFenringChest\s+\$item_armorfenringchest\s+3D parts: skin=1 attach=0", log);
            Assert.Matches(@"Helmet\s+HelmetYule\s+\$item_helmetyule\s+3D parts: skin=0 attach=2", log);
            // The catalog section, up to the next log line starting with "[", lists only base
            // armour and no YD_ clones.
            Assert.DoesNotContain("YD_", log.Substring(log.IndexOf("==== Armor bases")).Split("\n[")[0]);
        }
    }
}

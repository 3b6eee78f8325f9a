/*
 * Turns a catalogue of festive armor entries into working items by cloning a vanilla armor prefab
 * found in the running game and reworking the clone's stats, set bonus, materials, icons and worn
 * parts. RegisterInObjectDB and RegisterInZNetScene each call EnsureClones with their own name
 * lookup. A clone is built on the first call that finds a base for it and is rebuilt only if it
 * has been destroyed. EnsureClones picks each base from a comma-separated candidate list and hands
 * it to Configure. Clones, set effects, the player body model and the ObjectDB register method are
 * cached in static fields and shared by every later call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UglyYuleSweaters
{
    /// <summary>
    /// All state here is static and private, and nothing in the class clears it, so each
    /// registration step checks for its own earlier work before adding anything.
    /// </summary>
    internal static class FestiveItems
    {
        /// <summary>
        /// The catalogue, in build and recipe order. BaseGroup must be a key of BaseDefaults,
        /// because EnsureClones indexes that map directly when the plugin has no configured entry
        /// for the group. RecipeSource names the vanilla item whose recipe lends its crafting
        /// station. Req entries are read in AddRecipe as Item, Amount and PerLevel. Pattern None
        /// (the Santa hat and the straw hat) makes Configure stop before any pattern knitting.
        /// ShadeStrength is passed to every KnitTexture and KnitIcon call for the item, and entries
        /// that don't set it keep the FestiveItem default.
        /// </summary>
        internal static readonly List<FestiveItem> All = new List<FestiveItem>
        {
            new FestiveItem { PrefabName = "YD_UglySweaterSnowflake", Set = FestiveSet.UglyYule, BaseGroup = "Sweater Base",
                RecipeSource = "ArmorLeatherChest", DisplayName = "Ugly Sweater (Snowflake)",
                Description = "Knitted by a Dverger grandmother who has clearly never seen real snow. Itchy, warm, and loud.",
                Pattern = FestivePattern.Snowflake, Slot = Slot.Chest, Recipe = new[] { new Req("LeatherScraps", 6, 2), new Req("Raspberry", 8) } },
            new FestiveItem { PrefabName = "YD_UglySweaterTannenbaum", Set = FestiveSet.UglyYule, BaseGroup = "Sweater Base",
                RecipeSource = "ArmorLeatherChest", DisplayName = "Ugly Sweater (Tannenbaum)",
                Description = "Every Greydwarf in the Black Forest is offended by this sweater. Wear it proudly.",
                Pattern = FestivePattern.Tannenbaum, Slot = Slot.Chest, Recipe = new[] { new Req("LeatherScraps", 6, 2), new Req("FirCone", 4), new Req("Raspberry", 2) } },
            new FestiveItem { PrefabName = "YD_UglySweaterCandyCane", Set = FestiveSet.UglyYule, BaseGroup = "Sweater Base",
                RecipeSource = "ArmorLeatherChest", DisplayName = "Ugly Sweater (Candy Cane)",
                Description = "Striped like the treats Odin hangs from the Yggdrasil branches. Do not lick.",
                Pattern = FestivePattern.CandyCane, Slot = Slot.Chest, Recipe = new[] { new Req("LeatherScraps", 6, 2), new Req("Raspberry", 4), new Req("Dandelion", 4) } },
            new FestiveItem { PrefabName = "YD_UglySweaterSnowman", Set = FestiveSet.UglyYule, BaseGroup = "Sweater Base",
                RecipeSource = "ArmorLeatherChest", DisplayName = "Ugly Sweater (Snowman)",
                Description = "A row of jolly snowmen in top hats. Their coal eyes follow you around the longhouse.",
                Pattern = FestivePattern.Snowman, Slot = Slot.Chest, Recipe = new[] { new Req("LeatherScraps", 6, 2), new Req("Dandelion", 4), new Req("Coal", 2) } },
            new FestiveItem { PrefabName = "YD_UglySweaterReindeer", Set = FestiveSet.UglyYule, BaseGroup = "Sweater Base",
                RecipeSource = "ArmorLeatherChest", DisplayName = "Ugly Sweater (Reindeer)",
                Description = "A herd of leaping reindeer, knitted from the very deer you hunted. The irony is festive.",
                Pattern = FestivePattern.Reindeer, Slot = Slot.Chest, Recipe = new[] { new Req("LeatherScraps", 6, 2), new Req("DeerHide", 2), new Req("Raspberry", 4) } },
            new FestiveItem { PrefabName = "YD_FestivePantsCandyCane", Set = FestiveSet.UglyYule, BaseGroup = "Festive Pants Base",
                RecipeSource = "ArmorLeatherLegs", DisplayName = "Candy Cane Leggings",
                Description = "Red and white from hip to heel. The trolls will see you coming.",
                Pattern = FestivePattern.CandyCane, Slot = Slot.Legs, Recipe = new[] { new Req("LeatherScraps", 6, 2), new Req("Raspberry", 4), new Req("Dandelion", 4) } },
            new FestiveItem { PrefabName = "YD_FestivePantsTartan", Set = FestiveSet.UglyYule, BaseGroup = "Festive Pants Base",
                RecipeSource = "ArmorLeatherLegs", DisplayName = "Yule Tartan Trousers",
                Description = "Holiday plaid, as worn by every uncle at every Yule feast since the dawn of Midgard.",
                Pattern = FestivePattern.Tartan, Slot = Slot.Legs, Recipe = new[] { new Req("DeerHide", 3, 1), new Req("Raspberry", 4), new Req("FirCone", 2) } },
            new FestiveItem { PrefabName = "YD_KnittedYuleHat", Set = FestiveSet.UglyYule, BaseGroup = "Yule Hat Base",
                RecipeSource = "HelmetLeather", DisplayName = "Knitted Yule Hat",
                Description = "Craftable all year round, Midwinter be damned. Completes the ugly sweater set.",
                Pattern = FestivePattern.Snowflake, Slot = Slot.Head, Recipe = new[] { new Req("LeatherScraps", 4, 1), new Req("Raspberry", 4), new Req("Dandelion", 2) } },

            new FestiveItem { PrefabName = "YD_SantaCoat", Set = FestiveSet.Santa, BaseGroup = "Santa Coat Base",
                RecipeSource = "ArmorLeatherChest", DisplayName = "Santa's Coat",
                Description = "Red velvet, white fur, one heroic belt. Somebody has to deliver the mead.",
                Pattern = FestivePattern.SantaCoat, Slot = Slot.Chest, Recipe = new[] { new Req("LeatherScraps", 6, 2), new Req("Raspberry", 8), new Req("DeerHide", 2) } },
            new FestiveItem { PrefabName = "YD_SantaTrousers", Set = FestiveSet.Santa, BaseGroup = "Santa Trousers Base",
                RecipeSource = "ArmorLeatherLegs", DisplayName = "Santa's Trousers",
                Description = "Roomy in the middle. For the Yule feast that comes after.",
                Pattern = FestivePattern.SantaTrousers, Slot = Slot.Legs, Recipe = new[] { new Req("LeatherScraps", 6, 2), new Req("Raspberry", 6), new Req("DeerHide", 1) } },
            new FestiveItem { PrefabName = "YD_SantaHat", Set = FestiveSet.Santa, BaseGroup = "Yule Hat Base",
                RecipeSource = "HelmetLeather", DisplayName = "Santa's Hat",
                Description = "The genuine Yule hat, available all year. Pom-pom included.",
                Pattern = FestivePattern.None, Slot = Slot.Head, Recipe = new[] { new Req("LeatherScraps", 2, 1), new Req("Raspberry", 4), new Req("Feathers", 2) } },

            new FestiveItem { PrefabName = "YD_SummerShirtBondiSanta", Set = FestiveSet.Summer, BaseGroup = "Summer Shirt Base",
                RecipeSource = "ArmorLeatherChest", DisplayName = "Bondi Santa Shirt",
                Description = "Christmas lunch is prawns on the barbie and a swim at the beach. Dress accordingly.",
                Pattern = FestivePattern.BondiSanta, Slot = Slot.Chest, IsSummer = true, ShadeStrength = 0.35f,
                Recipe = new[] { new Req("LeatherScraps", 4, 1), new Req("Raspberry", 4), new Req("Dandelion", 4) } },
            new FestiveItem { PrefabName = "YD_SummerShirtKoala", Set = FestiveSet.Summer, BaseGroup = "Summer Shirt Base",
                RecipeSource = "ArmorLeatherChest", DisplayName = "Christmas Koala Shirt",
                Description = "A koala in a Santa hat. He's been up the gum tree waiting for Santa since November.",
                Pattern = FestivePattern.Koala, Slot = Slot.Chest, IsSummer = true, ShadeStrength = 0.35f,
                Recipe = new[] { new Req("LeatherScraps", 4, 1), new Req("Blueberries", 6), new Req("Dandelion", 2) } },
            new FestiveItem { PrefabName = "YD_SummerBoardiesBondiSanta", Set = FestiveSet.Summer, BaseGroup = "Boardies Base",
                RecipeSource = "ArmorLeatherLegs", DisplayName = "Bondi Santa Boardies",
                Description = "Kangaroos in Santa hats from waist to knee. Matches the shirt, as all good Christmas lunches should.",
                Pattern = FestivePattern.BondiSanta, Slot = Slot.Legs, IsSummer = true, ShadeStrength = 0.35f,
                Recipe = new[] { new Req("LeatherScraps", 4, 1), new Req("Raspberry", 4), new Req("Dandelion", 2) } },
            new FestiveItem { PrefabName = "YD_SummerBoardiesKoala", Set = FestiveSet.Summer, BaseGroup = "Boardies Base",
                RecipeSource = "ArmorLeatherLegs", DisplayName = "Gum Leaf Boardies",
                Description = "Gum leaves from waist to knee. Matches the Christmas Koala Shirt, and smells faintly of eucalyptus.",
                Pattern = FestivePattern.Koala, Slot = Slot.Legs, IsSummer = true, ShadeStrength = 0.35f,
                Recipe = new[] { new Req("LeatherScraps", 4, 1), new Req("Blueberries", 6) } },
            new FestiveItem { PrefabName = "YD_SummerStrawHat", Set = FestiveSet.Summer, BaseGroup = "Summer Hat Base",
                RecipeSource = "HelmetLeather", DisplayName = "Sunburnt Santa's Straw Hat",
                Description = "Slip, slop, slap. Santa does his rounds at dawn down south, before the heat kicks in.",
                Pattern = FestivePattern.None, Slot = Slot.Head, IsSummer = true,
                Recipe = new[] { new Req("Wood", 4, 1), new Req("Dandelion", 4), new Req("Raspberry", 2) } },
        };

        // First entry whose prefab exists in the running game is used.
        internal static readonly Dictionary<string, string> BaseDefaults = new Dictionary<string, string>
        {
            { "Sweater Base", "ArmorPaddedCuirass, ArmorTunic1, ArmorLoxChest, ArmorLeatherChest" },
            { "Festive Pants Base", "ArmorWolfLegs, ArmorLoxLegs, ArmorLeatherLegs" },
            { "Yule Hat Base", "HelmetYule" },
            { "Santa Coat Base", "ArmorFenringChest, ArmorLoxChest, ArmorLeatherChest" },
            { "Santa Trousers Base", "ArmorWolfLegs, ArmorLoxLegs, ArmorLeatherLegs" },
            { "Summer Shirt Base", "ArmorTunic1, ArmorRagsChest" },
            { "Boardies Base", "ArmorWolfLegs, ArmorRagsLegs" },
            { "Summer Hat Base", "HelmetStrawHat" },
        };

        // Bases whose extra cloth parts under "attach_skin" are removed from chest items (HideTunicSkirt).
        private static readonly HashSet<string> FlatTunics = new HashSet<string>
            { "ArmorLeatherChest", "ArmorRagsChest" };

        // Body material channels that may carry the pattern (which channels exist varies by shader)
        private static readonly string[] BodyTexProps = { "_ChestTex", "_LegsTex", "_MainTex" };

        // ── Prefabs ─────────────────────────────────────
        private static GameObject _holder;

        /// <summary>
        /// Parent of every clone. The null check also catches a holder that Unity has destroyed,
        /// and builds a new one.
        /// </summary>
        private static GameObject Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("TelmeRa_UglyYuleSweaters_Prefabs");
                    // The holder is deactivated before any child is added, so instantiated clones
                    // are inactive in the hierarchy and their components don't start up while they
                    // are stored here.
                    _holder.SetActive(false);
                    // Keeps the holder and every clone under it alive across scene loads, so the
                    // cached clones stay valid for later registrations.
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                return _holder;
            }
        }

        /// <summary>
        /// Maps PrefabName to its built clone. An entry can hold a destroyed object, which Unity
        /// compares equal to null, so readers test for that case and EnsureClones rebuilds such
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Clones = new Dictionary<string, GameObject>();
        /// <summary>
        /// Lazily yields live clones in catalogue order, skipping entries that never got a base and
        /// clones that were destroyed. Each enumeration reads Clones as it is at that moment.
        /// </summary>
        internal static IEnumerable<GameObject> Prefabs
        {
            get { foreach (var def in All) if (Clones.TryGetValue(def.PrefabName, out var p) && p != null) yield return p; }
        }

        // ── Set bonus status effects ────────────────────
        private static readonly Dictionary<FestiveSet, SE_Stats> SetEffects = new Dictionary<FestiveSet, SE_Stats>();

        /// <summary>
        /// Set identifier shared by every piece of a set, taken from the enum member name. For
        /// example, FestiveSet.Santa gives "YD_SantaSet".
        /// </summary>
        internal static string SetName(FestiveSet set) => "YD_" + set + "Set";

        /// <summary>
        /// Builds a set's status effect on first request and caches it, so the items and ObjectDB
        /// hold the same instance. A cached effect that Unity destroyed reads as null and is built
        /// again.
        /// </summary>
        internal static SE_Stats SetEffect(FestiveSet set)
        {
            if (SetEffects.TryGetValue(set, out var se) && se != null) return se;
            se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SetEffect_YD_" + set;
            se.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair
                {
                    // Summer resists Fire. Every other set, including any set not named below,
                    // resists Frost.
                    m_type = set == FestiveSet.Summer ? HitData.DamageType.Fire : HitData.DamageType.Frost,
                    m_modifier = HitData.DamageModifier.Resistant
                }
            };
            if (set == FestiveSet.Summer)
            {
                se.m_name = "Slip, Slop, Slap"; se.m_tooltip = "Shirt, boardies and straw hat on, sunscreen slapped on. Resistant to Fire.";
            }
            else if (set == FestiveSet.Santa)
            {
                // The carry bonus is read from config only when the effect is first built, so
                // later config changes don't reach the cached effect.
                se.m_name = "Sleigh Ready"; se.m_addMaxCarryWeight = Plugin.SantaCarryBonus.Value;
                se.m_tooltip = $"Full Santa suit. Resistant to Frost (no Freezing) and +{Plugin.SantaCarryBonus.Value} carry weight for the sack of presents.";
            }
            else { se.m_name = "Holiday Cheer"; se.m_tooltip = "Fully bundled up in Yule knitwear. Resistant to Frost: no Freezing in the Mountains."; }
            // The effect is cached before returning, so a second call gives back this same object.
            // Configure depends on that when it assigns the set icon through repeated SetEffect
            // calls.
            SetEffects[set] = se;
            return se;
        }

        // ─────────────────────────────────────────────────────────────
        //  Build: syncs world prefabs and stamps out the festive items
        // ─────────────────────────────────────────────────────────────
        internal static void EnsureClones(Func<string, GameObject> findSource)
        {
            // Set only when this call built at least one clone, so the texture cache release and
            // the timing log only follow real work.
            bool any = false;
            var stamp = DateTime.Now;
            foreach (var def in All)
            {
                // A clone destroyed since an earlier sync is rebuilt.
                if (Clones.TryGetValue(def.PrefabName, out var existing) && existing != null)
                    continue;
                // A configured entry for the group overrides BaseDefaults. The value is a comma
                // list tried left to right. For example, with "ArmorWolfLegs, ArmorLoxLegs,
                // ArmorLeatherLegs", if the lookup misses ArmorWolfLegs but finds ArmorLoxLegs,
                // the lox legs become the base. A group missing from both maps makes the indexer
                // throw.
                string candidates = Plugin.Bases.TryGetValue(def.BaseGroup, out var entry) ? entry.Value : BaseDefaults[def.BaseGroup];
                GameObject source = null;
                foreach (var part in candidates.Split(','))
                {
                    string name = part.Trim();
                    // Trimming plus this skip lets blank pieces such as "A, , B" or a trailing
                    // comma pass through harmlessly.
                    if (name.Length == 0) continue;
                    // The lookup depends on the caller: RegisterInObjectDB passes an ObjectDB item
                    // lookup, and RegisterInZNetScene passes a search of the scene's prefab list.
                    source = findSource(name);
                    if (source != null) break;
                    Plugin.Log.LogInfo($"{def.BaseGroup}: '{name}' not in this game version, trying next");
                }
                // With no base, the entry gets no Clones record. Prefabs then skips it and
                // AddRecipe returns early, and every later call tries the candidates again.
                if (source == null)
                {
                    Plugin.Log.LogWarning($"{def.BaseGroup}: none of [{candidates}] found, skipping {def.PrefabName}");
                    continue;
                }
                Plugin.Log.LogInfo($"{def.PrefabName} built from {source.name}");

                // Instantiating under the inactive holder keeps the clone inactive from the start.
                var clone = UnityEngine.Object.Instantiate(source, Holder.transform);
                clone.name = def.PrefabName;
                // A Configure failure is only logged. The clone is still stored and counted, so it
                // is registered with whatever setup finished and isn't rebuilt on later calls.
                try { Configure(clone, def, source.name, findSource); }
                catch (Exception e) { Plugin.Log.LogError($"Failed to set up {def.PrefabName}: {e}"); }
                Clones[def.PrefabName] = clone;
                any = true;
            }
            if (any)
            {
                // Called once per batch, after every Configure in this call has finished using
                // FestiveTextures.
                FestiveTextures.ReleaseAtlasCache();
                Plugin.Log.LogInfo($"Festive armor knitted in {(DateTime.Now - stamp).TotalSeconds:F1} s.");
            }
        }

        /// <summary>
        /// Reworks a fresh clone in a fixed order: stats, set bonus and tunic removal, then (only
        /// when FestiveTextures can render) the body paint source, the knitted body paint, icons,
        /// hidden parts, mesh materials and sleeves. Each material step reads what the earlier ones
        /// left in shared.m_armorMaterial. A base without an ItemDrop throws on the first lines,
        /// and EnsureClones logs that error.
        /// </summary>
        private static void Configure(GameObject clone, FestiveItem def, string baseName, Func<string, GameObject> findSource)
        {
            var drop = clone.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;

            // Points the item's drop prefab at the clone itself, so dropped copies are the festive
            // item and not the base.
            drop.m_itemData.m_dropPrefab = clone;

            shared.m_name = def.DisplayName;
            shared.m_description = def.Description;
            shared.m_maxQuality = Plugin.MaxUpgradeLevel.Value;
            shared.m_armorPerLevel = Plugin.ArmorPerUpgrade.Value;
            // Any slot other than Chest or Legs takes the hat armor value.
            shared.m_armor = def.Slot == Slot.Chest ? Plugin.ChestArmor.Value
                           : def.Slot == Slot.Legs ? Plugin.LegsArmor.Value
                           : Plugin.HatArmor.Value;

            // These resets wipe set membership, effects, movement penalty and resistances
            // inherited from the base, so the item starts neutral before any festive set is
            // applied.
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_movementModifier = 0f;
            shared.m_damageModifiers = new List<HitData.DamageModPair>();

            // Whole-set bonuses: timed ones are described on the item (see SetTimers),
            // otherwise a classic three-piece set effect.
            if (def.Set != FestiveSet.None && Plugin.FullSetBonuses.Value)
            {
                // In timed mode the item only gains a description line, and no set name or set
                // effect is attached here.
                if (Plugin.TimedSetBonuses.Value)
                    shared.m_description = def.Description + SetTimers.Describe(def.Set);
                else
                {
                    shared.m_setName = SetName(def.Set);
                    // Every piece of a set shares one set name, so any three pieces of the same
                    // set worn together meet this size, for example any sweater with the candy
                    // cane leggings and the knitted hat.
                    shared.m_setSize = 3;
                    shared.m_setStatusEffect = SetEffect(def.Set);
                }
            }

            // Only chest items on a base listed in FlatTunics lose their attach_skin children.
            if (def.Slot == Slot.Chest && Plugin.HideTunicSkirt.Value && FlatTunics.Contains(baseName))
            {
                var skin = clone.transform.Find("attach_skin");
                if (skin != null)
                    for (int i = skin.childCount - 1; i >= 0; i--)
                    {
                        var go = skin.GetChild(i).gameObject;
                        Plugin.Log.LogInfo($"{def.PrefabName}: removed tunic part '{go.name}'");
                        UnityEngine.Object.DestroyImmediate(go);
                    }
            }

            // Without rendering support the item keeps the base's look. Stats and set bonus are
            // already in place.
            if (!FestiveTextures.CanRender)
                return;

            if (def.Pattern == FestivePattern.None)
            {
                // Santa hat alone: recolour the vanilla part to velvet red.
                if (def.Set == FestiveSet.Santa) MatchSantaRed(clone, shared);
                // Patternless set pieces lend their first icon to the set effect, but only if the
                // effect has none yet. For the Santa hat this runs after MatchSantaRed, so the set
                // shows the red icon.
                if (def.Set != FestiveSet.None && shared.m_icons != null && shared.m_icons.Length > 0 && SetEffect(def.Set).m_icon == null)
                    SetEffect(def.Set).m_icon = shared.m_icons[0];
                return;
            }

            // The body paint channel for the slot. Head items get null and follow the head branch
            // below.
            string providerProp = def.Slot == Slot.Chest ? "_ChestTex" : def.Slot == Slot.Legs ? "_LegsTex" : null;

            // Summer shirts and boardies take the rags body paint when it carries the slot's channel.
            if (def.IsSummer && def.Slot != Slot.Head)
            {
                // Rags paint replaces the base paint only when it has the slot's channel,
                // otherwise the base paint stays.
                var ragsSource = findSource(def.Slot == Slot.Chest ? "ArmorRagsChest" : "ArmorRagsLegs");
                var rags = ragsSource != null ? ragsSource.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial : null;
                if (rags != null && rags.HasProperty(providerProp)) shared.m_armorMaterial = rags;
            }
            // The sweater wears the leather chest body paint for its knitted sleeves.
            bool knitSleeves = def.Set == FestiveSet.UglyYule && def.Slot == Slot.Chest && Plugin.SweaterSleeves.Value;
            // Leather paint replaces the base paint only if it carries _ChestTex. The flag still
            // shapes wrapping below even when this swap doesn't happen.
            if (knitSleeves)
            {
                var leatherSource = findSource("ArmorLeatherChest");
                var leather = leatherSource != null ? leatherSource.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial : null;
                if (leather != null && leather.HasProperty("_ChestTex"))
                {
                    shared.m_armorMaterial = leather;
                    Plugin.Log.LogInfo($"{def.PrefabName}: knitted sleeves from ArmorLeatherChest body paint");
                }
            }

            // Bases without the slot's body paint channel take the leather piece's paint instead.
            if (providerProp != null)
            {
                // This check also catches the rags or leather paint chosen above. If the leather
                // donor lacks the channel too, the item ends with no body paint, and the body
                // knitting step is skipped.
                if (shared.m_armorMaterial == null || !shared.m_armorMaterial.HasProperty(providerProp))
                {
                    string fallback = def.Slot == Slot.Chest ? "ArmorLeatherChest" : "ArmorLeatherLegs";
                    var donorSource = findSource(fallback);
                    var donor = donorSource != null ? donorSource.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial : null;
                    if (shared.m_armorMaterial != null)
                        Plugin.Log.LogInfo($"{def.PrefabName}: base '{baseName}' has no {providerProp} body paint, using {fallback}'s");
                    shared.m_armorMaterial = donor != null && donor.HasProperty(providerProp) ? donor : null;
                }
            }
            else if (shared.m_armorMaterial != null && !shared.m_armorMaterial.HasProperty("_ChestTex"))
                shared.m_armorMaterial = null;

            // Boardies on bases other than the rags: no leg body paint, bare shins under the shorts.
            if (def.IsSummer && def.Slot == Slot.Legs && baseName != "ArmorRagsLegs")
            {
                // This overrides every earlier choice, so these boardies never knit body paint.
                shared.m_armorMaterial = null;
                Plugin.Log.LogInfo($"{def.PrefabName}: no leg body paint, bare shins under the shorts");
            }

            // Body: the item's own paint copy gets the pattern knitted in.
            if (shared.m_armorMaterial != null)
            {
                // The copy leaves the vanilla base's shared material, which other items still use,
                // untouched.
                var toned = new Material(shared.m_armorMaterial) { name = $"{def.PrefabName}_armor" };
                // KillGlow clears emission on the copy only.
                if (Plugin.KillGlow.Value) RemoveGlow(toned);
                foreach (var prop in BodyTexProps)
                {
                    // Only channels that exist on this shader and hold a texture are knitted. For
                    // example, a shader with _MainTex alone gets just that one layer replaced.
                    if (!toned.HasProperty(prop)) continue;
                    var tex = toned.GetTexture(prop);
                    if (tex == null) continue;
                    bool santaCoat = def.Pattern == FestivePattern.SantaCoat;
                    // Only the chest channel of Santa's coat or of a sleeved sweater is forced
                    // onto the body model.
                    bool coatWrap = prop == "_ChestTex" && (santaCoat || knitSleeves);
                    // Santa's coat and the sleeved sweater wrap their chest paint to the body model;
                    // WrapPatterns does the same for all chest and leg paint.
                    var wrapModel = coatWrap || (Plugin.WrapPatterns.Value && (prop == "_ChestTex" || prop == "_LegsTex")) ? BodyModel() : null;
                    // Santa's coat chest gives FurCoat and a sleeved sweater chest gives Sweater.
                    // Every other channel, including chest and leg paint wrapped by WrapPatterns,
                    // gives Plain.
                    var wrap = coatWrap ? (knitSleeves ? Garment.Sweater : Garment.FurCoat) : Garment.Plain;
                    toned.SetTexture(prop, FestiveTextures.KnitTexture(tex, def.Pattern, 280, def.ShadeStrength, wrapModel, wrap,
                        $"{def.PrefabName} body", false, false, true));
                }
                // From here on shared.m_armorMaterial is the knitted copy, which AddKnitSleeves
                // later reads.
                shared.m_armorMaterial = toned;
            }

            // Icons get the pattern knitted in too.
            if (shared.m_icons != null)
                for (int i = 0; i < shared.m_icons.Length; i++)
                {
                    // Boardies icons take the motif at a smaller scale.
                    float scale = def.IsSummer && def.Slot == Slot.Legs ? 0.55f : 1f;
                    // A failed icon keeps its vanilla image, and the remaining icons are still
                    // tried.
                    try { shared.m_icons[i] = FestiveTextures.KnitIcon(shared.m_icons[i], def.Pattern, def.ShadeStrength, scale); }
                    catch (Exception e) { Plugin.Log.LogWarning($"Icon recolour failed for {def.PrefabName}, keeping vanilla icon: {e.Message}"); }
                }
            // A patterned head piece lends its knitted icon to its set's effect if the effect has
            // none yet. In this catalogue that is the Knitted Yule Hat.
            if (def.Slot == Slot.Head && def.Set != FestiveSet.None && shared.m_icons != null && shared.m_icons.Length > 0 && SetEffect(def.Set).m_icon == null)
                SetEffect(def.Set).m_icon = shared.m_icons[0];

            // Hide the configured parts of the base garment (HideParts).
            var hide = Plugin.HideParts.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var worn = new List<string>();
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers sitting directly under the root are never listed or hidden. Only
                // deeper parts count as worn.
                if (r.transform.parent == clone.transform) continue;  // worn parts only
                worn.Add(r.name);
                foreach (var key in hide)
                {
                    string k = key.Trim();
                    // Keys match as case-insensitive substrings. For example, a HideParts value of
                    // "belt, cape" disables any worn renderer whose name contains "Belt" or
                    // "cape".
                    if (k.Length > 0 && r.name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The part is disabled, not destroyed, so it still appears in the material
                        // loop below.
                        r.enabled = false;
                        Plugin.Log.LogInfo($"{def.PrefabName}: hid part '{r.name}'");
                        break;
                    }
                }
            }
            if (worn.Count > 0) Plugin.Log.LogInfo($"{def.PrefabName} ({baseName}) worn parts: {string.Join(", ", worn)}");

            // Maps each source material to its patterned copy, or to null when it has no body
            // channel with a texture. Renderers that share a source then share one copy, and the
            // same source is checked only once.
            var matCache = new Dictionary<Material, Material>();
            // Skinned renderers first.
            var renderers = new List<Renderer>(clone.GetComponentsInChildren<Renderer>(true));
            // Skinned renderers come first because the first renderer to meet a source material
            // decides its cached copy. A skinned one can create the wrapped version that
            // non-skinned renderers then reuse.
            renderers.Sort((a, b) => (b is SkinnedMeshRenderer ? 1 : 0) - (a is SkinnedMeshRenderer ? 1 : 0));
            bool santa = def.Pattern == FestivePattern.SantaCoat || def.Pattern == FestivePattern.SantaTrousers;
            bool crop = def.Set == FestiveSet.UglyYule && def.Slot == Slot.Chest && Plugin.CropSweaters.Value;
            // Summer chest or leg pieces on a base other than the flat tunics or the rags legs.
            bool southern = def.IsSummer && def.Slot != Slot.Head && !FlatTunics.Contains(baseName) && baseName != "ArmorRagsLegs";
            foreach (var r in renderers)
            {
                // Diagnostic for Santa's pieces: every material slot, its shader and whether it carries a "_MainTex".
                if (santa)
                {
                    var slots = new List<string>();
                    foreach (var m in r.sharedMaterials)
                        if (m != null) slots.Add($"{m.name} [{m.shader?.name}] main={m.HasProperty("_MainTex")}");
                    Plugin.Log.LogInfo($"{def.PrefabName}: renderer '{r.name}' ({r.GetType().Name}) materials: {string.Join("; ", slots)}");
                }

                // Unity returns a copy of the material array, so the edits only take effect when
                // the array is assigned back below.
                var materials = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var src = materials[i];
                    if (src == null) continue;
                    // Copies are keyed per source material; the cache is per item.
                    if (!matCache.TryGetValue(src, out var m))
                    {
                        m = null;
                        foreach (var prop in BodyTexProps)
                        {
                            if (!src.HasProperty(prop) || src.GetTexture(prop) == null) continue;
                            // The copy is made on the first channel that holds a texture. Later
                            // channels write into that same copy.
                            if (m == null) m = new Material(src) { name = $"YD_UglyYule_{def.Pattern}_mesh" };
                            // Only a SkinnedMeshRenderer can be wrapped to the body model. For any
                            // other renderer regionMesh is null and the pattern is knitted flat.
                            var regionMesh = santa || crop || southern || Plugin.WrapPatterns.Value
                                ? r as SkinnedMeshRenderer : null;  // wrap to the body model
                            // The flags are checked in order: crop, then southern, then Santa. For
                            // example, a UglyYule sweater with CropSweaters on gets Crop even if
                            // WrapPatterns is also on, and an unflagged item gets Plain.
                            var garment = crop ? Garment.Crop
                                        : southern ? (def.Slot == Slot.Legs ? Garment.BeachLegs : Garment.BeachTorso)
                                        : santa ? (def.Slot == Slot.Legs ? Garment.SantaLegs : Garment.SantaBelt) : Garment.Plain;
                            m.SetTexture(prop, FestiveTextures.KnitTexture(src.GetTexture(prop), def.Pattern, 110, def.ShadeStrength, regionMesh, garment,
                                def.PrefabName, false, false, true));
                            // A _Cutoff of 0.01 or less is raised to 0.5, so a cut-out shader
                            // discards pixels below half alpha. cutAlpha only feeds the log.
                            if ((crop || southern) && regionMesh != null)
                            {
                                bool cutAlpha = m.HasProperty("_Cutoff") || m.IsKeywordEnabled("_ALPHATEST_ON");
                                if (m.HasProperty("_Cutoff") && m.GetFloat("_Cutoff") <= 0.01f) m.SetFloat("_Cutoff", 0.5f);
                                Plugin.Log.LogInfo($"{def.PrefabName}: material '{src.name}' shader '{src.shader?.name}' alpha cut-out={cutAlpha}");
                            }
                        }
                        // The glow is stripped once per cached copy, not once per slot that uses
                        // it.
                        if (m != null && Plugin.KillGlow.Value) RemoveGlow(m);
                        matCache[src] = m;
                    }
                    // Slots whose source had no body channel keep the vanilla material.
                    if (m != null) { materials[i] = m; changed = true; }
                }
                // Renderers with nothing replaced skip the write back.
                if (changed) r.sharedMaterials = materials;
            }

            // Ugly sweater: knitted puffy sleeves on the body mesh, wearing the item's knitted chest paint.
            if (def.Set == FestiveSet.UglyYule && def.Slot == Slot.Chest && Plugin.SweaterSleeves.Value && Plugin.SleevePuffMm.Value > 0)
                AddKnitSleeves(clone, def, shared.m_armorMaterial);
        }

        // Blanks every texture slot but one, so only the pattern layer is sampled.
        private static void ClearOtherTextures(Material m, string keep)
        {
            // Only texture-type properties are walked. Slots already empty, and the kept slot, are
            // left alone.
            var shader = m.shader;
            if (shader == null) return;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                string p = shader.GetPropertyName(i);
                if (p == keep || m.GetTexture(p) == null) continue;
                m.SetTexture(p, null);
            }
        }

        // Southern Cross shell: a torso shell mesh around the body model wearing a knitted copy
        // of the given body paint.
        private static void AddCrossShell(GameObject clone, FestiveItem def, Texture bodySrc)
        {
            // Without the player body model no shell can be cut, so the item stays unchanged.
            var body = BodyModel();
            if (body == null) return;
            Material shirt = null;
            foreach (var r in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_MainTex")) { shirt = r.sharedMaterial; break; }
            if (shirt == null) { Plugin.Log.LogWarning($"{def.PrefabName}: no shirt material for the Southern Cross shell"); return; }

            var mesh = MeshRegions.TorsoShell(body, 0.006f, def.PrefabName);
            if (mesh == null) return;
            // attach_skin is created when missing, so the shell is always parented under that
            // node.
            var attach = clone.transform.Find("attach_skin");
            if (attach == null)
            {
                attach = new GameObject("attach_skin").transform;
                attach.SetParent(clone.transform, false);
            }

            var go = new GameObject("YD_SouthernCrossShell");
            go.transform.SetParent(attach, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            // Sharing the body model's bones and root makes the shell deform with the player
            // skeleton.
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            // Bounds are updated even when the renderer is offscreen, so the shell isn't culled.
            smr.updateWhenOffscreen = true;
            var m = new Material(shirt) { name = "YD_UglyYule_SouthernCross_shell" };
            var tex = FestiveTextures.KnitTexture(bodySrc, def.Pattern, 280, def.ShadeStrength, smr, Garment.Plain, $"{def.PrefabName} shell", true, false, true);
            m.SetTexture("_MainTex", tex);
            // With every other map blanked, the shell shows only the knitted layer. A white tint
            // and a 0.5 cutoff then let that layer's alpha cut the shape.
            ClearOtherTextures(m, "_MainTex");  // one pattern layer only, other maps blanked
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.5f);
            if (Plugin.KillGlow.Value) RemoveGlow(m);
            smr.sharedMaterial = m;
            Plugin.Log.LogInfo($"{def.PrefabName}: Southern Cross drawn on a torso shell (shader '{m.shader?.name}')");
        }

        // Knitted puffy sleeves: a sleeve mesh cut from the body model, drawn with the body
        // material carrying the item's chest paint channels.
        private static void AddKnitSleeves(GameObject clone, FestiveItem def, Material armorMat)
        {
            var body = BodyModel();
            // Needs the body model and a chest paint channel on the item's material, and returns
            // quietly otherwise.
            if (body == null || armorMat == null || !armorMat.HasProperty("_ChestTex")) return;
            var mesh = MeshRegions.PuffySleeves(body, Plugin.SleevePuffMm.Value, def.PrefabName);
            var src = body.sharedMaterial;
            if (mesh == null || src == null) return;
            // The sleeves use a copy of the body's own material, so the player body's material
            // stays untouched.
            var m = new Material(src) { name = $"YD_UglyYule_{def.Pattern}_sleeves" };
            int copied = 0;
            foreach (var p in new[] { "_ChestTex", "_ChestBumpMap", "_ChestMetal" })
                if (m.HasProperty(p) && armorMat.HasProperty(p)) { m.SetTexture(p, armorMat.GetTexture(p)); copied++; }
            // With no channel copied, the sleeves would show plain body paint, so they are
            // skipped.
            if (copied == 0)
            {
                Plugin.Log.LogWarning($"{def.PrefabName}: body shader '{src.shader?.name}' has no _ChestTex, sleeves skipped");
                return;
            }

            var attach = clone.transform.Find("attach_skin");
            if (attach == null)
            {
                attach = new GameObject("attach_skin").transform;
                attach.SetParent(clone.transform, false);
            }
            var go = new GameObject("YD_KnitSleeves");
            go.transform.SetParent(attach, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.sharedMaterial = m;
            // The body model's bones make the sleeves move with the player's arms.
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            smr.updateWhenOffscreen = true;
            Plugin.Log.LogInfo($"{def.PrefabName}: added knitted sleeves ({Plugin.SleevePuffMm.Value} mm bulk, shader '{src.shader?.name}')");
        }

        // Recolours a vanilla renderer's leather red to Santa's velvet, in place.
        private static void MatchSantaRed(GameObject clone, ItemDrop.ItemData.SharedData shared)
        {
            // One red copy per source material is shared by every renderer that uses it.
            var cache = new Dictionary<Material, Material>();
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var src = mats[i];
                    if (src == null) continue;
                    if (!cache.TryGetValue(src, out var m))
                    {
                        m = new Material(src) { name = src.name + "_SantaRed" };
                        var tint = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                        // A tint counts as red when red exceeds 0.15 and is more than 1.5 times
                        // both green and blue. For example, (0.6, 0.2, 0.2) passes and gets the
                        // velvet colour. White (1, 1, 1) fails and has its main texture recoloured
                        // instead.
                        if (tint.r > 0.15f && tint.r > tint.g * 1.5f && tint.r > tint.b * 1.5f)
                            m.SetColor("_Color", FestivePatterns.Velvet);
                        else if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null)
                            m.SetTexture("_MainTex", FestiveTextures.RecolorTexture(m.GetTexture("_MainTex"), FestivePatterns.Velvet, "YD_UglyYule_SantaHat"));
                        // Emission is stripped here whatever KillGlow says.
                        RemoveGlow(m);
                        cache[src] = m;
                    }
                    // Every non-null slot gets a copy, including materials that were neither red
                    // nor textured.
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
            if (shared.m_icons != null)
                for (int i = 0; i < shared.m_icons.Length; i++)
                    try { shared.m_icons[i] = FestiveTextures.RecolorIcon(shared.m_icons[i], FestivePatterns.Velvet); }
                    catch (Exception e) { Plugin.Log.LogWarning($"Santa hat icon recolour failed: {e.Message}"); }
            Plugin.Log.LogInfo($"YD_SantaHat: recoloured to Santa velvet red");
        }

        // The player body mesh, found once.
        private static SkinnedMeshRenderer _bodyModel;

        private static SkinnedMeshRenderer BodyModel()
        {
            // Only a successful lookup is cached. A miss repeats the search and the warning on
            // every call.
            if (_bodyModel != null) return _bodyModel;
            // This search also reaches inactive objects and loaded prefab assets, so it can
            // succeed before a player is spawned.
            foreach (var eq in Resources.FindObjectsOfTypeAll<VisEquipment>())
            {
                if (eq == null) continue;
                if (eq.GetComponent<Player>() == null) continue;
                // m_bodyModel isn't public, so it is read through Traverse. Entries without a mesh
                // are skipped.
                var model = Traverse.Create(eq).Field("m_bodyModel").GetValue<SkinnedMeshRenderer>();
                if (model == null || model.sharedMesh == null) continue;
                _bodyModel = model;
                    Plugin.Log.LogInfo($"Body model for Santa's belt: '{model.sharedMesh.name}' on '{eq.name}'");
                break;
            }
            if (_bodyModel == null) Plugin.Log.LogWarning("Couldn't find the player body model; Santa's belt on the chest is skipped");
            return _bodyModel;
        }

        // Strips emission from a material.
        private static void RemoveGlow(Material m)
        {
            // Disabling the keyword, zeroing colour and map, and flagging emissive as black
            // together stop both direct glow and its contribution to global illumination.
            m.DisableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        }

        // ─────────────────────────────────────────────────────────────
        //  Registration
        // ─────────────────────────────────────────────────────────────
        internal static void RegisterInObjectDB(ObjectDB db)
        {
            // An empty item list means there is nothing to look up bases in yet, so the call waits
            // for a later one.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            if (Plugin.LogArmorBases.Value) DumpArmorBases(db);
            // Bases are resolved by item prefab name through ObjectDB.
            EnsureClones(name => db.GetItemPrefab(name));

            bool added = false;
            foreach (var prefab in Prefabs)
            {
                // The Contains check lets repeated calls run without adding duplicate items.
                if (!db.m_items.Contains(prefab))
                {
                    db.m_items.Add(prefab);
                    added = true;
                }
            }
            // All three set effects are registered whenever full-set bonuses are on, including in
            // timed mode, where no item points at them.
            if (Plugin.FullSetBonuses.Value && db.m_StatusEffects != null)
                foreach (var set in new[] { FestiveSet.UglyYule, FestiveSet.Santa, FestiveSet.Summer })
                {
                    var se = SetEffect(set);
                    if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
                }

            // The register refresh only runs when this call added an item.
            if (added)
            {
                // ObjectDB keeps a hash→prefab registry that a mid-session clone is
                // missing; without it GetPrefab (hence CreateItemDrop) returns null.
                if (_updateRegisters == null)
                    _updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")
                                    ?? AccessTools.Method(typeof(ObjectDB), "UpdateItemHashes");
                // The method is looked up once under either name, then invoked with no arguments.
                if (_updateRegisters != null) _updateRegisters.Invoke(db, null);
                else Plugin.Log.LogError("Couldn't find ObjectDB.UpdateRegisters — items won't resolve by hash.");
            }

            // AddRecipe skips entries that have no clone and recipes that already exist, so this
            // loop is safe to repeat.
            foreach (var def in All)
                AddRecipe(db, def);
        }

        /// <summary>
        /// Cached result of the method lookup. It stays null when neither name exists, so the
        /// lookup is repeated on each call that adds items.
        /// </summary>
        private static MethodInfo _updateRegisters;

        /// <summary>
        /// Limits the dump to once per process.
        /// </summary>
        private static bool _dumped = false;

        // Opt-in diagnostic (LogArmorBases): lists every vanilla armor piece with its worn-part
        // counts, to check the BaseDefaults map against the game's real prefab names.
        private static void DumpArmorBases(ObjectDB db)
        {
            if (_dumped) return;
            _dumped = true;
            var lines = new List<string>();
            foreach (var prefab in db.m_items)
            {
                // The festive clones are skipped by their "YD_" prefix.
                if (prefab == null || prefab.name.StartsWith("YD_")) continue;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) continue;
                var type = drop.m_itemData.m_shared.m_itemType;
                if (type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs && type != ItemDrop.ItemData.ItemType.Helmet) continue;
                int skin = 0, attach = 0;
                var skinTr = prefab.transform.Find("attach_skin");
                if (skinTr != null) skin = skinTr.GetComponentsInChildren<Renderer>(true).Length;
                var attachTr = prefab.transform.Find("attach");
                // Counts renderers under each attach point, inactive ones included.
                if (attachTr != null) attach = attachTr.GetComponentsInChildren<Renderer>(true).Length;
                string display = drop.m_itemData.m_shared.m_name;
                lines.Add($"{type,-7} {prefab.name,-32} {display,-30} 3D parts: skin={skin} attach={attach}");
            }
            // Every line starts with the padded item type, so sorting groups chest, legs and
            // helmet entries together.
            lines.Sort();
            Plugin.Log.LogInfo("==== Armor bases (skin = cloth/fur meshes that add bulk) ====\n" + string.Join("\n", lines));
        }

        private static void AddRecipe(ObjectDB db, FestiveItem def)
        {
            // Items without a live clone get no recipe.
            if (!Clones.TryGetValue(def.PrefabName, out var clone) || clone == null) return;

            // The fixed name "Recipe_" plus the prefab name is what the duplicate check below
            // matches on.
            string recipeName = "Recipe_" + def.PrefabName;
            // Sync can run again on DB rebuilds; never append a second recipe with the same name
            if (db.m_recipes.Exists(r => r != null && r.name == recipeName)) return;

            // Station + requirements come from the vanilla recipe this item derives from
            var vanilla = db.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.name == def.RecipeSource);

            var reqs = new List<Piece.Requirement>();
            foreach (var req in def.Recipe)
            {
                var item = db.GetItemPrefab(req.Item);
                // A missing ingredient is dropped, but the recipe is still added with the rest.
                // For example, if "Coal" is missing, the snowman sweater needs only scraps and
                // dandelions.
                if (item == null) { Plugin.Log.LogWarning($"Recipe ingredient '{req.Item}' not found for {def.PrefabName}"); continue; }
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = item.GetComponent<ItemDrop>(),
                    m_amount = req.Amount,
                    m_amountPerLevel = req.PerLevel,
                    m_recover = true,
                });
            }

            // The recipe is built as a fresh ScriptableObject that yields one item per craft.
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = clone.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = vanilla != null ? vanilla.m_craftingStation : null;
            recipe.m_repairStation = vanilla != null ? vanilla.m_repairStation : null;
            // Without a vanilla recipe the item has no crafting or repair station, and the level
            // defaults to 1.
            recipe.m_minStationLevel = vanilla != null ? vanilla.m_minStationLevel : 1;
            recipe.m_resources = reqs.ToArray();

            db.m_recipes.Add(recipe);
            if (vanilla == null) Plugin.Log.LogWarning($"No vanilla recipe for '{def.RecipeSource}', {def.PrefabName} is craftable without a station");
        }

        // ZNetScene holds its own prefab list and hash registry, so clones are added there too.
        internal static void RegisterInZNetScene(ZNetScene scene)
        {
            // Bases are resolved by a linear name search of the scene's prefab list.
            if (scene == null || scene.m_prefabs == null) return;
            EnsureClones(name => scene.m_prefabs.Find(p => p != null && p.name == name));

            // m_namedPrefabs isn't public, hence Traverse
            var namedPrefabs = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (var prefab in Prefabs)
            {
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                // The key is the stable hash of the clone's name, so it matches the name given in
                // EnsureClones. An existing key is left untouched.
                int hash = prefab.name.GetStableHashCode();
                if (namedPrefabs != null && !namedPrefabs.ContainsKey(hash)) namedPrefabs[hash] = prefab;
            }
        }
    }
}

/*
 * Binds every configuration entry when the plugin loads, rewrites base-armor settings that still
 * hold stale defaults, and then applies all Harmony patches in the assembly; OnDestroy removes
 * them again. A postfix on Player.Update hands each player to SetTimers.Tick. Tick works only for
 * the local player and at most once a second. It maps the chest, legs and helmet drop-prefab names
 * to festive sets, and adds or removes each set's status effect inside its day or night window.
 * The player's custom data records, per set, the day number of the last use, which limits each
 * bonus to once per period.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UglyYuleSweaters
{
    /// <summary>
    /// The static config entries are all bound in Awake before PatchAll runs, so patched code that
    /// reads them sees bound values.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "TelmeRa.UglyYuleSweaters";
        public const string ModName = "Ugly Yule Sweaters";
        public const string ModVersion = "1.3.0";

        /// <summary>
        /// Appears only in the load message written at the end of Awake.
        /// </summary>
        public const int Build = 37;

        /// <summary>
        /// Assigned from the plugin's Logger at the start of Awake and null before that; other
        /// classes log through it.
        /// </summary>
        internal static ManualLogSource Log;

        // --------------------------------------------------------------- config-only stats
        internal static ConfigEntry<int> ChestArmor, LegsArmor, HatArmor;
        internal static ConfigEntry<int> ArmorPerUpgrade, MaxUpgradeLevel;

        // ------------------------------------------ 2 - Set Bonuses
        internal static ConfigEntry<bool> FullSetBonuses;
        /// <summary>
        /// SetTimers.Tick returns at once unless both FullSetBonuses and TimedSetBonuses are true.
        /// </summary>
        internal static ConfigEntry<bool> TimedSetBonuses;
        /// <summary>
        /// SetTimers.Minutes picks one of these by set and Tick multiplies it by 60 for the
        /// effect's lifetime in seconds.
        /// </summary>
        internal static ConfigEntry<int> DayBonusMinutes, NightBonusMinutes;
        internal static ConfigEntry<int> SantaCarryBonus;

        // -------------------------------------------------------------------- 3 - Look
        internal static ConfigEntry<int> PatternScale;
        internal static ConfigEntry<bool> FlipPatternVertically;
        internal static ConfigEntry<bool> HideTunicSkirt;    // remove the skirt flap from Leather/Rag tunic bases
        internal static ConfigEntry<bool> LogArmorBases;     // write a catalog of every vanilla armor setup to the log
        internal static ConfigEntry<bool> KillGlow;          // remove emission/glow materials baked into fur bases
        internal static ConfigEntry<string> HideParts;       // part names to hide, comma separated
        internal static ConfigEntry<bool> SantaFurFromBase;  // take the base's fur for Santa
        internal static ConfigEntry<bool> DebugUvGrid;       // paint the UV grid A1..P16 on festive gear
        internal static ConfigEntry<bool> SantaFlipFront;    // move the front stripe and buckle off Santa's back
        internal static ConfigEntry<bool> CropSweaters;       // cut long coat bases off at the hips + hem/cuff/collar ribbing
        internal static ConfigEntry<int> SweaterLength;       // crop height, centimetres longer/shorter
        internal static ConfigEntry<bool> SweaterSleeves;     // paint long knitted sleeves on the arms
        internal static ConfigEntry<int> SleevePuffMm;        // how far the knitted sleeves stand off the arm, in mm
        internal static ConfigEntry<int> TextureSize;         // resolution of the generated pattern textures
        internal static ConfigEntry<int> BoardiesLength;      // where board shorts end, cm above (+) or below (-) the knee
        internal static ConfigEntry<bool> WrapPatterns;       // lay the pattern around the body instead of on the flat texture
        internal static ConfigEntry<int> StitchSizeMm;        // size of one knitted stitch, in millimetres of the real body
        internal static ConfigEntry<int> SantaBeltOffset;     // move Santa's belt up (+) or down (-), in percent of the coat height
        internal static ConfigEntry<int> SantaBootHeight;     // how far up the shin Santa's boots reach, 0 = ankle, 100 = knee

        // --------------------------------------------------- 4 - Base Armor (the vanilla pieces underneath)
        internal static readonly Dictionary<string, ConfigEntry<string>> Bases = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Kept so OnDestroy can unpatch; created with ModGUID as the Harmony id.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Set first so the migration messages further down can be logged.
            Log = Logger;

            // AcceptableValueRange keeps each stat inside the stated bounds, so a hand-edited 99
            // for Chest Armor is not accepted as is.
            ChestArmor     = Config.Bind("1 - Stats", "Chest Armor", 4,     new ConfigDescription("Base armor of sweaters, shirts and Santa's Coat (vanilla Leather Tunic is 2). Restart required.", new AcceptableValueRange<int>(0, 40)));
            LegsArmor      = Config.Bind("1 - Stats", "Legs Armor", 4,      new ConfigDescription("Base armor of pants, boardies and Santa's Trousers (vanilla Leather Pants are 2). Restart required.", new AcceptableValueRange<int>(0, 40)));
            HatArmor       = Config.Bind("1 - Stats", "Hat Armor", 2,       new ConfigDescription("Base armor of the Knitted Yule Hat and Santa's Hat. Restart required.", new AcceptableValueRange<int>(0, 40)));
            ArmorPerUpgrade = Config.Bind("1 - Stats", "Armor Per Upgrade", 2, new ConfigDescription("Armor gained per upgrade level at the Workbench. Restart required.", new AcceptableValueRange<int>(0, 10)));
            MaxUpgradeLevel = Config.Bind("1 - Stats", "Max Upgrade Level", 4, new ConfigDescription("Highest quality level the pieces can be upgraded to. Restart required.", new AcceptableValueRange<int>(1, 4)));

            FullSetBonuses  = Config.Bind("2 - Set Bonuses", "Full Set Bonuses", true, "Wearing a full winter set (chest + legs + hat) grants Frost resistance — no Freezing in the Mountains. Ugly Yule set: any ugly sweater + any festive pants + Knitted Yule Hat. Santa set: coat + trousers + hat. Restart required.");
            TimedSetBonuses = Config.Bind("2 - Set Bonuses", "Timed Set Bonuses", true, "Set bonuses run for a limited time once per in-game day instead of always: Holiday Cheer and the summer set by day, Santa's set by night. Off = the bonus is on whenever the full set is worn. Restart required.");
            DayBonusMinutes = Config.Bind("2 - Set Bonuses", "Daytime Set Bonus Minutes", 10, new ConfigDescription("How long Holiday Cheer and Slip, Slop, Slap last once started (real minutes; a Valheim day is about 21). Restart required.", new AcceptableValueRange<int>(1, 21)));
            NightBonusMinutes = Config.Bind("2 - Set Bonuses", "Santa Night Bonus Minutes", 9, new ConfigDescription("Longest Santa's Sleigh Ready lasts; it also ends at dawn (a Valheim night is about 9 minutes). Restart required.", new AcceptableValueRange<int>(1, 9)));
            SantaCarryBonus = Config.Bind("2 - Set Bonuses", "Santa Carry Weight Bonus", 100, new ConfigDescription("Extra carry weight from the full Santa suit (a sack of presents). Restart required.", new AcceptableValueRange<int>(0, 300)));

            PatternScale = Config.Bind("3 - Look", "Pattern Scale Percent", 100, new ConfigDescription("Size of the knit stitches/motifs. Bigger = chunkier sweater. Restart required.", new AcceptableValueRange<int>(50, 300)));
            FlipPatternVertically = Config.Bind("3 - Look", "Flip Pattern Vertically", false, "Turn this on if the trees and palms show up upside down. Restart required.");
            HideTunicSkirt = Config.Bind("3 - Look", "Hide Tunic Skirt", true, "Remove the skirt flap from Leather/Rag tunic bases so it doesn't hang over the pants (other bases are left alone). Turn off to keep it (it gets the pattern too). Restart required.");
            KillGlow       = Config.Bind("3 - Look", "Remove Glow", true, "Strip the glow (emission) that some fur bases have, so bright patterns don't light up like a lamp. Restart required.");
            HideParts      = Config.Bind("3 - Look", "Hide Parts", "", "Comma list of 3D part names (or part of a name) to hide, e.g. shoulder claws or spikes from the Fenris base. Each item's part names are written to the BepInEx log at startup. Restart required.");
            SantaFurFromBase = Config.Bind("3 - Look", "Santa Fur From Base", false, "Santa's Coat: the light fur on the base armor turns white, the rest red velvet. Restart required.");
            CropSweaters    = Config.Bind("3 - Look", "Crop Sweaters At Hips", true, "Cut long coat bases (like the Padded Cuirass) off at the hips and add knit ribbing at the hem, cuffs and collar. Restart required.");
            SweaterLength   = Config.Bind("3 - Look", "Sweater Length", 0, new ConfigDescription("Make the cropped sweater longer (+) or shorter (-), in centimetres. Restart required.", new AcceptableValueRange<int>(-15, 40)));
            SweaterSleeves  = Config.Bind("3 - Look", "Sweater Full Sleeves", true, "Paint long knitted sleeves on the arms under the sweater (the cuirass base has none). Restart required.");
            SleevePuffMm    = Config.Bind("3 - Look", "Sweater Sleeve Bulk mm", 22, new ConfigDescription("How far the knitted sleeves stand off the arm, in millimetres, so they look as bulky as the body of the sweater. 0 = painted on the skin only. Restart required.", new AcceptableValueRange<int>(0, 60)));
            WrapPatterns    = Config.Bind("3 - Look", "Wrap Patterns Around Body", true, "Lay the knit pattern around the body like real fabric (upright, same size everywhere, unbroken across seams) instead of on the flat texture. Restart required.");
            StitchSizeMm    = Config.Bind("3 - Look", "Stitch Size mm", 16, new ConfigDescription("Size of one knitted stitch on the body, in millimetres. Bigger = bigger snowmen, kangaroos and stars. Restart required.", new AcceptableValueRange<int>(6, 40)));
            // AcceptableValueList allows only 1024, 2048 or 4096, unlike the ranges above.
            TextureSize     = Config.Bind("3 - Look", "Knit Texture Size", 2048, new ConfigDescription("Resolution the knitted patterns are drawn at. Higher = crisper motifs, more video memory. Restart required.", new AcceptableValueList<int>(1024, 2048, 4096)));
            BoardiesLength  = Config.Bind("3 - Look", "Boardies Length", 5, new ConfigDescription("Where the board shorts end, in cm above (+) or below (-) the knee. Restart required.", new AcceptableValueRange<int>(-20, 40)));
            SantaFlipFront  = Config.Bind("3 - Look", "Santa Flip Front", false, "If the white front stripe and gold buckle end up on Santa's back, turn this on. Restart required.");
            SantaBeltOffset = Config.Bind("3 - Look", "Santa Belt Offset", 0, new ConfigDescription("Move Santa's belt up (+) or down (-), in percent of the coat's height. Restart required.", new AcceptableValueRange<int>(-30, 30)));
            SantaBootHeight = Config.Bind("3 - Look", "Santa Boot Height", 55, new ConfigDescription("How far up the shin Santa's black boots reach (0 = ankle, 100 = knee). Restart required.", new AcceptableValueRange<int>(0, 100)));
            DebugUvGrid     = Config.Bind("5 - Debug", "Show Texture Map Grid", false, "Paint every festive piece with a labelled grid (A1..P16) instead of its pattern. Screenshot front and back so waist, wrists, ankles and feet can be located on the texture. Restart required.");

            // One config line per festive group, defaulted to the vanilla bases that group
            // is cloned from.
            foreach (var b in FestiveItems.BaseDefaults)
                Bases[b.Key] = Config.Bind("4 - Base Armor", b.Key, b.Value, "Vanilla armor prefabs this group is cloned from, comma separated. The first one that exists is used. Shape, bulk and sleeve/leg length come from this. Restart required.");

            // Migrate configs generated by older builds: any base that still holds its
            // OLD default is rewritten to the new one. Ones the user changed are kept.
            var oldDefaults = new Dictionary<string, string[]>
            {
                { "Sweater Base", new[] { "ArmorLoxChest, ArmorFenringChest, ArmorLeatherChest" } },
                { "Festive Pants Base", new[] { "ArmorLoxLegs, ArmorWolfLegs, ArmorLeatherLegs" } },
                { "Summer Shirt Base", new[] { "ArmorRagsChest" } },
                { "Boardies Base", new[] { "ArmorRagsLegs" } },
            };
            // A base is rewritten only when its trimmed value matches an old default string
            // exactly. For example, "ArmorLoxChest, ArmorFenringChest, ArmorLeatherChest" becomes
            // the current default, while the same names in another order or with different spacing
            // count as a user choice and are kept.
            foreach (var old in oldDefaults)
            {
                // Bases holds exactly the keys bound from BaseDefaults above, so passing this
                // check also guarantees the BaseDefaults lookup two lines down finds its key.
                if (!Bases.TryGetValue(old.Key, out var entry)) continue;
                if (System.Array.IndexOf(old.Value, entry.Value.Trim()) < 0) continue;
                var replacement = FestiveItems.BaseDefaults[old.Key];
                Log.LogInfo("Config: '" + old.Key + "' was an old default, updated to '" + replacement + "'");
                // Assigning Value replaces the setting at run time, so this session already uses
                // the new default as well as later ones.
                entry.Value = replacement;
            }
            // An older build defaulted Hide Parts to this list; clear it.
            if (HideParts.Value.Trim() == "claw, spike, horn, tooth, teeth") HideParts.Value = "";

            // Bound after the migration, so it sits in the same section as the base entries
            // without being touched by the loop.
            LogArmorBases = Config.Bind("4 - Base Armor", "Log Armor Bases", false, "Write every vanilla chest/legs/helmet and its 3D part count to the BepInEx log at startup, to help pick bases.");

            _harmony = new Harmony(ModGUID);
            // Applies every Harmony patch class in this assembly, including Player_Update_Patch
            // further down.
            _harmony.PatchAll();
            Log.LogInfo($"{ModName} {ModVersion} build {Build} loaded. Ho ho ho.");
            // Only a warning; the grid setting itself is read by the texture code, not here.
            if (DebugUvGrid.Value)
                Log.LogWarning("Texture map grid is ON: festive gear shows the A1..P16 grid instead of patterns.");
            Log.LogInfo("Config file: " + Config.ConfigFilePath);
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that failed before Harmony was created; unpatching by
            // ModGUID removes only this plugin's patches.
            _harmony?.UnpatchAll(ModGUID);
        }
    }

    /// <summary>
    /// Timed set bonuses: this class decides WHEN the set's status effect is there.
    /// </summary>
    static class SetTimers
    {
        // The sets that carry a full-set bonus.
        static readonly FestiveSet[] Sets = { FestiveSet.UglyYule, FestiveSet.Summer, FestiveSet.Santa };

        // The private slot fields.
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        /// <summary>
        /// Each FieldRef reads a private Humanoid field directly when called as Chest(p), Legs(p)
        /// or Helmet(p).
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");

        // One second between checks is plenty.
        static float _nextCheck;
        /// <summary>
        /// Built on the first SetOf call from FestiveItems.All and never rebuilt. Keys are prefab
        /// names, and a later item with the same name overwrites an earlier one.
        /// </summary>
        static Dictionary<string, FestiveSet> _setByPrefab;

        /// <summary>
        /// Santa is the only night set; UglyYule and Summer run by day.
        /// </summary>
        internal static bool NightSet(FestiveSet set) => set == FestiveSet.Santa;

        /// <summary>
        /// For example, Santa with the defaults gets 9 minutes and UglyYule gets 10.
        /// </summary>
        internal static int Minutes(FestiveSet set) => NightSet(set) ? Plugin.NightBonusMinutes.Value : Plugin.DayBonusMinutes.Value;

        /// <summary>How the set timing reads on the chest piece's tooltip.</summary>
        internal static string Describe(FestiveSet set)
        {
            SE_Stats effect = FestiveItems.SetEffect(set);
            // The summer text is the fallback, so any set other than Santa or UglyYule, including
            // None, is described with it.
            string pieces = "any summer shirt + any boardies + Sunburnt Santa's Straw Hat";
            if (set == FestiveSet.Santa) pieces = "Santa's coat + trousers + hat";
            else if (set == FestiveSet.UglyYule) pieces = "any ugly sweater + any festive pants + Knitted Yule Hat";
            string when = NightSet(set)
                ? "Night only: put the set on after dark for up to " + Minutes(set) + " minutes, until dawn. Once per night."
                : "Daytime only: lasts " + Minutes(set) + " minutes from when the full set goes on. Once per day.";
            // The two leading newlines separate this block from the tooltip text above it, and the
            // Unity rich-text color tag tints only the heading line.
            return "\n\n<color=orange>Full set (" + pieces + "): " + effect.m_name + "</color>\n" + effect.m_tooltip + "\n" + when;
        }

        static FestiveSet SetOf(ItemDrop.ItemData item)
        {
            // Empty slots and items without a drop prefab count as no set, which also makes
            // WornSet return None.
            if (item?.m_dropPrefab == null) return FestiveSet.None;
            if (_setByPrefab == null)
            {
                _setByPrefab = new Dictionary<string, FestiveSet>();
                foreach (FestiveItem i in FestiveItems.All) _setByPrefab[i.PrefabName] = i.Set;
            }
            // Items are matched by the drop prefab's name; names that are not festive map to None.
            return _setByPrefab.TryGetValue(item.m_dropPrefab.name, out FestiveSet set) ? set : FestiveSet.None;
        }

        static FestiveSet WornSet(Player p)
        {
            FestiveSet chest = SetOf(Chest(p));
            FestiveSet legs = SetOf(Legs(p));
            FestiveSet helmet = SetOf(Helmet(p));
            // All three slots must name the same set and that set must not be None. Santa coat and
            // trousers with the Knitted Yule Hat give None.
            return chest != FestiveSet.None && chest == legs && chest == helmet ? chest : FestiveSet.None;
        }

        // Which period a bonus belongs to: a Valheim day, or the night that began the day before.
        static long Period(bool night)
        {
            // Each day's number comes from GetDay of the current network time.
            EnvMan env = EnvMan.instance;
            long period = env.GetDay(ZNet.instance.GetTimeSeconds());
            // For a night set, while GetDayFraction is under 0.5 the previous day number is used.
            // That way the part of a night after the day number changes still shares a key with
            // the evening it began in, and re-equipping then cannot restart the bonus.
            if (night && env.GetDayFraction() < 0.5f) period--;
            return period;
        }

        internal static void Tick(Player p)
        {
            // When timed bonuses are off, this method neither adds nor removes the set effects.
            if (!Plugin.FullSetBonuses.Value || !Plugin.TimedSetBonuses.Value) return;
            // Player.Update runs for every player in the zone, not just the local one.
            if (p == null || p != Player.m_localPlayer || EnvMan.instance == null || ZNet.instance == null) return;
            // _nextCheck is static and shared by every call, so only one check runs per second of
            // game time.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 1f;

            FestiveSet worn = WornSet(p);
            SEMan seman = p.GetSEMan();

            // Every set is checked on each pass, so an active effect for a set no longer worn is
            // removed even while another set is being put on.
            foreach (FestiveSet set in Sets)
            {
                SE_Stats effect = FestiveItems.SetEffect(set);
                int hash = effect.NameHash();
                bool night = NightSet(set);
                // Uses the game's own day and night tests, so a night bonus started late still
                // ends at dawn before its minutes run out.
                bool inWindow = night ? EnvMan.IsNight() : EnvMan.IsDay();

                // An active effect is only removed here, never refreshed, and the continue keeps
                // it from being re-keyed or re-added in the same pass.
                if (seman.HaveStatusEffect(hash))
                {
                    // Off when the set comes off, and off at the end of the day or night.
                    if (worn != set || !inWindow) seman.RemoveStatusEffect(hash, true);
                    continue;
                }

                // If the set is not fully worn or it is the wrong time of day, nothing is
                // recorded, so the once-per-period use is not spent.
                if (worn != set || !inWindow) continue;

                // Once per day or night. Different sets key separately, so they never
                // lock each other out.
                string key = "YD_UglyYule_" + set;
                string period = Period(night).ToString();
                // A stored value equal to the current period means the bonus was already used. For
                // example, UglyYule taken off and put back on day 40 finds "40" and gets nothing
                // until day 41.
                if (p.m_customData.TryGetValue(key, out string used) && used == period) continue;
                // The period is written before the effect is added, so the use is spent as soon as
                // the bonus starts, even if the set comes off seconds later.
                p.m_customData[key] = period;

                // The lifetime is set on the effect just before it is added, so the effect ends by
                // itself after Minutes times 60 seconds, for example 600 seconds for the 10-minute
                // day bonus.
                effect.m_ttl = Minutes(set) * 60f;
                seman.AddStatusEffect(effect, true);
                // Night sets mention dawn because the inWindow check also removes them when night
                // ends.
                p.Message(MessageHud.MessageType.TopLeft, effect.m_name + ": " + Minutes(set) + " minutes" + (night ? ", or until dawn" : ""));
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    static class Player_Update_Patch
    {
        /// <summary>
        /// Runs after every Player.Update for every player instance; Tick itself keeps only the
        /// local player.
        /// </summary>
        static void Postfix(Player __instance) => SetTimers.Tick(__instance);
    }
}

/*
 * Tests that loading the plug-in through Host logs its banner and config path, binds every setting
 * into one of five sections written to the config file, patches the object database, rewrites old
 * default values while keeping edited ones, warns when the debug grid is on, and removes its
 * patches on destroy. Each test holds its Host in a using, so the plug-in, its clones and the
 * player are torn down before the next test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace UglyYuleSweaters.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Awake_BindsEverySettingLogsAndPatches()
        {
            using var host = new Host();
            Assert.Contains("Ugly Yule Sweaters 1.3.0 build 37 loaded. Ho ho ho.", host.Log);
            Assert.Contains("Config file: " + host.ConfigFile, host.Log);
            Assert.DoesNotContain("Texture map grid is ON", host.Log);

            // Every static non-public ConfigEntryBase field of Plugin is gathered by reflection,
            // along with the base-armour entries in Plugin.Bases, so a new setting is checked
            // without being listed here.
            var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().Concat(Plugin.Bases.Values).ToList();
            Assert.Equal(new[] { "1 - Stats", "2 - Set Bonuses", "3 - Look", "4 - Base Armor", "5 - Debug" }, entries.Select(e => e.Section).Distinct().OrderBy(s => s));
            var file = File.ReadAllText(host.ConfigFile);
            // The text before each entry's "Key = " line must already hold that entry's section
            // header; a key missing from the file makes IndexOf give -1 and Substring throw.
            foreach (var e in entries)
                Assert.Contains($"[{e.Section}]", file.Substring(0, file.IndexOf("\n" + e.Key + " = ")));
            // The patches ran: the object database holds the festive gear.
            Assert.Equal(16, host.World.ObjectDB.m_items.Count(i => i.name.StartsWith("YD_")));
        }

        [Fact]
        public void OldDefaults_AreRewritten_EditedValuesKept()
        {
            // The old default lists for Sweater Base and Summer Shirt Base should be replaced, the
            // edited Boardies Base kept, and the old Hide Parts value emptied.
            using var host = new Host("Hide Parts = claw, spike, horn, tooth, teeth\n[4 - Base Armor]\n" +
                "Sweater Base = ArmorLoxChest, ArmorFenringChest, ArmorLeatherChest\n" +
                "Boardies Base = ArmorRagsLegs, ArmorWolfLegs\nSummer Shirt Base = ArmorRagsChest\n");
            Assert.Equal(FestiveItems.BaseDefaults["Sweater Base"], Plugin.Bases["Sweater Base"].Value);
            Assert.Equal(FestiveItems.BaseDefaults["Summer Shirt Base"], Plugin.Bases["Summer Shirt Base"].Value);
            Assert.Equal("ArmorRagsLegs, ArmorWolfLegs", Plugin.Bases["Boardies Base"].Value);
            Assert.Equal("", Plugin.HideParts.Value);
            Assert.Contains("Config: 'Sweater Base' was an old default, updated to '" + FestiveItems.BaseDefaults["Sweater Base"] + "'", host.Log);
            Assert.DoesNotContain("'Boardies Base' was an old default", host.Log);

            var file = File.ReadAllLines(host.ConfigFile);
            Assert.Contains("Sweater Base = " + FestiveItems.BaseDefaults["Sweater Base"], file);
            Assert.Contains("Boardies Base = ArmorRagsLegs, ArmorWolfLegs", file);
            Assert.Contains("Hide Parts = ", file);
        }

        [Fact]
        public void TextureMapGrid_IsWarnedOf()
        {
            using var host = new Host("[5 - Debug]\nShow Texture Map Grid = true\n");
            Assert.Contains("[Warning:Ugly Yule Sweaters] Texture map grid is ON", host.Log);
        }

        [Fact]
        public void OnDestroy_Unpatches()
        {
            using (new Host()) { }
            // With the Host already disposed, this freshly woken world has no plug-in, so any YD_
            // item here would mean the patches were left in place.
            var after = StandInWorld.Build();
            after.ObjectDB.gameObject.SetActive(true);
            Assert.DoesNotContain(after.ObjectDB.m_items, i => i.name.StartsWith("YD_"));
            UnityEngine.Object.Destroy(after.Player.gameObject);
        }
    }
}

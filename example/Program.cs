// The host's part, as the BepInEx loader, the Unity engine and the game play it around the
// plug-in: load the plug-in, load a world, wear the festive sets through a day and a night,
// then unload the plug-in. What it prints is the plug-in's own log and messages.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UglyYuleSweaters;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

// BepInEx adds each plug-in as a component of its manager object, and Awake runs.
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Plugin>();

// Loading a world wakes the game's object database and network scene.
var world = StandInWorld.Build();
world.ObjectDB.gameObject.SetActive(true);
world.ZNetScene.gameObject.SetActive(true);

Console.WriteLine("\nFestive items in the ObjectDB:");
foreach (var item in world.ObjectDB.m_items.Where(i => i.name.StartsWith("YD_")))
{
    var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
    var recipe = world.ObjectDB.m_recipes.Find(r => r.name == "Recipe_" + item.name);
    string station = recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "no station";
    string needs = string.Join(", ", recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount} (+{r.m_amountPerLevel})"));
    Console.WriteLine($"  {item.name,-28} {shared.m_name,-27} armor {shared.m_armor} (+{shared.m_armorPerLevel} a level, quality {shared.m_maxQuality}); {recipe.name} at {station}: {needs}");
}

// From noon to the next noon, a frame a second: the Ugly Yule set by day, Santa's suit from
// dusk, the summer set from dawn.
var player = Player.m_localPlayer;
long dayLength = world.EnvMan.m_dayLengthSec;
world.ZNet.m_netTime = dayLength * 1.5;
void Wear(params string[] pieces)
{
    foreach (var name in pieces) player.EquipItem(world.ObjectDB.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData);
    Console.WriteLine($"\n{Clock()} the player puts on {string.Join(", ", pieces)}");
}
string Clock()
{
    double t = world.ZNet.GetTimeSeconds();
    int minutes = (int)(world.EnvMan.GetDayFraction() * 24 * 60);
    return $"Day {world.EnvMan.GetDay(t)} {minutes / 60:00}:{minutes % 60:00} ({(EnvMan.IsNight() ? "night" : "day")})";
}
Wear("YD_UglySweaterSnowflake", "YD_FestivePantsCandyCane", "YD_KnittedYuleHat");
bool wasNight = EnvMan.IsNight();
string running = "";
for (int frame = 0; frame < dayLength; frame++)
{
    Time.deltaTime = 1f;
    Time.time += 1f;
    world.ZNet.m_netTime += 1;
    if (EnvMan.IsNight() != wasNight)
    {
        wasNight = EnvMan.IsNight();
        if (wasNight) Wear("YD_SantaCoat", "YD_SantaTrousers", "YD_SantaHat");
        else Wear("YD_SummerShirtKoala", "YD_SummerBoardiesKoala", "YD_SummerStrawHat");
    }
    player.gameObject.SendMessage("Update");
    string now = string.Join(", ", player.GetSEMan().GetStatusEffects().Select(e => e.m_name));
    if (now != running) Console.WriteLine($"{Clock()} status effects: {(now.Length > 0 ? now : "none")}");
    running = now;
}

// Quitting destroys the plug-in's object; a world loaded after that gets no festive gear.
UnityEngine.Object.Destroy(manager);
var after = StandInWorld.Build();
after.ObjectDB.gameObject.SetActive(true);
Console.WriteLine($"\nPlug-in unloaded: a new ObjectDB holds {after.ObjectDB.m_items.Count(i => i.name.StartsWith("YD_"))} festive items.");

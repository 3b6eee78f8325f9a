using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The tests share the plug-in's static state, its patches and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UglyYuleSweaters.Tests
{
    /// <summary>
    /// The host's part for one test, as the example plays it: the config file written first, the
    /// plug-in added to a manager object, a world built and woken; all undone on Dispose.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public readonly StandInWorld World;
        public readonly string ConfigFile;
        private readonly GameObject _manager;
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public Host(string config = "", bool graphics = false, Action<StandInWorld> beforeWake = null)
        {
            Console.SetOut(_log);
            Paths.ConfigPath = Directory.CreateTempSubdirectory("yule").FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.ModGUID + ".cfg");
            // Small knitted textures keep the tests quick.
            File.WriteAllText(ConfigFile, "[3 - Look]\nKnit Texture Size = 1024\n" + config);
            SystemInfo.graphicsDeviceType = graphics ? GraphicsDeviceType.OpenGLCore : GraphicsDeviceType.Null;
            _manager = new GameObject("BepInEx_Manager");
            _manager.AddComponent<Plugin>();
            World = StandInWorld.Build();
            beforeWake?.Invoke(World);
            World.ObjectDB.gameObject.SetActive(true);
            World.ZNetScene.gameObject.SetActive(true);
        }

        public string Log => _log.ToString();

        public GameObject Item(string name) => World.ObjectDB.GetItemPrefab(name);

        public ItemDrop.ItemData Data(string name) => Item(name).GetComponent<ItemDrop>().m_itemData;

        public void Wear(params string[] names)
        {
            foreach (var name in names) World.Player.EquipItem(Data(name));
        }

        public string[] Effects => World.Player.GetSEMan().GetStatusEffects().Select(e => e.m_name).ToArray();

        public void At(long day, float fraction) => World.ZNet.m_netTime = (day + fraction) * World.EnvMan.m_dayLengthSec;

        // Frames a second apart, as the engine runs them: the clocks advance and Update is called.
        public void Frames(int seconds)
        {
            for (int i = 0; i < seconds; i++)
            {
                Time.deltaTime = 1f;
                Time.time += 1f;
                World.ZNet.m_netTime += 1;
                World.Player.gameObject.SendMessage("Update");
            }
        }

        // Textures live on the graphics card, so they are read back the way the plug-in does it.
        public static Color32[] Pixels(Texture t)
        {
            var rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            var copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);
            return copy.GetPixels32();
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_manager);
            // The next test builds its clones from its own world.
            foreach (var clone in FestiveItems.Prefabs.ToList()) UnityEngine.Object.DestroyImmediate(clone);
            UnityEngine.Object.Destroy(World.Player.gameObject);
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
            Console.SetOut(_console);
        }
    }
}

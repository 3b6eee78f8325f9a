// Stand-in for the game's own content that the plug-in looks up: the base armour pieces with
// their worn meshes, body paint, textures and icons, the crafting ingredients, the vanilla
// recipes at a workbench, and a player whose body model is a small skinned mesh with named bones
// and bind poses. Shared by the example and the tests.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A small world. Its object database and network scene are filled but not awake yet: the host
/// wakes them by activating their game objects, as the game does when a world loads.
/// </summary>
public class StandInWorld
{
    public ObjectDB ObjectDB;
    public ZNetScene ZNetScene;
    public Player Player;
    public ZNet ZNet;
    public EnvMan EnvMan;

    // The skeleton in bind pose, in metres: Y up, facing +Z, the left side at -X.
    private static readonly string[] BoneNames =
    {
        "Hips", "Spine", "Neck", "Head", "LeftArm", "LeftForeArm", "LeftHand", "RightArm", "RightForeArm", "RightHand",
        "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot",
    };
    private static readonly Vector3[] BonePositions =
    {
        new Vector3(0f, 1f, 0f), new Vector3(0f, 1.22f, 0f), new Vector3(0f, 1.5f, 0f), new Vector3(0f, 1.6f, 0f),
        new Vector3(-0.2f, ShoulderY, 0f), new Vector3(-0.46f, ShoulderY, 0f), new Vector3(-0.71f, ShoulderY, 0f),
        new Vector3(0.2f, ShoulderY, 0f), new Vector3(0.46f, ShoulderY, 0f), new Vector3(0.71f, ShoulderY, 0f),
        new Vector3(-LegX, 0.95f, 0f), new Vector3(-LegX, 0.52f, 0f), new Vector3(-LegX, 0.09f, 0f),
        new Vector3(LegX, 0.95f, 0f), new Vector3(LegX, 0.52f, 0f), new Vector3(LegX, 0.09f, 0f),
    };
    private const float ShoulderY = 1.45f, LegX = 0.1f, TorsoRx = 0.17f, TorsoRz = 0.11f, ArmRadius = 0.05f, LegRadius = 0.07f, HeadRadius = 0.1f;

    // One texture layout serves every mesh and body paint: each part has its own rectangle.
    private enum Part { None, Torso, LeftArm, RightArm, LeftLeg, RightLeg, Head }
    private static readonly Rect[] PartUv =
    {
        default, new Rect(0.01f, 0.51f, 0.48f, 0.48f), new Rect(0.51f, 0.76f, 0.48f, 0.23f), new Rect(0.51f, 0.51f, 0.48f, 0.23f),
        new Rect(0.01f, 0.01f, 0.23f, 0.48f), new Rect(0.26f, 0.01f, 0.23f, 0.48f), new Rect(0.51f, 0.01f, 0.48f, 0.48f),
    };

    // "Along" is the height for the torso, legs and head, and the distance from the middle of
    // the body for the arms; these map it onto the part's rectangle.
    private const float TorsoLow = 0.5f, TorsoSpan = 1.05f, ArmStart = 0.15f, ArmSpan = 0.7f, HeadLow = 1.48f, HeadSpan = 0.36f;

    private const int TexSize = 256, IconSize = 64, AtlasCells = 8;

    private static readonly Shader ArmorShader = new Shader("Custom/Creature",
        ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("_BumpMap", ShaderPropertyType.Texture),
        ("_Cutoff", ShaderPropertyType.Range), ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture));
    private static readonly Shader PlayerShader = new Shader("Custom/Player",
        ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("_ChestTex", ShaderPropertyType.Texture),
        ("_ChestBumpMap", ShaderPropertyType.Texture), ("_ChestMetal", ShaderPropertyType.Texture), ("_LegsTex", ShaderPropertyType.Texture));

    private readonly List<GameObject> _items = new List<GameObject>();
    private readonly Texture2D _atlas = new Texture2D(IconSize * AtlasCells, IconSize * AtlasCells, TextureFormat.RGBA32, false) { name = "IconAtlas" };
    private readonly Color32[] _atlasPixels = new Color32[IconSize * AtlasCells * IconSize * AtlasCells];
    private int _icons;

    public static StandInWorld Build()
    {
        var w = new StandInWorld();
        w.ZNet = new GameObject("_ZNet").AddComponent<ZNet>();
        w.EnvMan = new GameObject("_EnvMan").AddComponent<EnvMan>();

        var leather = new Color(0.45f, 0.29f, 0.17f);
        var leatherChest = w.Item("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, 2, leather, leather);
        BodyPaint(leatherChest, "_ChestTex", Mask(leather, p => p.Part == Part.Torso && p.Along >= 0.93f || IsArm(p) && p.Along < 0.36f));
        w.Worn(leatherChest, "LeatherSkirt", Body(0.03f, torso: (0.78f, 0.98f)), Cloth("LeatherSkirt", leather, null));
        var leatherLegs = w.Item("ArmorLeatherLegs", ItemDrop.ItemData.ItemType.Legs, 2, leather, leather);
        BodyPaint(leatherLegs, "_LegsTex", Mask(leather, p => IsLeg(p) && p.Along > 0.1f));
        var leatherHelmet = w.Item("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 2, leather, leather);
        w.Worn(leatherHelmet, "LeatherCap", null, Cloth("LeatherCap", leather, null), "attach");

        var rags = new Color(0.55f, 0.5f, 0.4f);
        var ragsChest = w.Item("ArmorRagsChest", ItemDrop.ItemData.ItemType.Chest, 1, rags, rags);
        BodyPaint(ragsChest, "_ChestTex", Mask(rags, p => p.Part == Part.Torso && p.Along >= 0.95f));
        w.Worn(ragsChest, "RagsSkirt", Body(0.03f, torso: (0.8f, 0.98f)), Cloth("RagsSkirt", rags, null));
        var ragsLegs = w.Item("ArmorRagsLegs", ItemDrop.ItemData.ItemType.Legs, 1, rags, rags);
        BodyPaint(ragsLegs, "_LegsTex", Mask(rags, p => IsLeg(p) && p.Along > 0.5f));

        // A long padded coat with no sleeves and no body paint of its own.
        var padded = new Color(0.62f, 0.55f, 0.4f);
        var cuirass = w.Item("ArmorPaddedCuirass", ItemDrop.ItemData.ItemType.Chest, 18, padded, padded);
        w.Worn(cuirass, "PaddedCuirass", Body(0.025f, torso: (0.6f, 1.52f)), Cloth("PaddedCuirass", padded, null));

        var tunic = new Color(0.3f, 0.38f, 0.5f);
        var tunic1 = w.Item("ArmorTunic1", ItemDrop.ItemData.ItemType.Chest, 1, tunic, tunic);
        w.Worn(tunic1, "Tunic", Body(0.015f, torso: (0.8f, 1.52f), arms: 0.36f), Cloth("Tunic", tunic, null));

        // A fur coat with light fur at the hem, collar and cuffs, which glows.
        var hide = new Color(0.2f, 0.19f, 0.2f);
        var fur = new Color(0.86f, 0.84f, 0.8f);
        var fenring = w.Item("ArmorFenringChest", ItemDrop.ItemData.ItemType.Chest, 20, hide, fur);
        BodyPaint(fenring, "_ChestTex", Mask(hide, p => p.Part == Part.Torso && p.Along >= 0.93f || IsArm(p) && p.Along < 0.71f));
        var fenringCoat = Cloth("FenringCoat", hide, p => p.Part == Part.Torso && (p.Along < 0.8f || p.Along > 1.44f) || IsArm(p) && p.Along > 0.62f ? fur : (Color?)null);
        fenringCoat.EnableKeyword("_EMISSION");
        fenringCoat.SetColor("_EmissionColor", new Color(0.8f, 0.3f, 0.1f));
        fenringCoat.SetTexture("_EmissionMap", fenringCoat.GetTexture("_MainTex"));
        w.Worn(fenring, "FenringCoat", Body(0.03f, torso: (0.7f, 1.52f), arms: 0.7f), fenringCoat);

        var wolf = new Color(0.5f, 0.52f, 0.55f);
        var wolfLegs = w.Item("ArmorWolfLegs", ItemDrop.ItemData.ItemType.Legs, 20, wolf, wolf);
        BodyPaint(wolfLegs, "_LegsTex", Mask(wolf, p => IsLeg(p) && p.Along > 0.1f));
        w.Worn(wolfLegs, "WolfTrousers", Body(0.015f, legs: 0.1f), Cloth("WolfTrousers", wolf, null));

        // The Yule hat is red both ways: the cone by its tint, the brim by its texture.
        var red = new Color(0.72f, 0.1f, 0.12f);
        var yule = w.Item("HelmetYule", ItemDrop.ItemData.ItemType.Helmet, 1, red, fur);
        var cone = Cloth("YuleHat", new Color(0.9f, 0.88f, 0.86f), null);
        cone.SetColor("_Color", red);
        w.Worn(yule, "YuleHat", null, cone, "attach");
        w.Worn(yule, "YuleHatBrim", null, Cloth("YuleHatBrim", red, p => p.Part == Part.Head && p.Along < 1.55f ? fur : (Color?)null), "attach");
        var straw = new Color(0.85f, 0.72f, 0.4f);
        w.Worn(w.Item("HelmetStrawHat", ItemDrop.ItemData.ItemType.Helmet, 1, straw, straw), "StrawHat", null, Cloth("StrawHat", straw, null), "attach");

        foreach (var (name, colour) in new[] {
            ("LeatherScraps", leather), ("DeerHide", new Color(0.6f, 0.42f, 0.25f)), ("Raspberry", new Color(0.8f, 0.1f, 0.2f)),
            ("Blueberries", new Color(0.2f, 0.25f, 0.7f)), ("Dandelion", new Color(0.95f, 0.85f, 0.1f)), ("FirCone", new Color(0.4f, 0.3f, 0.15f)),
            ("Coal", new Color(0.1f, 0.1f, 0.1f)), ("Feathers", new Color(0.9f, 0.9f, 0.9f)), ("Wood", new Color(0.55f, 0.4f, 0.25f)) })
            w.Item(name, ItemDrop.ItemData.ItemType.Material, 0, colour, colour);
        w._atlas.SetPixels32(w._atlasPixels);
        w._atlas.Apply(false, true);

        var workbench = new GameObject("piece_workbench");
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";

        var db = new GameObject("_GameMain");
        db.SetActive(false);
        w.ObjectDB = db.AddComponent<ObjectDB>();
        w.ObjectDB.m_items.AddRange(w._items);
        w.ObjectDB.m_recipes.Add(w.VanillaRecipe(leatherChest, workbench, ("LeatherScraps", 6, 2), ("DeerHide", 2, 1)));
        w.ObjectDB.m_recipes.Add(w.VanillaRecipe(leatherLegs, workbench, ("LeatherScraps", 6, 2), ("DeerHide", 2, 1)));
        w.ObjectDB.m_recipes.Add(w.VanillaRecipe(leatherHelmet, workbench, ("LeatherScraps", 4, 1), ("DeerHide", 1, 1)));

        var scene = new GameObject("_NetScene");
        scene.SetActive(false);
        w.ZNetScene = scene.AddComponent<ZNetScene>();
        w.ZNetScene.m_prefabs.AddRange(w._items);
        w.ZNetScene.m_prefabs.Add(workbench);

        var player = new GameObject("Player");
        w.Player = player.AddComponent<Player>();
        var visual = new GameObject("body");
        visual.transform.SetParent(player.transform, false);
        var body = visual.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Body(0f, torso: (0.9f, 1.5f), arms: 0.8f, legs: 0.04f, head: true);
        body.sharedMaterial = new Material(PlayerShader) { name = "PlayerBody" };
        body.sharedMaterial.SetTexture("_MainTex", Paint("PlayerSkin", p => p.Part != Part.None ? new Color(0.87f, 0.68f, 0.55f) : (Color?)null));
        body.sharedMaterial.SetColor("_Color", Color.white);
        body.bones = Armature(player.transform);
        body.rootBone = body.bones[0];
        player.AddComponent<VisEquipment>().m_bodyModel = body;
        Player.m_localPlayer = w.Player;
        return w;
    }

    private static bool IsArm(Place p) => p.Part == Part.LeftArm || p.Part == Part.RightArm;

    private static bool IsLeg(Place p) => p.Part == Part.LeftLeg || p.Part == Part.RightLeg;

    private GameObject Item(string name, ItemDrop.ItemData.ItemType type, float armor, Color main, Color accent)
    {
        var go = new GameObject(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_armor = armor;
        shared.m_armorPerLevel = armor > 0 ? 2 : 0;
        shared.m_maxQuality = armor > 0 ? 4 : 1;
        shared.m_icons = new[] { Icon(name, type, main, accent) };
        // The model lying on the ground hangs right under the root.
        new GameObject("model").transform.SetParent(go.transform, false);
        _items.Add(go);
        return go;
    }

    /// <summary>A worn part; one with a mesh is skinned to the item's own copy of the skeleton.</summary>
    private void Worn(GameObject item, string part, Mesh mesh, Material material, string attachName = "attach_skin")
    {
        var attach = item.transform.Find(attachName);
        if (attach == null)
        {
            attach = new GameObject(attachName).transform;
            attach.SetParent(item.transform, false);
        }
        var go = new GameObject(part);
        go.transform.SetParent(attach, false);
        Renderer r;
        if (mesh != null)
        {
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = Armature(item.transform);
            smr.rootBone = smr.bones[0];
            r = smr;
        }
        else r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        var ground = item.transform.Find("model").gameObject;
        if (ground.GetComponent<MeshRenderer>() == null) ground.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static Transform[] Armature(Transform parent)
    {
        var armature = new GameObject("Armature");
        armature.transform.SetParent(parent, false);
        var bones = new Transform[BoneNames.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(BoneNames[i]).transform;
            bones[i].SetParent(armature.transform, false);
        }
        return bones;
    }

    private static void BodyPaint(GameObject item, string channel, Texture2D tex)
    {
        var m = new Material(PlayerShader) { name = item.name + "_body" };
        m.SetTexture(channel, tex);
        if (channel == "_ChestTex")
        {
            m.SetTexture("_ChestBumpMap", Paint(item.name + "_bump", p => new Color(0.5f, 0.5f, 1f)));
            m.SetTexture("_ChestMetal", Paint(item.name + "_metal", p => new Color(0.1f, 0.1f, 0.1f)));
        }
        item.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial = m;
    }

    private Recipe VanillaRecipe(GameObject item, GameObject station, params (string Item, int Amount, int PerLevel)[] resources)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item.GetComponent<ItemDrop>();
        recipe.m_craftingStation = recipe.m_repairStation = station.GetComponent<CraftingStation>();
        var reqs = new List<Piece.Requirement>();
        foreach (var res in resources)
            reqs.Add(new Piece.Requirement { m_amount = res.Amount, m_amountPerLevel = res.PerLevel, m_resItem = _items.Find(i => i.name == res.Item).GetComponent<ItemDrop>() });
        recipe.m_resources = reqs.ToArray();
        return recipe;
    }

    // ---------------------------------------------------------------- meshes

    /// <summary>
    /// A body-shaped mesh of tubes, pushed out by offset: the torso between two heights, the
    /// arms out to a distance from the middle, the legs down to a height, and the head.
    /// </summary>
    private static Mesh Body(float offset, (float Low, float High)? torso = null, float arms = 0f, float legs = 0f, bool head = false)
    {
        var b = new MeshBuilder();
        if (torso != null)
            b.Tube(24, torso.Value.Low, torso.Value.High, 0.05f, Part.Torso, (a, y) =>
            {
                var n = new Vector3(MathF.Sin(a) / TorsoRx, 0f, MathF.Cos(a) / TorsoRz).normalized;
                return (new Vector3(MathF.Sin(a) * TorsoRx, y, MathF.Cos(a) * TorsoRz) + n * offset, n);
            }, y => y < 1.12f ? 0 : y < 1.42f ? 1 : 2);
        foreach (int side in new[] { -1, 1 })
        {
            if (arms > 0f)
                b.Tube(12, 0.17f, arms, 0.04f, side < 0 ? Part.LeftArm : Part.RightArm, (a, s) =>
                {
                    var n = new Vector3(0f, MathF.Sin(a), MathF.Cos(a));
                    return (new Vector3(side * s, ShoulderY, 0f) + n * (ArmRadius + offset), n);
                }, s => (side < 0 ? 4 : 7) + (s < 0.46f ? 0 : s < 0.71f ? 1 : 2));
            if (legs > 0f)
                b.Tube(16, 0.98f, legs, 0.04f, side < 0 ? Part.LeftLeg : Part.RightLeg, (a, y) =>
                {
                    var n = new Vector3(MathF.Sin(a), 0f, MathF.Cos(a));
                    return (new Vector3(side * LegX, y, 0f) + n * (LegRadius + offset), n);
                }, y => (side < 0 ? 10 : 13) + (y > 0.52f ? 0 : y > 0.09f ? 1 : 2));
        }
        if (head)
            b.Tube(16, HeadLow, HeadLow + HeadSpan, 0.04f, Part.Head, (a, y) =>
            {
                var n = new Vector3(MathF.Sin(a), 0f, MathF.Cos(a));
                return (new Vector3(0f, y, 0f) + n * (HeadRadius + offset), n);
            }, y => 3);
        return b.Build();
    }

    private class MeshBuilder
    {
        private readonly List<Vector3> _vertices = new List<Vector3>(), _normals = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<BoneWeight> _weights = new List<BoneWeight>();
        private readonly List<int> _triangles = new List<int>();

        /// <summary>Rings from one "along" value to another; ring(angle, along) gives a point and its normal, angle 0 at the front.</summary>
        public void Tube(int around, float from, float to, float step, Part part, Func<float, float, (Vector3, Vector3)> ring, Func<float, int> bone)
        {
            int rings = Math.Max(1, (int)Math.Ceiling(Math.Abs(to - from) / step)), start = _vertices.Count;
            for (int r = 0; r <= rings; r++)
            {
                float along = from + (to - from) * r / rings;
                for (int k = 0; k <= around; k++)
                {
                    float a = -MathF.PI + 2f * MathF.PI * k / around;
                    var (pos, normal) = ring(a, along);
                    _vertices.Add(pos);
                    _normals.Add(normal);
                    _uv.Add(UvOf(part, along, a));
                    _weights.Add(new BoneWeight { boneIndex0 = bone(along), weight0 = 1f });
                }
            }
            for (int r = 0; r < rings; r++)
                for (int k = 0; k < around; k++)
                {
                    int i = start + r * (around + 1) + k, j = i + around + 1;
                    _triangles.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
                }
        }

        public Mesh Build()
        {
            var bindposes = new Matrix4x4[BonePositions.Length];
            for (int i = 0; i < bindposes.Length; i++) bindposes[i] = Matrix4x4.Translate(BonePositions[i] * -1f);
            return new Mesh
            {
                name = "StandInBody", vertices = _vertices.ToArray(), normals = _normals.ToArray(), uv = _uv.ToArray(),
                boneWeights = _weights.ToArray(), triangles = _triangles.ToArray(), bindposes = bindposes,
            };
        }
    }

    private static Vector2 UvOf(Part part, float along, float angle)
    {
        var r = PartUv[(int)part];
        float around = (angle + MathF.PI) / (2f * MathF.PI);
        switch (part)
        {
            case Part.Torso: return new Vector2(r.x + r.width * around, r.y + r.height * (along - TorsoLow) / TorsoSpan);
            case Part.Head: return new Vector2(r.x + r.width * around, r.y + r.height * (along - HeadLow) / HeadSpan);
            case Part.LeftArm:
            case Part.RightArm: return new Vector2(r.x + r.width * (along - ArmStart) / ArmSpan, r.y + r.height * around);
            default: return new Vector2(r.x + r.width * around, r.y + r.height * along);
        }
    }

    // ---------------------------------------------------------------- textures

    private struct Place
    {
        public Part Part;
        public float Along, Angle;
    }

    // The inverse of UvOf: which part, and where on it, a texture coordinate paints.
    private static Place PlaceOf(float u, float v)
    {
        for (int i = 1; i < PartUv.Length; i++)
        {
            var r = PartUv[i];
            float lu = (u - r.x) / r.width, lv = (v - r.y) / r.height;
            if (lu < 0f || lu > 1f || lv < 0f || lv > 1f) continue;
            var part = (Part)i;
            bool arm = part == Part.LeftArm || part == Part.RightArm;
            float along = part == Part.Torso ? TorsoLow + lv * TorsoSpan : part == Part.Head ? HeadLow + lv * HeadSpan : arm ? ArmStart + lu * ArmSpan : lv;
            return new Place { Part = part, Along = along, Angle = (arm ? lv : lu) * 2f * MathF.PI - MathF.PI };
        }
        return new Place();
    }

    /// <summary>A texture over the shared layout, with some shading; paint gives null where it is transparent.</summary>
    private static Texture2D Paint(string name, Func<Place, Color?> paint)
    {
        var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true) { name = name };
        var px = new Color32[TexSize * TexSize];
        for (int y = 0; y < TexSize; y++)
            for (int x = 0; x < TexSize; x++)
            {
                var c = paint(PlaceOf((x + 0.5f) / TexSize, (y + 0.5f) / TexSize));
                if (c != null) px[y * TexSize + x] = Shaded(c.Value, x, y);
            }
        tex.SetPixels32(px);
        // Game textures live on the graphics card only.
        tex.Apply(true, true);
        return tex;
    }

    private static Texture2D Mask(Color colour, Func<Place, bool> covers) => Paint("BodyPaint", p => covers(p) ? colour : (Color?)null);

    private static Material Cloth(string name, Color colour, Func<Place, Color?> trim)
    {
        var m = new Material(ArmorShader) { name = name };
        m.SetTexture("_MainTex", Paint(name, p => p.Part == Part.None ? (Color?)null : trim?.Invoke(p) ?? colour));
        m.SetColor("_Color", Color.white);
        m.SetFloat("_Cutoff", 0f);
        return m;
    }

    // Light and shadow: coarse blotches and a fine grain.
    private static Color32 Shaded(Color c, int x, int y)
    {
        float k = 0.72f + 0.22f * Noise(x / 16, y / 16) + 0.12f * Noise(x, y);
        return new Color32(Byte(c.r * k), Byte(c.g * k), Byte(c.b * k), 255);
    }

    private static float Noise(int x, int y)
    {
        uint h = (uint)(x * 374761393 + y * 668265263);
        h = (h ^ (h >> 13)) * 1274126177;
        return (h ^ (h >> 16)) % 1024 / 1023f;
    }

    private static byte Byte(float f) => (byte)Math.Clamp(f * 255f + 0.5f, 0f, 255f);

    /// <summary>An icon cut from the shared atlas: a chest, legs, hat or lump outline in the item's colours.</summary>
    private Sprite Icon(string name, ItemDrop.ItemData.ItemType type, Color main, Color accent)
    {
        int cx = _icons % AtlasCells * IconSize, cy = _icons / AtlasCells * IconSize, stride = IconSize * AtlasCells;
        _icons++;
        for (int y = 0; y < IconSize; y++)
            for (int x = 0; x < IconSize; x++)
            {
                Color? c = null;
                switch (type)
                {
                    case ItemDrop.ItemData.ItemType.Chest:
                        if (x >= 18 && x < 46 && y >= 6 && y < 52 || x >= 6 && x < 58 && y >= 38 && y < 52) c = (x - 32) * (x - 32) + (y - 54) * (y - 54) < 64 ? (Color?)null : main;
                        break;
                    case ItemDrop.ItemData.ItemType.Legs:
                        if (x >= 18 && x < 46 && (y >= 46 && y < 58 || y >= 4 && y < 46 && (x < 30 || x >= 34))) c = main;
                        break;
                    case ItemDrop.ItemData.ItemType.Helmet:
                        if (y >= 14 && y < 22 && x >= 8 && x < 56) c = accent;
                        else if (y >= 22 && (x - 32) * (x - 32) * 676 + (y - 22) * (y - 22) * 484 < 484 * 676) c = main;
                        break;
                    default:
                        if ((x - 32) * (x - 32) + (y - 28) * (y - 28) < 400) c = main;
                        break;
                }
                if (c != null) _atlasPixels[(cy + y) * stride + cx + x] = Shaded(c.Value, x, y);
            }
        var sprite = Sprite.Create(_atlas, new Rect(cx, cy, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }
}

using System.Linq;
using TreeWeakSpots;
using UnityEngine;

/// <summary>
/// The host's part: loads the plug-in as the mod loader does and builds the scene the game would.
/// </summary>
public static class Host
{
    public const float FrameTime = 1f / 30f;

    public static Plugin LoadPlugin()
    {
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public static ItemDrop.ItemData Item(string name, Skills.SkillType skill, ItemDrop.ItemData.ItemType type)
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = name;
        item.m_shared.m_skillType = skill;
        item.m_shared.m_itemType = type;
        return item;
    }

    public static ItemDrop.ItemData Axe()
    {
        return Item("Axe", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.OneHandedWeapon);
    }

    // The local player at the origin facing +z, with a body collider, the eye at 1.6 m and the
    // main camera there.
    public static Player MakePlayer(ItemDrop.ItemData rightHand)
    {
        var go = new GameObject("Player");
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        body.transform.localPosition = Vector3.up;
        body.AddComponent<BoxCollider>().size = new Vector3(0.8f, 2f, 0.8f);
        var eye = new GameObject("Eye");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = Vector3.up * 1.6f;

        Player player = go.AddComponent<Player>();
        player.m_eye = eye.transform;
        player.EquipItem(rightHand, false);
        Player.m_localPlayer = player;
        // The camera follows the eye, as the game's does.
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.transform.SetParent(eye.transform, false);
        return player;
    }

    // A log lying along x, its trunk a box mesh with a renderer and a collider.
    public static TreeLog MakeLog(Vector3 center, float length = 4f, float radius = 0.3f)
    {
        var go = new GameObject("Log");
        go.transform.position = center;
        TreeLog log = go.AddComponent<TreeLog>();
        var trunk = new GameObject("Trunk");
        trunk.transform.SetParent(go.transform, false);

        var mesh = new Mesh();
        mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3(
            (i & 1) == 0 ? -length / 2 : length / 2, (i & 2) == 0 ? -radius : radius, (i & 4) == 0 ? -radius : radius)).ToArray();
        mesh.RecalculateBounds();
        trunk.AddComponent<MeshFilter>().sharedMesh = mesh;
        trunk.AddComponent<MeshRenderer>();
        trunk.AddComponent<BoxCollider>().size = mesh.bounds.size;
        return log;
    }

    public static void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += FrameTime) Engine.Step(FrameTime);
    }

    // World positions of the bands shown now.
    public static Vector3[] Bands()
    {
        return Object.FindObjectsOfType<Light>().Where(l => l.name == "TreeWeakSpot").Select(l => l.transform.position).ToArray();
    }

    // The point along the log's axis farthest from every band.
    public static Vector3 Away(TreeLog log)
    {
        return Enumerable.Range(-17, 35).Select(i => log.transform.position + Vector3.right * (i / 10f))
            .OrderByDescending(p => Bands().Min(b => Mathf.Abs(b.x - p.x))).First();
    }

    // A swing through the game's TreeLog.Damage; returns the chop damage the log took.
    public static float Swing(Character attacker, TreeLog log, Vector3 point, Skills.SkillType skill = Skills.SkillType.WoodCutting)
    {
        var hit = new HitData { m_point = point, m_skill = skill };
        hit.m_damage.m_chop = 10f;
        hit.SetAttacker(attacker);
        float before = log.m_health;
        log.Damage(hit);
        return before - log.m_health;
    }
}

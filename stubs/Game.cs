// Stand-in for the game's own types that the mod uses: characters and their hands, hits, items,
// tree logs, blockers, the prefab registry, effect lists, sound effects and the damage numbers.
// Only what the mod and its host (the example, the tests) call; not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public EffectList m_critHitEffects;
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;

    // Puts the item, or nothing, in one hand.
    public void EquipItem(ItemDrop.ItemData item, bool leftHand)
    {
        if (leftHand) m_leftItem = item;
        else m_rightItem = item;
    }

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public GameObject m_hovering;
    public Transform m_eye;

    public GameObject GetHoverObject() { return m_hovering; }
    public Vector3 GetEyePoint() { return m_eye.position; }
}

public class Skills
{
    public enum SkillType { Pickaxes, WoodCutting, Axes }
}

public struct DamageTypes
{
    public float m_chop;

    public float GetTotalDamage() { return m_chop; }
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Skills.SkillType m_skill;
    private Character _attacker;

    public void SetAttacker(Character attacker) { _attacker = attacker; }
    public Character GetAttacker() { return _attacker; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { OneHandedWeapon, Shield, TwoHandedWeapon, TwoHandedWeaponLeft }

        public class SharedData
        {
            public string m_name;
            public Skills.SkillType m_skillType;
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;

    // Takes the hit's chop damage, shows it, and destroys the log once its health is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, hit.m_damage.m_chop);
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,    // white
        Weak,      // yellow: damage on a weak point
        Resistant  // red
    }

    public static DamageText instance;

    // What was shown: kind, place and number.
    public readonly List<(TextType type, Vector3 pos, float dmg)> m_shown = new List<(TextType type, Vector3 pos, float dmg)>();

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, float dmg) { m_shown.Add((type, pos, dmg)); }
}

public class Heightmap : MonoBehaviour { }

public class WearNTear : MonoBehaviour { }

public class MineRock5 : MonoBehaviour { }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p != null && p.name == name); }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

// A sound effect component: one of its clips plays when the effect is spawned.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips;
}

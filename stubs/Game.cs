// Stand-in for the game's own assembly, which no registry serves: the types the plug-in patches
// and reads, with no namespace as in the game. DoMeleeAttack has no physics: the caller fills
// m_hitObjects with what the swing strikes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
}

public class Humanoid : Character
{
    public bool m_currentAttackIsSecondary;
}

public class Player : Humanoid
{
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Pickaxes
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared;
        public GameObject m_dropPrefab;

        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            TwoHandedWeaponLeft
        }

        public class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public float m_damage;
        }
    }
}

public class Attack
{
    // each hit past the first keeps this share of the damage
    private const double PenaltyPerExtraHit = 0.75;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public bool m_lowerDamagePerHit = true;
    public List<GameObject> m_hitObjects = new List<GameObject>();

    public class HitPoint
    {
        public GameObject go;
    }

    public void DoMeleeAttack()
    {
        List<HitPoint> hits = m_hitObjects.Select(o => new HitPoint { go = o }).ToList();
        foreach (HitPoint hitPoint in hits)
        {
            GameObject go = hitPoint.go;
            float damage = m_weapon.m_shared.m_damage;
            if (m_lowerDamagePerHit && hits.Count > 1)
            {
                damage *= (float)Math.Pow(PenaltyPerExtraHit, hits.Count - 1);
            }
            Character character = go.GetComponent<Character>();
            if (character != null)
            {
                character.m_health -= damage;
            }
        }
    }
}

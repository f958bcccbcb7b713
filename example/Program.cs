// Does the loader's and the game's part: loads the plug-in, then has a player's sword swing strike
// one creature, the ground and a rock, with the plug-in's rule on and then off.
using System;
using NoTerrainPenalty;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        Attack attack = new Attack
        {
            m_character = new GameObject("Player").AddComponent<Player>(),
            m_weapon = new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
                    m_skillType = Skills.SkillType.Swords,
                    m_damage = 40f
                },
                m_dropPrefab = new GameObject("SwordIron")
            }
        };
        Character boar = new GameObject("Boar").AddComponent<Character>();
        attack.m_hitObjects.AddRange(new[] { boar.gameObject, new GameObject("Ground"), new GameObject("Rock") });

        Swing(attack, boar, "Enabled = true ");
        plugin.Config.Bind("General", "Enabled", true, null).Value = false;
        Swing(attack, boar, "Enabled = false");
    }

    private static void Swing(Attack attack, Character creature, string setting)
    {
        float health = creature.m_health;
        attack.DoMeleeAttack();
        Console.WriteLine($"{setting}: SwordIron (40 damage) struck a boar, the ground and a rock; the boar took {health - creature.m_health}");
    }
}

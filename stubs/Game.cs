// Stand-in for the game's own classes that the plugin and the start use: their data, and the little
// behaviour that a job passes through. Not the game: no combat, regeneration, movement or saving.
// The methods that the plugin patches are marked NoInlining, so that the patches take hold.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = new List<GameObject>(other.m_items);

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// This always appends, with no stacking, grid slot or weight check, unlike the game's AddItem,
    /// which returns whether the item fit.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Character : MonoBehaviour
{
    public HitData m_lastHit;
    protected SEMan m_seman;

    protected virtual void Awake() => m_seman = new SEMan(this);

    public SEMan GetSEMan() => m_seman;

    public virtual bool IsPlayer() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
}

public class Player : Character
{
    private static readonly List<Player> s_players = new List<Player>();

    private readonly Inventory m_inventory = new Inventory();
    private Skills m_skills;
    public float m_adrenaline;

    protected override void Awake()
    {
        base.Awake();
        m_skills = gameObject.AddComponent<Skills>();
        s_players.Add(this);
    }

    private void OnDestroy() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public Inventory GetInventory() => m_inventory;

    public Skills GetSkills() => m_skills;

    public void AddAdrenaline(float v) => m_adrenaline += v;

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
}

public class Skills : MonoBehaviour
{
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public enum SkillType
    {
        None,
        Swords,
        Blocking,
        Dodge
    }

    public void SetSkillLevel(SkillType skillType, float level) => m_levels[skillType] = level;

    /// <summary>The level over 100.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(SkillType skillType)
    {
        m_levels.TryGetValue(skillType, out float level);
        return level / 100f;
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public void AddStatusEffect(StatusEffect statusEffect)
    {
        // The given instance itself is added, even twice, unlike the game, which clones the effect
        // and adds no second effect of the same name.
        m_statusEffects.Add(statusEffect);
        statusEffect.Setup(m_character);
    }

    public void RemoveStatusEffect(int nameHash)
    {
        StatusEffect statusEffect = m_statusEffects.Find(effect => effect.name.GetStableHashCode() == nameHash);
        if (statusEffect == null) return;
        statusEffect.Stop();
        m_statusEffects.Remove(statusEffect);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToArray())
            statusEffect.UpdateStatusEffect(dt);
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(effect => effect.name.GetStableHashCode() == nameHash);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_activationAnimation = "";
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public MessageHud.MessageType m_startMessageType;
    public MessageHud.MessageType m_stopMessageType;
    public float m_ttl;
    protected Character m_character;

    public virtual void Setup(Character character) => m_character = character;

    /// <summary>
    /// This does nothing, and SEMan.Update removes no effect, so an m_ttl never runs out here,
    /// unlike the game, where an effect counts its time and is removed once done.
    /// </summary>
    public virtual void UpdateStatusEffect(float dt)
    {
    }

    public virtual void Stop()
    {
    }

    public virtual string GetTooltipString() => m_tooltip;

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_healthUpFront;
    public float m_staminaUpFront;
    public float m_eitrUpFront;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
    public float m_healthPerTick;
    public float m_tickInterval;
    public float m_staminaDrainPerSec;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public Vector3 m_jumpModifier;
    public float m_fallDamageModifier;
    public float m_maxMaxFallSpeed;
    public float m_windMovementModifier;
    public float m_windRunStaminaModifier;
    public float m_armorMultiplier;
    public float m_addArmor;
    public float m_runStaminaUseModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_blockStaminaUseFlatValue;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_runStaminaDrainModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_adrenalineUpFront;
    public float m_adrenalineModifier;
    public float m_staggerModifier;
    public float m_timedBlockBonus;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_addMaxCarryWeight;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public HitData.DamageTypes m_percentigeDamageModifiers;
}

public class HitData
{
    public DamageTypes m_damage;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public enum DamageType
    {
        Blunt,
        Slash,
        Pierce,
        Fire,
        Frost,
        Lightning
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }
}

public class EffectList
{
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft
    }
}

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        // This gives other numbers than the game's GetStableHashCode, which mixes characters in
        // two alternating sums, so hashes from here do not match the game's.
        int hash = 5381;
        foreach (char c in str)
            hash = unchecked(hash * 33 + c);
        return hash;
    }
}

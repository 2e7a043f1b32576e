/*
 * Gives a status effect whose health regen, stamina regen and movement speed values switch between
 * a bonus and neutral, depending on whether the character has a Wet status effect right now. Setup
 * and every UpdateStatusEffect call run the base method first and then recompute the values, so
 * the bonus follows Wet on and off while this effect keeps running. The Wet test first calls the
 * status manager's HaveStatusEffect(int) through reflection. If that method is missing, throws or
 * returns false, the code scans the manager's m_statusEffects list by name.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ViableTrinkets
{
    /// <summary>
    /// While the 'Wet' status effect is active:
    /// - Health and stamina regen increased by RegenBonus
    /// - Movement speed increased by SpeedBonus
    /// </summary>
    public class SE_FinsOfDestiny : SE_Stats
    {
        /// <summary>
        /// Added to 1 to make the regen multiplier, so 1 gives double regen while wet; TrinketData
        /// overwrites it with the config percent divided by 100.
        /// </summary>
        public float RegenBonus = 1f;           //  100%
        /// <summary>
        /// Used as the speed modifier as it stands while wet: 0.2 means +20%, and dry means 0.
        /// </summary>
        public float SpeedBonus = 0.2f;         // 20%

        /// <summary>
        /// Computed once per type and passed to HaveStatusEffect as its only argument.
        /// </summary>
        static readonly int wetHash = "Wet".GetStableHashCode();

        /// <summary>
        /// Static cache of the reflected list field, filled on first use and shared by every
        /// instance.
        /// </summary>
        static FieldInfo statusEffectsField;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            ApplyWetState();
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            // Running it in Setup as well means the values are right before the first update tick.
            ApplyWetState();
        }

        private void ApplyWetState()
        {
            bool wet = IsCharacterWet();
            // Example: RegenBonus 0.5 gives 1.5 while wet and falls back to exactly 1 when dry.
            m_healthRegenMultiplier = wet ? (1 + RegenBonus) : 1f;
            m_staminaRegenMultiplier = wet ? (1 + RegenBonus) : 1f;

            m_speedModifier = wet ? SpeedBonus : 0f;
        }

        /// <summary>
        /// Checks the character's status effects for 'Wet', first by hash, then by name.
        /// </summary>
        private bool IsCharacterWet()
        {
            // With no character or status manager the effect counts as dry, so every bonus stays
            // neutral.
            if (m_character == null) return false;
            SEMan seMan = m_character.GetSEMan();
            if (seMan == null) return false;

            try
            {
                MethodInfo hasEffectMethod = typeof(SEMan).GetMethod("HaveStatusEffect",
                    new Type[] { typeof(int) });
                if (hasEffectMethod != null)
                {
                    object result = hasEffectMethod.Invoke(seMan, new object[] { wetHash });
                    // Only a boxed true ends the search here; false, null or any other result
                    // falls through to the list scan.
                    if (result is true) return true;
                }
            }
            catch
            {
            }

            try
            {
                if (statusEffectsField == null)
                {
                    statusEffectsField = typeof(SEMan).GetField("m_statusEffects",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (statusEffectsField == null) return false;
                System.Collections.IList effects = statusEffectsField.GetValue(seMan) as System.Collections.IList;
                if (effects == null) return false;
                for (int i = 0; i < effects.Count; i++)
                {
                    StatusEffect effect = effects[i] as StatusEffect;
                    if (effect == null) continue;
                    string n = effect.name ?? "";
                    string t = effect.m_name ?? "";
                    // Case-insensitive substring test on both the object name and m_name, so any
                    // effect whose name contains Wet anywhere counts as wet.
                    if (n.IndexOf("Wet", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    if (t.IndexOf("Wet", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}

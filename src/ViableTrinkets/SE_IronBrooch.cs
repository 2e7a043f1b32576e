/*
 * Tracks which characters have an iron brooch effect through a static set: Setup and each update
 * add to it, and Stop removes from it. It also renders a tooltip from three display percentages.
 * Other code asks IsActiveOn whether the blocking bonus applies. The armour and speed values live
 * in the inherited SE_Stats fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ViableTrinkets
{
    /// <summary>
    /// TrinketIronHealth:
    /// - Block bonus while active
    /// - Armour and movement speed modifiers
    /// </summary>
    public class SE_IronBrooch : SE_Stats
    {
        // Characters with this effect active.
        private static readonly HashSet<Character> ActiveOn = new HashSet<Character>();

        // Values shown in the tooltip.
        public float DisplayArmorPct = 50f;
        /// <summary>
        /// Raw percent values for text only; the real armour and speed numbers are set separately
        /// in m_armorMultiplier and m_speedModifier.
        /// </summary>
        public float DisplayMovePct = -10f;
        public float DisplayBlockPct = 50f;

        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character != null) ActiveOn.Add(character);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Adding again each tick changes nothing in a set, and it puts back a character that
            // was missing.
            if (m_character != null) ActiveOn.Add(m_character);
        }

        public override void Stop()
        {
            // Taking the character out on stop makes IsActiveOn return false for it.
            if (m_character != null) ActiveOn.Remove(m_character);
            base.Stop();
        }

        // ==================================================================
        // Utility
        // ==================================================================

        internal static bool IsActiveOn(Character c)
        {
            return c != null && ActiveOn.Contains(c);
        }

        public override string GetTooltipString()
        {
            string move = DisplayMovePct.ToString("0");
            // Only positive values get an explicit plus. A negative value keeps its own minus and
            // zero has no sign, so -10 shows as -10% and 50 as +50%.
            if (DisplayMovePct > 0f) move = "+" + move;
            string blockStr = DisplayBlockPct.ToString("0");
            if (DisplayBlockPct > 0f) blockStr = "+" + blockStr;
            string armorStr = DisplayArmorPct.ToString("0");
            if (DisplayArmorPct > 0f) armorStr = "+" + armorStr;
            // The leading Block armour text also lets TrinketData.IsIronBroochEffect recognise
            // this effect by its tooltip.
            return $"Block armour: {blockStr}%\nArmour: {armorStr}%\nMovement speed: {move}%\nEffect duration: {m_ttl:0}";
        }
    }
}

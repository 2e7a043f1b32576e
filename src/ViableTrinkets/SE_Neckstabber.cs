using UnityEngine;

namespace ViableTrinkets
{
    /// <summary>
    /// TrinketBloodGoldHealth:
    /// - Adds flat poison damage to attacks
    /// </summary>
    public class SE_Neckstabber : SE_Stats
    {
        public float FlatPoison = 120f;

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            hitData.m_damage.m_poison += FlatPoison;
        }
    }
}

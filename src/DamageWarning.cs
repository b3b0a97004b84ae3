/*
 * Times a blinking warning for Medium damage. Cycle counts whole 4-second periods since
 * WarningSince, or returns -1 for any other grade. Flash is lit for two 0.2-second pulses at the
 * start of each period.
 */
using UnityEngine;

namespace FentaTra
{
    public static class DamageWarning
    {
        public const float Period = 4f;

        public static int Cycle(DamageState damage, float time)
        {
            return damage.Grade != DamageGrade.Medium
                ? -1
                : Mathf.FloorToInt(Mathf.Max(0f, time - damage.WarningSince) / Period);
        }

        public static bool Flash(DamageState damage, float time)
        {
            if (damage.Grade != DamageGrade.Medium) return false;
            var phase = Mathf.Repeat(Mathf.Max(0f, time - damage.WarningSince), Period);
            return phase < 0.2f || (phase >= 0.4f && phase < 0.6f);
        }
    }
}

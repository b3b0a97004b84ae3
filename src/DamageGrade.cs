/*
 * Grades damage in four steps; an impact sound event pairs grade with relativeKph.
 */
namespace FentaTra
{
    public enum DamageGrade { None, Light, Medium, Severe }

    public struct ImpactSoundEvent { public DamageGrade grade; public float relativeKph; }
}

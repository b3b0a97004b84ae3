/*
 * Declares three tiers; None is the enum's zero, default value.
 */
namespace FentaTra
{
    public enum AITier { None, SuperProfessional, Professional }
}

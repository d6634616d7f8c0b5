using RoR2.Skills;

namespace BlastoiseSurvivor;

/// <summary>
/// Skill definition of Surf (special variant 1). BlastoiseContent.AddSurfVariant sets every field;
/// the type only gives the Surf variant its own SkillDef class.
/// </summary>
public sealed class SurfSkillDef : SkillDef
{
}

/*
 * Lists the three challenge kinds a run can assign for five waves.
 */
namespace CyberSurvivors
{
    public enum ChallengeKind { Melee, Airborne, Untouched }
}

// Stands in for the game's enum ACHIEVEMENTTYPE: the achievements a progress point or event can award.
public enum ACHIEVEMENTTYPE
{
    NONE,
    BeachBadge,
    TropicsBadge,
    AlpineBadge,
    MesaBadge,
    RootsBadge,
    VolcanoBadge,
    PeakBadge,
    TrapAchievement,
    SunAchievement
}

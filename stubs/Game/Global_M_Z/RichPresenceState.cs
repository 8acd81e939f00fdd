// Stands in for the game's enum RichPresenceState: what friends see the player doing.
public enum RichPresenceState
{
    Menu,
    Airport,
    Beach,
    Tropics,
    Roots,
    Alpine,
    Mesa,
    Caldera,
    Volcano,
    Citadel,
    Gloom,
    Peak,
}

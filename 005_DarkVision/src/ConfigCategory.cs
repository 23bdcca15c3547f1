/*
 * The two kinds of setting in ConfigSchema. Gameplay settings are synced from the server and taken
 * over from it while it enforces its config; Client settings stay local to each player.
 */
namespace DarkVision
{
    public enum ConfigCategory
    {
        Gameplay,
        Client
    }
}

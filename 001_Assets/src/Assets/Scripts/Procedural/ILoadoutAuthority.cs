/*
 * Declares a try-style loadout install that returns success plus a reason.
 */
namespace NomadGame.Fleet
{
    public interface ILoadoutAuthority
    {
        bool TryInstall(Loadout request, out string reason);
    }
}

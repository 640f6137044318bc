/*
 * Stand-in for the game's networking library: only whether this machine is the server, set by the host.
 */
namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer;
    }
}

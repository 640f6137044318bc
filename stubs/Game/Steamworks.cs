/*
 * Stand-in for the Steam client library: the signed-in account, set by the host (0 while none is).
 */
using System;

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class SteamUser
    {
        public static ulong SignedInId;

        public static CSteamID GetSteamID()
        {
            if (SignedInId == 0) throw new InvalidOperationException("no Steam account is signed in");
            return new CSteamID { m_SteamID = SignedInId };
        }
    }
}

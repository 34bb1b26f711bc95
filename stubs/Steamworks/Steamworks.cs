// Stand-in for Steamworks.NET (Steamworks), a sign-in and achievement service stand-in: a signed-in user whose set achievements are recorded and written to the console.
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value) => m_AppId = value;

        public static explicit operator AppId_t(uint value) => new AppId_t(value);
    }

    public static class SteamAPI
    {
        internal static bool running;

        // No Steam client can relaunch the game here: any real app id asks for a relaunch, app id 0 means "no check".
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => unOwnAppID.m_AppId != 0;

        public static bool Init()
        {
            running = true;
            Debug.Log("[Steam] signed in");
            return true;
        }

        public static void RunCallbacks() { }

        public static void Shutdown()
        {
            if (!running) return;
            running = false;
            Debug.Log("[Steam] shut down");
        }
    }

    public static class SteamUserStats
    {
        static readonly HashSet<string> achieved = new HashSet<string>();

        // Fails while the API is not initialized, as Steam does.
        public static bool SetAchievement(string pchName)
        {
            if (!SteamAPI.running) return false;
            if (achieved.Add(pchName)) Debug.Log("[Steam] achievement set: " + pchName);
            return true;
        }

        public static bool StoreStats() => SteamAPI.running;
    }

    public static class Packsize
    {
        public static bool Test() => true;
    }

    public static class DllCheck
    {
        public static bool Test() => true;
    }
}

// Stand-in for the mod library the plug-in depends on (plug-in id erne.zort.zortlib): its three events,
// and one call for the host to raise each.
using System;

namespace ZortLibrary
{
    public static class ZortLib
    {
        public static event Action OnceMenu;
        public static event Action OnceLobby;
        public static event Action OnceGame;

        public static void RaiseMenu() => OnceMenu?.Invoke();

        public static void RaiseLobby() => OnceLobby?.Invoke();

        public static void RaiseGame() => OnceGame?.Invoke();
    }
}

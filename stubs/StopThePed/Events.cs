// Stand-in for the StopThePed plug-in's API (not the real one): only the identification event that
// the plug-in's CompuPro feed subscribes to by reflection. StopThePedHost is the one class through
// which the host example and tests drive it.
using Rage;

namespace StopThePed.API
{
    public delegate void PedEvent(Ped ped);

    public static class Events
    {
        /// <summary>Raised when the officer asks a stopped ped for identification.</summary>
        public static event PedEvent askIdEvent;

        internal static void RaiseAskId(Ped ped)
        {
            PedEvent handlers = askIdEvent;
            if (handlers != null) handlers(ped);
        }

        internal static void Clear() { askIdEvent = null; }
    }

    /// <summary>Drives the stand-in: the officer asks a ped for ID.</summary>
    public static class StopThePedHost
    {
        /// <summary>Forgets every subscriber, as a fresh game would.</summary>
        public static void Reset() { Events.Clear(); }

        public static void AskForId(Ped ped) { Events.RaiseAskId(ped); }
    }
}

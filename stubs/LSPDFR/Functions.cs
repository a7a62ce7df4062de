// Stand-in for the police mod's API (not the real one): the plug-in base class, the traffic stop,
// pursuit and callout queries and ped personas the plug-in calls, kept as plain state.
// PoliceModHost is the one class through which the host example and tests drive it.
using System;
using System.Collections.Generic;
using System.Linq;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    /// <summary>What the police mod loads from a plug-in assembly.</summary>
    public abstract class Plugin
    {
        public abstract void Initialize();
        public abstract void Finally();
    }

    /// <summary>A handle to a traffic stop or a callout.</summary>
    public sealed class LHandle
    {
        internal LHandle(Ped suspect) { Suspect = suspect; }
        internal LHandle(Callout callout) { Callout = callout; AcceptanceState = CalloutAcceptanceState.Running; }
        internal Ped Suspect { get; private set; }
        public Callout Callout { get; private set; }
        internal CalloutAcceptanceState AcceptanceState { get; private set; }
    }

    /// <summary>A callout as its script set it up.</summary>
    public sealed class Callout
    {
        public string FriendlyName { get; internal set; }
        public string CalloutMessage { get; internal set; }
        public Vector3 CalloutPosition { get; internal set; }
    }

    public enum CalloutAcceptanceState
    {
        Running,
    }

    /// <summary>A zone of the game's world.</summary>
    public sealed class WorldZone
    {
        public string RealAreaName { get; internal set; }
    }

    public sealed class PedPursuitAttributes
    {
        public float AverageFightTime { get; set; }
        public float AverageSurrenderTime { get; set; }
    }

    public static class Functions
    {
        public static LHandle GetCurrentPullover() { return PoliceModHost.CurrentPullover; }
        public static Ped GetPulloverSuspect(LHandle pullover) { return pullover == null ? null : pullover.Suspect; }
        public static bool IsPlayerPerformingPullover() { return PoliceModHost.CurrentPullover != null; }
        public static Engine.Scripting.Entities.Persona GetPersonaForPed(Ped ped) { return PoliceModHost.GetPersona(ped); }
        public static bool IsPedACop(Ped ped) { return PoliceModHost.Cops.Contains(ped); }
        public static bool IsPedInPursuit(Ped ped) { return PoliceModHost.PedsInPursuit.Contains(ped); }
        public static LHandle GetCurrentCallout() { return PoliceModHost.CurrentCallout; }
        public static CalloutAcceptanceState GetCalloutAcceptanceState(LHandle callout) { return callout.AcceptanceState; }
        public static string GetCurrentAgencyScriptName() { return PoliceModHost.PlayerAgency; }

        /// <summary>The host world's zone nearest the position, or null where it has none.</summary>
        public static WorldZone GetZoneAtPosition(Vector3 position)
        {
            Zone nearest = World.Zones.OrderBy(z => Vector3.Distance(z.Point, position)).FirstOrDefault();
            return nearest == null ? null : new WorldZone { RealAreaName = nearest.Name };
        }

        public static PedPursuitAttributes GetPedPursuitAttributes(Ped ped)
        {
            PedPursuitAttributes attributes;
            if (!PoliceModHost.PursuitAttributes.TryGetValue(ped, out attributes))
            {
                attributes = new PedPursuitAttributes { AverageFightTime = 5f, AverageSurrenderTime = 5f };
                PoliceModHost.PursuitAttributes[ped] = attributes;
            }

            return attributes;
        }

        public static void SetPursuitDisableAIForPed(Ped ped, bool disable)
        {
            if (disable) PoliceModHost.PedsWithPursuitAIDisabled.Add(ped);
            else PoliceModHost.PedsWithPursuitAIDisabled.Remove(ped);
        }
    }

    /// <summary>
    /// Drives the stand-in: personas, cops and pursuits of the host's world, the player's agency,
    /// and the traffic stop and callout the police mod would start.
    /// </summary>
    public static class PoliceModHost
    {
        private static readonly string[] Forenames = { "Alex", "Jordan", "Casey", "Morgan", "Riley", "Taylor", "Jamie", "Drew" };
        private static readonly string[] Surnames = { "Walker", "Reyes", "Novak", "Hughes", "Patel", "Brennan", "Okafor", "Lindqvist" };
        private static readonly Dictionary<Ped, Engine.Scripting.Entities.Persona> Personas = new Dictionary<Ped, Engine.Scripting.Entities.Persona>();

        public static readonly HashSet<Ped> Cops = new HashSet<Ped>();
        public static readonly HashSet<Ped> PedsInPursuit = new HashSet<Ped>();
        public static readonly HashSet<Ped> PedsWithPursuitAIDisabled = new HashSet<Ped>();
        public static readonly Dictionary<Ped, PedPursuitAttributes> PursuitAttributes = new Dictionary<Ped, PedPursuitAttributes>();

        public static LHandle CurrentPullover { get; private set; }
        public static LHandle CurrentCallout { get; private set; }

        /// <summary>The script name of the agency the player is on duty with.</summary>
        public static string PlayerAgency { get; set; }

        public static void Reset()
        {
            Personas.Clear();
            Cops.Clear();
            PedsInPursuit.Clear();
            PedsWithPursuitAIDisabled.Clear();
            PursuitAttributes.Clear();
            CurrentPullover = null;
            CurrentCallout = null;
            PlayerAgency = null;
        }

        /// <summary>Starts a callout with the name, message and position its script would give; it runs at once.</summary>
        public static void StartCallout(string name, string message, Vector3 position)
        {
            CurrentCallout = new LHandle(new Callout { FriendlyName = name, CalloutMessage = message, CalloutPosition = position });
        }

        public static void SetPersona(Ped ped, Engine.Scripting.Entities.Persona persona) { Personas[ped] = persona; }

        /// <summary>A ped without a set persona gets one made up once, as the police mod does.</summary>
        public static Engine.Scripting.Entities.Persona GetPersona(Ped ped)
        {
            if (ped == null) return null;
            Engine.Scripting.Entities.Persona persona;
            if (!Personas.TryGetValue(ped, out persona))
            {
                Random random = new Random(Personas.Count * 7919 + 17);
                persona = new Engine.Scripting.Entities.Persona
                {
                    FullName = Forenames[random.Next(Forenames.Length)] + " " + Surnames[random.Next(Surnames.Length)],
                    Birthday = new DateTime(1960, 1, 1).AddDays(random.Next(365 * 40)),
                    Gender = ped.IsMale ? "Male" : "Female",
                    ELicenseState = "Valid",
                };
                Personas[ped] = persona;
            }

            return persona;
        }

        /// <summary>
        /// Starts a traffic stop on the nearest vehicle with a driver ahead of the player's car
        /// within 60 m: the vehicle stops and its driver is the suspect. Returns it, or null.
        /// </summary>
        public static Vehicle StartPullover()
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || player.CurrentVehicle == null) return null;
            Vehicle own = player.CurrentVehicle;
            Vehicle target = World.GetAllVehicles()
                .Where(v => v != own && v.HasDriver && v.DistanceTo(own.Position) <= 60f && own.GetPositionOffset(v.Position).Y > 0f)
                .OrderBy(v => v.DistanceTo(own.Position))
                .FirstOrDefault();
            if (target == null) return null;
            target.Velocity = Vector3.Zero;
            target.Driver.Tasks.Clear();
            CurrentPullover = new LHandle(target.Driver);
            return target;
        }
    }
}

namespace LSPD_First_Response.Engine.Scripting.Entities
{
    /// <summary>Who a ped is, as the police mod records it.</summary>
    public sealed class Persona
    {
        public string FullName { get; set; }
        public DateTime Birthday { get; set; }
        public string Gender { get; set; }
        public string ELicenseState { get; set; }
        public bool Wanted { get; set; }
    }
}

namespace LSPD_First_Response.Mod.Callouts
{
    /// <summary>Only makes the namespace exist; the plug-in names it and uses nothing in it.</summary>
    internal static class NamespaceMarker
    {
    }
}

/*
 * Listens, through reflection, to the identification events of the StopThePed and Policing
 * Redefined plugins whenever their types are loaded. It turns each such event into a cached person
 * record plus CAD session and shift-history entries. Tick retries provider discovery every 3.5
 * seconds of game time until each provider has at least one hooked event. Each hook is a delegate
 * compiled from an expression tree that matches the event's signature, boxes its arguments and
 * sends them, tagged "Source:EventName", into DispatchProviderEvent, which filters again to strict
 * person-identification names, resolves the subject ped, builds a record and writes it to the
 * context's DataStore. Shutdown removes the handlers it added and resets the flags so the next
 * Tick starts over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Rage;
using PatrolSuite.Core;
using PatrolSuite.Providers.Records;
using PatrolSuite.Utilities;

namespace PatrolSuite.CompuPro.Feeds
{
    /// <summary>
    /// CompuPro-owned feed adapter. Optional record/traffic providers report into this service,
    /// then CompuPro owns CAD DataStore history and shift-report cache updates.
    ///
    /// Suite contract: only explicit person identification events cache a person profile. This
    /// receiver never synthesizes records from generic ped stop/context events.
    /// </summary>
    public sealed class CompuProRecordFeedService
    {
        /// <summary>
        /// Pairs a reflected event with the exact delegate instance subscribed to it; removal in
        /// Shutdown must pass that same instance or the handler stays attached.
        /// </summary>
        private sealed class HookedEvent
        {
            public readonly EventInfo EventInfo;
            public readonly Delegate Handler;

            public HookedEvent(EventInfo eventInfo, Delegate handler)
            {
                EventInfo = eventInfo;
                Handler = handler;
            }
        }

        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// Every handler this service has added, in subscription order; read by IsAlreadyHooked to
        /// avoid double subscription and walked by Shutdown to unsubscribe.
        /// </summary>
        private readonly List<HookedEvent> _hooks = new List<HookedEvent>();
        private readonly Dictionary<string, uint> _recentIdIntakeKeys = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        private bool _started;
        /// <summary>
        /// Latches that stay true once a provider yielded at least one new hook, so Tick stops
        /// probing that provider; reset only by Shutdown.
        /// </summary>
        private bool _stpHooked;
        private bool _prHooked;
        /// <summary>
        /// Game time in milliseconds before which Tick will not probe again; ProbeProviders pushes
        /// it 3500 ms ahead each time it runs.
        /// </summary>
        private uint _nextProbeTime;
        /// <summary>
        /// Game time of the last ID-received log line, used to throttle that message to one per 3.5
        /// seconds; starts at 0.
        /// </summary>
        private uint _lastIdIntakeNoticeTime;
        private Ped _lastPed;
        private Vehicle _lastVehicle;
        /// <summary>
        /// Most recent ped and record accepted through the ID intake path.
        /// </summary>
        private CompuProPedRecord _lastPedRecord;
        private CompuProVehicleRecord _lastVehicleRecord;

        public CompuProRecordFeedService(PatrolSuiteContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Marks the service started and probes immediately, so providers already loaded are hooked
        /// without waiting for a Tick.
        /// </summary>
        public void Initialize()
        {
            _started = true;
            ProbeProviders();
        }

        /// <summary>
        /// Called repeatedly; lazily initializes on first use, then re-probes only for providers
        /// still unhooked and only once the 3500 ms window has passed. Right after a lazy
        /// Initialize the window was just reset, so the same Tick returns without probing twice.
        /// </summary>
        public void Tick()
        {
            if (!_started) Initialize();
            if (Game.GameTime < _nextProbeTime) return;
            if (!_stpHooked || !_prHooked) ProbeProviders();
        }

        /// <summary>
        /// Detaches every stored handler through the event's remove accessor, invoked with a null
        /// target because the provider events are looked up as static. A failure on one hook is
        /// swallowed so the rest are still removed.
        /// </summary>
        public void Shutdown()
        {
            for (int i = _hooks.Count - 1; i >= 0; i--)
            {
                try
                {
                    MethodInfo remove = _hooks[i].EventInfo.GetRemoveMethod(true);
                    if (remove != null) remove.Invoke(null, new object[] { _hooks[i].Handler });
                }
                catch { }
            }
            _hooks.Clear();
            _recentIdIntakeKeys.Clear();
            // Clearing the started flag and both hook latches lets a later Tick call Initialize
            // and subscribe afresh.
            _started = false;
            _stpHooked = false;
            _prHooked = false;
        }

        private void ProbeProviders()
        {
            // Sets the next retry time first, so a throw or a missing provider still waits 3.5 s
            // before the next attempt; e.g. a probe at game time 10000 allows the next one at
            // 13500.
            _nextProbeTime = Game.GameTime + 3500;
            if (!_stpHooked) _stpHooked = HookStopThePedEvents();
            if (!_prHooked) _prHooked = HookPolicingRedefinedEvents();
        }

        /// <summary>
        /// Picks the subject of an ID event: the first Ped found among the event arguments, else,
        /// only when the source names StopThePed, the nearest stopped or grabbed ped. Returns null
        /// for other sources or on any exception.
        /// </summary>
        private Ped ResolveProviderIdPed(string source, object[] args)
        {
            try
            {
                Ped ped = FirstPed(args);
                if (SafeEntity.Exists(ped)) return ped;

                // StopThePed's ID centre is not guaranteed to pass the stopped ped as the event arg.
                // Keep this fallback isolated to the strict identification event path only; it never
                // runs for generic stopped-ped/traffic-context feeds.
                if (!string.IsNullOrWhiteSpace(source) && source.IndexOf("StopThePed", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ResolveNearestStopThePedIdSubject();

                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scans every ped in the world for the one closest to the player, within 12.5 units, that
        /// StopThePed reports as stopped or grabbed; the player and dead peds are skipped.
        /// </summary>
        private Ped ResolveNearestStopThePedIdSubject()
        {
            try
            {
                Ped player = Game.LocalPlayer == null ? null : Game.LocalPlayer.Character;
                if (!SafeEntity.Exists(player)) return null;

                Ped best = null;
                // Starts above the 12.5 cutoff so the first qualifying ped always wins; a ped
                // whose distance cannot be measured gets 9999 and is therefore skipped.
                float bestDistance = 9999.0f;
                Ped[] peds = World.GetAllPeds();
                for (int i = 0; i < peds.Length; i++)
                {
                    Ped candidate = peds[i];
                    if (!SafeEntity.Exists(candidate) || candidate == player || candidate.IsDead) continue;

                    float distance;
                    try { distance = player.DistanceTo(candidate); } catch { distance = 9999.0f; }
                    // Requiring a strictly smaller distance keeps the earlier ped on a tie, e.g.
                    // two stopped peds both at 6.0 units leave the first one found as the subject.
                    if (distance > 12.5f || distance >= bestDistance) continue;

                    if (CallProviderPedBool("StopThePed.API.Functions", "isPedStopped", candidate) ||
                        CallProviderPedBool("StopThePed.API.Functions", "isPedGrabbed", candidate))
                    {
                        best = candidate;
                        bestDistance = distance;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Calls a static method taking exactly one Ped on a type located by full name, public or
        /// not. Any missing type or method, a thrown exception or a non-bool result yields false.
        /// </summary>
        private bool CallProviderPedBool(string typeName, string methodName, Ped ped)
        {
            try
            {
                if (!SafeEntity.Exists(ped) || string.IsNullOrWhiteSpace(typeName) || string.IsNullOrWhiteSpace(methodName)) return false;
                Type type = FindType(typeName);
                if (type == null) return false;
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { typeof(Ped) }, null);
                if (method == null) return false;
                object result = method.Invoke(null, new object[] { ped });
                return result is bool && (bool)result;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stores an accepted ID record: remembers it as the latest ped and record, then, if a
        /// DataStore exists, caches the profile, records an identified-ped session with the source,
        /// action and game time, and appends an "ID Received" shift-history line.
        /// </summary>
        private void CacheIdReceivedRecord(string source, string action, Ped ped, CompuProPedRecord record)
        {
            try
            {
                // Records without a usable full name are dropped here as well, so nothing reaches
                // the DataStore under a blank name.
                if (record == null || String.IsNullOrWhiteSpace(record.FullName)) return;

                _lastPed = ped;
                _lastPedRecord = record;

                if (_context != null && _context.DataStore != null)
                {
                    _context.DataStore.CachePedRecord(record);
                    _context.DataStore.RecordIdentifiedPedSession(record, ped, source, action, Game.GameTime);
                    _context.DataStore.AddShiftHistory("Person", "ID Received", record.FullName + " / " + CleanFeedText(source), record.FullName, null, null, null);
                }

                // Unsigned game-time difference throttles the log line; with the stamp at 0, the
                // first notice appears only once game time exceeds 3500, and later ones at least
                // 3.5 s apart.
                if (Game.GameTime - _lastIdIntakeNoticeTime > 3500)
                {
                    _lastIdIntakeNoticeTime = Game.GameTime;
                    Logger.Info("CompuPro ID received: " + CleanForNotification(record.FullName) + " added to CAD.");
                }
            }
            catch (Exception ex)
            {
                // Failures in the DataStore calls are logged and swallowed so a provider event
                // callback never sees the exception.
                Logger.Warn("CompuPro ID received cache failed: " + ex.Message);
            }
        }

        private string BuildIdIntakeKey(CompuProPedRecord record)
        {
            try
            {
                if (record == null || string.IsNullOrWhiteSpace(record.FullName)) return string.Empty;

                string dob = CleanFeedText(record.DateOfBirth);
                if (string.IsNullOrWhiteSpace(dob)) dob = "UNKNOWN-DOB";
                return CleanFeedText(record.FullName).ToUpperInvariant() + "|" + dob.ToUpperInvariant();
            }
            catch { return string.Empty; }
        }

        private void TrimRecentIdIntakeKeys()
        {
            try
            {
                if (_recentIdIntakeKeys.Count <= 80) return;

                List<string> expired = new List<string>();
                foreach (KeyValuePair<string, uint> pair in _recentIdIntakeKeys)
                {
                    if (Game.GameTime - pair.Value > 60000) expired.Add(pair.Key);
                }
                for (int i = 0; i < expired.Count; i++) _recentIdIntakeKeys.Remove(expired[i]);
            }
            catch { }
        }

        /// <summary>
        /// Subscribes to the three known StopThePed ID events and then to any other event on the
        /// same type whose name passes the ID-intake pattern. It reports success only if at least
        /// one new hook was added, so an absent type or a type with no matching events leaves the
        /// provider to be probed again.
        /// </summary>
        private bool HookStopThePedEvents()
        {
            Type t = FindType("StopThePed.API.Events");
            if (t == null) return false;

            int before = _hooks.Count;
            HookEvent(t, "askIdEvent", "StopThePed");
            HookEvent(t, "askDriverLicenseEvent", "StopThePed");
            HookEvent(t, "askPassengerIdEvent", "StopThePed");

            // Newer provider builds can expose additional ID-only events. Keep this limited to
            // strict identification names; generic stop/search/context events must never populate DB.
            HookProviderIdEventsByPattern(t, "StopThePed");

            return _hooks.Count > before;
        }

        /// <summary>
        /// Same scheme as the StopThePed hookup, for the Policing Redefined events type and its
        /// three known identification events; the source label "Policing Redefined" is what
        /// IsStrictIdentificationEvent later matches on.
        /// </summary>
        private bool HookPolicingRedefinedEvents()
        {
            Type t = FindType("PolicingRedefined.API.EventsAPI");
            if (t == null) return false;

            int before = _hooks.Count;
            HookEvent(t, "OnIdentificationGiven", "Policing Redefined");
            HookEvent(t, "OnDriverIdentificationGiven", "Policing Redefined");
            HookEvent(t, "OnOccupantIdentificationGiven", "Policing Redefined");

            // Dynamic builds of PR can add/rename ID-giving callbacks. This only hooks names that
            // look explicitly like identification intake, not generic stop/detention/traffic events.
            HookProviderIdEventsByPattern(t, "Policing Redefined");

            return _hooks.Count > before;
        }

        /// <summary>
        /// Hooks every event on the type, public or not, whose name passes
        /// LooksLikeProviderIdIntakeEvent. Events already hooked by their exact name are found
        /// again here but skipped by IsAlreadyHooked inside HookEvent.
        /// </summary>
        private void HookProviderIdEventsByPattern(Type eventsType, string source)
        {
            try
            {
                EventInfo[] events = eventsType.GetEvents(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                for (int i = 0; i < events.Length; i++)
                {
                    EventInfo ev = events[i];
                    if (ev == null || string.IsNullOrWhiteSpace(ev.Name)) continue;
                    if (!LooksLikeProviderIdIntakeEvent(ev.Name)) continue;
                    HookEvent(eventsType, ev.Name, source);
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up one static event by name and attaches a compiled handler whose tag is
        /// "source:eventName", with "Provider" used when the source is blank. It returns true when
        /// the event is already hooked, but only a fresh subscription adds to _hooks, which is what
        /// the callers count.
        /// </summary>
        private bool HookEvent(Type eventsType, string eventName, string source)
        {
            try
            {
                EventInfo ev = eventsType.GetEvent(eventName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (ev == null || ev.EventHandlerType == null) return false;
                // Prevents a second handler on the same event, which would make each ID event be
                // processed twice.
                if (IsAlreadyHooked(ev)) return true;
                string name = (string.IsNullOrWhiteSpace(source) ? "Provider" : source) + ":" + eventName;
                Delegate handler = BuildDynamicHandler(ev.EventHandlerType, name);
                if (handler == null) return false;
                MethodInfo add = ev.GetAddMethod(true);
                if (add == null) return false;
                add.Invoke(null, new object[] { handler });
                // Recorded only after the add accessor succeeds, so Shutdown never tries to remove
                // a handler that was never attached.
                _hooks.Add(new HookedEvent(ev, handler));
                Logger.Info("CompuPro feed subscribed: " + eventsType.FullName + "." + eventName + " [" + source + "]");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("CompuPro feed subscription failed for " + eventsType.FullName + "." + eventName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares by EventInfo equality against every stored hook; the list stays small because
        /// only matching provider events are added.
        /// </summary>
        private bool IsAlreadyHooked(EventInfo evt)
        {
            for (int i = 0; i < _hooks.Count; i++)
            {
                if (_hooks[i].EventInfo == evt) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a delegate of the event's own handler type with an expression tree: one parameter
        /// per Invoke parameter, each converted to object (which boxes value types), all passed as
        /// an array to DispatchProviderEvent together with the constant tag. The compiled delegate
        /// holds this instance as a constant, so the provider event keeps the service reachable
        /// until Shutdown unhooks it.
        /// </summary>
        private Delegate BuildDynamicHandler(Type delegateType, string eventName)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            if (invoke == null) return null;

            ParameterInfo[] parameters = invoke.GetParameters();
            ParameterExpression[] ps = new ParameterExpression[parameters.Length];
            Expression[] boxed = new Expression[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                // Parameters with no name fall back to "arg0", "arg1" and so on.
                ps[i] = Expression.Parameter(parameters[i].ParameterType, parameters[i].Name ?? ("arg" + i));
                boxed[i] = Expression.Convert(ps[i], typeof(object));
            }

            MethodInfo dispatch = GetType().GetMethod("DispatchProviderEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodCallExpression call = Expression.Call(
                Expression.Constant(this),
                dispatch,
                Expression.Constant(eventName),
                Expression.NewArrayInit(typeof(object), boxed));

            return Expression.Lambda(delegateType, call, ps).Compile();
        }

        /// <summary>
        /// Single entry point for all hooked events. It splits the tag at the first colon into
        /// source and event name, e.g. "StopThePed:askIdEvent" gives source "StopThePed" and name
        /// "askIdEvent", which is lower-cased to "askidevent" for matching; a tag with no colon, or
        /// one starting with a colon, keeps the source "Provider".
        /// </summary>
        private void DispatchProviderEvent(string eventName, object[] args)
        {
            try
            {
                string source = "Provider";
                string shortName = eventName ?? String.Empty;
                int colon = shortName.IndexOf(':');
                if (colon > 0)
                {
                    source = shortName.Substring(0, colon);
                    shortName = shortName.Substring(colon + 1);
                }

                string lower = shortName.ToLowerInvariant();

                // Suite contract: person/CAD DB caching only happens when a provider explicitly
                // gives an ID-era callback. Do not synthesize profiles from vehicle plates, stopped
                // peds, context callbacks or other unrelated provider events.
                if (IsStrictIdentificationEvent(source, lower))
                {
                    Ped idPed = ResolveProviderIdPed(source, args);
                    // The action text derived from the event name, e.g. "askDriverLicenseEvent"
                    // becoming "askDriverLicense", is what appears in record notes and the CAD
                    // session.
                    HandlePedIdFeed(source, FriendlyEventAction(shortName, "ID Received"), idPed);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here so they never propagate back into the provider that
                // raised the event.
                Logger.Warn("CompuPro provider ID intake event failed: " + eventName + " / " + ex.Message);
            }
        }

        /// <summary>
        /// Second filter, applied at dispatch time: an event counts only if its source names one of
        /// the two known providers and its lower-cased name is one of that provider's three known
        /// ID events or passes the intake pattern. Any other source, including "Provider", is
        /// rejected.
        /// </summary>
        private static bool IsStrictIdentificationEvent(string source, string lowerEventName)
        {
            if (string.IsNullOrWhiteSpace(lowerEventName)) return false;

            if (!string.IsNullOrWhiteSpace(source) && source.IndexOf("StopThePed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return lowerEventName == "askidevent" ||
                       lowerEventName == "askdriverlicenseevent" ||
                       lowerEventName == "askpassengeridevent" ||
                       LooksLikeProviderIdIntakeEvent(lowerEventName);
            }

            if (!string.IsNullOrWhiteSpace(source) && source.IndexOf("Policing Redefined", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return lowerEventName == "onidentificationgiven" ||
                       lowerEventName == "ondriveridentificationgiven" ||
                       lowerEventName == "onoccupantidentificationgiven" ||
                       LooksLikeProviderIdIntakeEvent(lowerEventName);
            }

            return false;
        }

        /// <summary>
        /// Name heuristic for person-ID events. Exclusion words are checked first, so
        /// "OnVehicleIdentificationGiven" contains "ident" yet is rejected by "vehicle". Otherwise
        /// a name passes if it contains any ID fragment, e.g. "onidentificationgiven" via "ident"
        /// or "askdriverlicenseevent" via "driverlicense".
        /// </summary>
        private static bool LooksLikeProviderIdIntakeEvent(string eventName)
        {
            if (string.IsNullOrWhiteSpace(eventName)) return false;
            string n = eventName.ToLowerInvariant();

            // Never treat vehicle/plate identification callbacks as person identification.
            if (n.IndexOf("vehicle", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("plate", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("registration", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("insurance", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("dispatch", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("pedcheck", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("ped_check", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            return n.IndexOf("ident", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("askid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("ask_id", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("idgiven", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("id_given", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("driverlicense", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("driver_license", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("passengerid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("passenger_id", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool LooksLikeVehicleDocumentFeedEvent(string lowerEventName)
        {
            if (string.IsNullOrWhiteSpace(lowerEventName)) return false;
            return lowerEventName.IndexOf("registration", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("insurance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("plate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("vin", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool LooksLikePedContextFeedEvent(string lowerEventName)
        {
            if (string.IsNullOrWhiteSpace(lowerEventName)) return false;
            return lowerEventName.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("stoppedped", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("stop_ped", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("pedstopped", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("ped_stop", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool LooksLikeVehicleContextFeedEvent(string lowerEventName)
        {
            if (string.IsNullOrWhiteSpace(lowerEventName)) return false;
            return lowerEventName.IndexOf("vehiclestopped", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("vehicle_stopped", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("trafficstop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerEventName.IndexOf("traffic_stop", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Turns an event name into a readable action by removing every case-sensitive "On" and
        /// "Event" and turning underscores into spaces; e.g. "OnOccupantIdentificationGiven"
        /// becomes "OccupantIdentificationGiven". If nothing is left, the fallback is returned.
        /// </summary>
        private static string FriendlyEventAction(string eventName, string fallback)
        {
            if (string.IsNullOrWhiteSpace(eventName)) return fallback;
            string value = eventName.Replace("On", string.Empty).Replace("Event", string.Empty).Replace("_", " ");
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            return value.Trim();
        }

        /// <summary>
        /// Final step of the ID path: a missing ped or a record without a full name is logged and
        /// ignored. Otherwise the record is tagged with the provider, the live ped and a note
        /// before it is cached.
        /// </summary>
        private void HandlePedIdFeed(string source, string action, Ped ped)
        {
            if (!SafeEntity.Exists(ped))
            {
                Logger.Info("CompuPro ID intake ignored: provider event fired without a resolvable ped. Source=" + CleanFeedText(source) + " Action=" + CleanFeedText(action));
                return;
            }

            CompuProPedRecord record = BuildPedRecord(ped);
            if (record == null || String.IsNullOrWhiteSpace(record.FullName))
            {
                Logger.Info("CompuPro ID intake ignored: provider ID event produced no usable person record.");
                return;
            }

            // The event's source replaces only a blank or generic provider label on the record;
            // see PreferProvider.
            record.ProviderName = PreferProvider(record.ProviderName, source);
            record.Ped = ped;
            record.Notes = action + " captured through strict provider identification event.";

            CacheIdReceivedRecord(source, action, ped, record);
        }

        private void HandlePedReportFeed(string source, string action, Ped ped)
        {
            if (!SafeEntity.Exists(ped)) return;
            CompuProPedRecord record = BuildPedRecord(ped);
            if (record == null) return;
            record.ProviderName = PreferProvider(record.ProviderName, source);
            _lastPed = ped;
            _lastPedRecord = record;
            if (_context != null && _context.DataStore != null)
            {
                _context.DataStore.CachePedRecord(record);
                _context.DataStore.AddShiftHistory("Person", action, record.FullName, record.FullName, null, null, null);
            }
        }

        private void RememberPedContext(string source, string action, Ped ped)
        {
            if (!SafeEntity.Exists(ped)) return;
            _lastPed = ped;
            AddHistory("Person", action, SafePedName(ped), SafePedName(ped), null, null);
        }

        private void RememberVehicleContext(string source, string action, Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle)) return;
            _lastVehicle = vehicle;
            string plate = SafePlate(vehicle);
            AddHistory("Vehicle", action, plate, null, plate, null);
        }

        private void RememberVehicleFromPed(string source, string action, Ped ped)
        {
            if (SafeEntity.Exists(ped)) _lastPed = ped;
            Vehicle active = null;
            try { if (SafeEntity.Exists(ped) && ped.IsInAnyVehicle(false)) active = ped.CurrentVehicle; } catch { }
            if (!SafeEntity.Exists(active)) active = _lastVehicle;
            RememberVehicleContext(source, action, active);
        }

        private void RememberTrafficStop(object[] args)
        {
            Ped ped = FirstPed(args);
            Vehicle veh = FirstVehicle(args);
            if (SafeEntity.Exists(ped)) _lastPed = ped;
            if (SafeEntity.Exists(veh)) _lastVehicle = veh;
            AddHistory("Traffic Stop", "Traffic stop subject", SafePedName(ped) + " / " + SafePlate(veh), SafePedName(ped), SafePlate(veh), null);
        }

        private void HandleVehicleSearchFeed(string source, string action, Vehicle vehicle)
        {
            if (!SafeEntity.Exists(vehicle)) return;
            CompuProVehicleRecord record = BuildVehicleRecord(vehicle);
            if (record == null) return;
            record.ProviderName = PreferProvider(record.ProviderName, source);
            record.Vehicle = vehicle;
            record.HasActiveVehicle = true;
            record.Notes = action + " captured through explicit provider vehicle search feed.";
            _lastVehicle = vehicle;
            _lastVehicleRecord = record;
            if (_context != null && _context.DataStore != null)
            {
                _context.DataStore.CacheVehicleRecord(record);
                _context.DataStore.AddShiftHistory("Vehicle", action, record.Plate + " / " + record.OwnerName, record.OwnerName, record.Plate, null, null);
            }
        }

        /// <summary>
        /// Asks the configured records provider first; if it is absent, throws or returns null, a
        /// new NativeRecordsProvider builds the record instead, so the result is null only if that
        /// fallback also returns null.
        /// </summary>
        private CompuProPedRecord BuildPedRecord(Ped ped)
        {
            CompuProPedRecord record = null;
            try
            {
                if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                    record = _context.Providers.RecordsProvider.GetPedRecord(ped);
            }
            catch { }
            if (record == null) record = new NativeRecordsProvider().GetPedRecord(ped);
            return record;
        }

        private CompuProVehicleRecord BuildVehicleRecord(Vehicle vehicle)
        {
            CompuProVehicleRecord record = null;
            try
            {
                if (_context != null && _context.Providers != null && _context.Providers.RecordsProvider != null)
                    record = _context.Providers.RecordsProvider.GetVehicleRecord(vehicle, SafePlate(vehicle), null);
            }
            catch { }
            if (record == null) record = new NativeRecordsProvider().GetVehicleRecord(vehicle, SafePlate(vehicle), null);
            return record;
        }

        /// <summary>
        /// Returns the first argument that is a Ped, scanning in order; null for a null array or
        /// when no argument is a Ped.
        /// </summary>
        private static Ped FirstPed(object[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++) if (args[i] is Ped) return (Ped)args[i];
            return null;
        }

        private static Vehicle FirstVehicle(object[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++) if (args[i] is Vehicle) return (Vehicle)args[i];
            return null;
        }

        private static bool SecondBool(object[] args)
        {
            return args != null && args.Length > 1 && args[1] is bool && (bool)args[1];
        }

        private static string SafePedName(Ped ped)
        {
            try { return SafeEntity.Exists(ped) ? LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(ped).FullName : "Unknown Person"; }
            catch { return "Unknown Person"; }
        }

        /// <summary>
        /// Empty string for a missing vehicle or when reading the plate throws.
        /// </summary>
        private static string SafePlate(Vehicle vehicle)
        {
            try { return SafeEntity.Exists(vehicle) ? vehicle.LicensePlate : string.Empty; }
            catch { return string.Empty; }
        }

        private void AddHistory(string category, string title, string detail, string person, string plate, string serial)
        {
            try
            {
                if (_context != null && _context.DataStore != null)
                    _context.DataStore.AddShiftHistory(category, title, detail, person, plate, serial, null);
            }
            catch { }
        }

        /// <summary>
        /// Chooses which provider label a record keeps: a blank source keeps the current label, a
        /// blank current label takes the source, and a current label containing "None", "Manual",
        /// "Unknown" or "Native" (any case) is replaced. For example "Native Records" with source
        /// "StopThePed" becomes "StopThePed", while "Policing Redefined" is kept.
        /// </summary>
        private static string PreferProvider(string current, string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return current;
            if (string.IsNullOrWhiteSpace(current)) return source;
            if (current.IndexOf("None", StringComparison.OrdinalIgnoreCase) >= 0 ||
                current.IndexOf("Manual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                current.IndexOf("Unknown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                current.IndexOf("Native", StringComparison.OrdinalIgnoreCase) >= 0) return source;
            return current;
        }

        /// <summary>
        /// Normalizes optional text for log and history lines: null or whitespace becomes empty,
        /// anything else is trimmed.
        /// </summary>
        private static string CleanFeedText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return text.Trim();
        }

        /// <summary>
        /// Name text for the ID log line, with every tilde removed; blank input yields "Unknown
        /// Person".
        /// </summary>
        private static string CleanForNotification(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "Unknown Person";
            return text.Replace("~", string.Empty).Trim();
        }

        /// <summary>
        /// Searches every assembly loaded in the current AppDomain for an exact, case-sensitive,
        /// namespace-qualified type name and returns the first match. Assemblies that throw during
        /// lookup are skipped, so a provider that is not loaded simply yields null and is retried
        /// on a later probe.
        /// </summary>
        private Type FindType(string fullName)
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                try
                {
                    Type t = loaded[i].GetType(fullName, false, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }
    }
}

/*
 * Keeps a copy of a carried long gun attached to the torso of the local player and of nearby AI
 * peds while they hold something else. Tick drives everything. It loads extra hashes by name once,
 * then handles the player in one of three ways: it removes the copy when a long gun is in hand,
 * maintains an existing copy, or picks an owned gun and spawns a new copy. It then runs AI
 * stowing, which GameTime throttles into a cleanup pass and a scan over every world ped. Player
 * state sits in the _stowed* and _lastAttached* fields, and per-ped AI state sits in
 * _aiStowedWeapons, which holds at most 30 entries. Copies are spawned Weapon objects that take
 * the owner's components and tint, and they are deleted on disable, on player death, on loss of
 * the gun and on tick failure.
 */
using System;
using System.Collections.Generic;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    /// <summary>
    /// Holds one player prop plus a dictionary of AI props; all work happens on the thread that
    /// calls Tick and the public refresh methods.
    /// </summary>
    public sealed class LongWeaponStowService
    {
        /// <summary>
        /// Weapon hashes copied into _acceptedHashes by the constructor; only hashes in that set
        /// are ever held, selected or stowed.
        /// </summary>
        private static readonly uint[] AcceptedLongWeapons = new uint[]
        {
            487013001u, 2017895192u, 3800352039u, 2640438543u, 3220176749u, 2210333304u,
            2937143193u, 2634544996u, 2144741730u, 100416529u, 205991906u
        };

        /// <summary>
        /// Names hashed with Game.GetHashKey on the first Tick and merged into the same set; a name
        /// that hashes to 0 or throws is skipped, and repeats of numeric entries are ignored by the
        /// HashSet.
        /// </summary>
        private static readonly string[] AddonLongWeaponNames = new string[]
        {
            "WEAPON_PUMPSHOTGUN_MK2",
            "WEAPON_ASSAULTRIFLE_MK2",
            "WEAPON_CARBINERIFLE_MK2",
            "WEAPON_SPECIALCARBINE",
            "WEAPON_SPECIALCARBINE_MK2",
            "WEAPON_BULLPUPRIFLE",
            "WEAPON_BULLPUPRIFLE_MK2",
            "WEAPON_COMPACTRIFLE",
            "WEAPON_MILITARYRIFLE",
            "WEAPON_HEAVYRIFLE",
            "WEAPON_TACTICALRIFLE",
            "WEAPON_COMBATSHOTGUN",
            "WEAPON_HEAVYSHOTGUN",
            "WEAPON_MARKSMANRIFLE",
            "WEAPON_MARKSMANRIFLE_MK2",
            "WEAPON_COMBATMG_MK2"
        };

        /// <summary>
        /// Components left off a new prop unless PreserveLongWeaponFlashlight is on; each of these
        /// also appears in KnownComponentHashes, so this filter is what removes them.
        /// </summary>
        private static readonly uint[] FlashlightComponents = new uint[]
        {
            899381934u, 1246324211u, 1140676955u, 2076495324u
        };

        /// <summary>
        /// Every component hash probed on the owner when a prop is created; a component absent from
        /// this list is never copied, and each entry costs one native call per prop creation.
        /// </summary>
        private static readonly uint[] KnownComponentHashes = new uint[]
        {
            3610841222u, 2608252716u, 1215999497u, 2242268665u, 930927479u, 3634075224u, 1319990579u, 1077065191u, 2008591151u, 2053798779u,
            371102273u, 4081463091u, 3323197061u, 4007263587u, 1351683121u, 2539772380u, 2112683568u, 1062111910u, 146278587u, 3800804335u,
            2062808965u, 2436343040u, 1530822070u, 3885209186u, 4275109233u, 3978713628u, 899381934u, 1709866683u, 119648377u, 3598405421u,
            3271853210u, 3328527730u, 834974250u, 614078421u, 580369945u, 3654528146u, 2805810788u, 384708672u, 2492708877u, 3917905123u,
            4169150169u, 2063610803u, 2150886575u, 222992026u, 1694090795u, 3122911422u, 3336103030u, 15712037u, 284438159u, 231258687u,
            1108334355u, 77277509u, 654802123u, 3225415071u, 11918884u, 176157112u, 4074914441u, 288456487u, 398658626u, 628697006u,
            925911836u, 1222307441u, 552442715u, 3646023783u, 21392614u, 3465283442u, 2418909806u, 3870121849u, 2366665730u, 3239176998u,
            1246324211u, 1205768792u, 2860680127u, 259780317u, 2321624822u, 1996130345u, 2839309484u, 2626704212u, 1308243489u, 1122574335u,
            1420313469u, 109848390u, 593945703u, 1142457062u, 3891161322u, 691432737u, 987648331u, 3863286761u, 3447384986u, 4202375078u,
            3800418970u, 730876697u, 583159708u, 2366463693u, 520557834u, 2499030370u, 1591132456u, 634039983u, 733837882u, 2248057097u,
            1329061674u, 2396306288u, 1140676955u, 568543123u, 1550611612u, 368550800u, 2525897947u, 24902297u, 4066925682u, 3710005734u,
            3141791350u, 1301287696u, 1597093459u, 1769871776u, 2467084625u, 3036451504u, 438243936u, 3839888240u, 740920107u, 3753350949u,
            1809261196u, 2648428428u, 3004802348u, 3330502162u, 1135718771u, 1253942266u, 1168357051u, 867832552u, 3621517063u, 3410538224u,
            283556395u, 2637152041u, 643254679u, 889808635u, 2043113590u, 2076495324u, 1019656791u, 663170192u, 2366834608u, 3141985303u,
            663517359u, 2227745491u, 2474561719u, 1277460590u, 3112393518u, 2146055916u, 3650233061u, 974903034u, 190476639u, 2681951826u,
            3842157419u, 1038927834u, 3113485012u, 3362234491u, 3725708239u, 3968886988u, 48731514u, 880736428u, 1303784126u, 3641720545u,
            2774849419u, 3298267239u, 940943685u, 1263226800u, 3966931456u, 1224100642u, 899228776u, 616006309u, 2733014785u, 572063080u,
            1170588613u, 966612367u, 1198425599u, 3106695545u, 2850671348u, 1125642654u, 860508675u, 1857603803u, 202788691u, 2855028148u,
            3859329886u, 2732039643u, 2498239431u, 2260565874u, 2205435306u, 3449028929u, 2676628469u, 1315288101u, 3914869031u, 1004815965u,
            1060929921u, 2890063729u, 1602080333u, 3820854852u, 387223451u, 617753366u, 4072589040u, 8741501u, 3693681093u, 3783533691u,
            3639579478u, 4012490698u, 1739501925u, 1178671645u, 844049759u, 2535257853u, 2294798931u, 3193891350u, 2971750299u, 3689981245u,
            2680042476u, 2433783441u, 3127044405u, 2698550338u, 4203716879u, 2395064697u, 3334989185u, 2089537806u, 1801039530u, 1929467122u,
            3315675008u, 3009973007u, 2824322168u, 25766362u, 4021290536u, 2183159977u, 2845636954u, 4205311469u, 1130501904u, 3350057221u,
            1704640795u, 1005743559u, 2640679034u, 2923451831u, 3104173419u, 2797881576u, 2491819116u, 2318995410u, 36929477u, 4026522462u,
            3720197850u, 3412267557u, 2826785822u, 3320426066u, 382112385u, 3726614828u, 2271594122u, 3724612230u, 1362433589u, 1346235024u,
            3328927042u, 3879097257u, 4185880635u, 3557537083u, 1125852043u, 886015732u, 3032680157u, 3999758885u, 3750812792u, 172765678u,
            2312089847u, 2072122460u, 2308747125u, 1377355801u, 2249208895u, 3509242479u, 4012669121u, 4218476627u, 2816286296u, 1675665560u,
            1134861606u, 1447477866u, 2434475183u, 937772107u, 1401650071u, 628662130u, 3309920045u, 3482022833u, 2847614993u, 4234628436u,
            2088750491u, 2781053842u, 3115408816u, 1283078430u, 1574296533u, 391640422u, 1025884839u, 626875735u, 1141059345u, 2201368575u,
            2335983627u, 1272803094u, 1080719624u, 792221348u, 3842785869u, 3548192559u, 2250671235u, 4095795318u, 2866892280u, 2559813981u,
            1796459838u, 3663056191u, 1363085923u, 1509923832u, 3322377230u, 4097109892u, 2182449991u, 1006677997u, 3604658878u, 3791631178u,
            3603274966u, 2466172125u, 1227564412u, 400507625u, 4133787461u, 3274096058u, 696788003u, 1475288264u, 3276730932u, 3051509595u,
            1249283253u, 3437259709u, 3197423398u, 1980349969u, 1219453777u, 2441508106u, 2220186280u, 457967755u, 235171324u, 42685294u,
            3607349581u, 484812453u, 3939025520u, 2613461129u, 3527687644u, 3159677559u, 1198478068u, 2497785294u, 3872379306u, 3615105746u,
            1842849902u, 4100968569u, 3779763923u, 1528590652u, 941317513u, 1748450780u, 2425682848u, 1931539634u, 1624199183u, 4268133183u,
            4084561241u, 423313640u, 276639596u, 3303610433u, 2612118995u, 996213771u, 3080918746u, 4196276776u, 752418717u, 247526935u,
            4164277972u, 1005144310u, 2313935527u, 2193687427u, 3061846192u, 776198721u, 1764221345u, 2425761975u, 277524638u, 4164123906u,
            3317620069u, 3916506229u, 329939175u, 643374672u, 807875052u, 2893163128u, 3198471901u, 3447155842u, 2881858759u, 1815270123u,
            3627761985u, 3439143621u, 471997210u, 296639639u
        };

        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// The player's prop; a null or deleted entity means nothing is stowed, which is what
        /// HasStowedWeapon and StatusText test.
        /// </summary>
        private Weapon _stowedWeapon;
        /// <summary>
        /// Hash of the prop, checked each tick to confirm the player still owns that weapon.
        /// </summary>
        private uint _stowedWeaponHash;
        /// <summary>
        /// Long gun last held or found by a scan; SelectWeaponToStow prefers it, StatusText reports
        /// "Ready" when it is set, and disable, death or loss of the gun reset it to 0.
        /// </summary>
        private uint _lastHeldLongWeaponHash;
        /// <summary>
        /// Vehicle state from the last check, compared in PeriodicCleanup to spot entering or
        /// leaving a vehicle.
        /// </summary>
        private bool _wasInVehicle;
        /// <summary>
        /// Set before loading, so a failed load is never retried on later ticks.
        /// </summary>
        private bool _addonHashesLoaded;
        /// <summary>
        /// GameTime of the last full inventory scan; spaces scans at least 600 ms apart.
        /// </summary>
        private uint _lastInventoryScanTime;
        /// <summary>
        /// GameTime of the last PeriodicCleanup pass; spaces passes at least 900 ms apart.
        /// </summary>
        private uint _lastCleanupCheckTime;

        /// <summary>
        /// Per-ped record: the prop, its hash, a randomly drawn position and handedness, and the
        /// values last used to attach, which RefreshAiAttachmentIfNeeded compares to decide on
        /// reattaching. Empty strings mean a profile not yet drawn or a prop never attached.
        /// </summary>
        private sealed class AiStowedWeaponState
        {
            public Weapon StowedWeapon;
            public uint WeaponHash;
            public string StowPosition = string.Empty;
            public string StowHandedness = string.Empty;
            public string LastAttachedPosition = string.Empty;
            public string LastAttachedHandedness = string.Empty;
            public Vector3 LastAttachedOffset = new Vector3(0f, 0f, 0f);
        }

        /// <summary>
        /// Peds farther than this from the player are ineligible, so their props are removed on the
        /// next scan or cleanup.
        /// </summary>
        private const float AiStowRadiusMeters = 91.5f;
        private const int AiStowScanIntervalMs = 1500;
        private const int AiStowCleanupIntervalMs = 2500;
        /// <summary>
        /// When this many peds are tracked, new peds are skipped until cleanup frees entries;
        /// tracked peds are still maintained.
        /// </summary>
        private const int AiStowMaxTrackedPeds = 30;
        private uint _lastAiStowScanTime;
        private uint _lastAiStowCleanupTime;
        /// <summary>
        /// Source for AssignRandomAiStowProfile.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Entries leave only through ClearAiStowedWeapon or ClearAiStowedWeapons, and both delete
        /// the prop before dropping the entry.
        /// </summary>
        private readonly Dictionary<Ped, AiStowedWeaponState> _aiStowedWeapons = new Dictionary<Ped, AiStowedWeaponState>();

        /// <summary>
        /// Inputs of the last player attach; compared with current config so a config change causes
        /// a reattach.
        /// </summary>
        private string _lastAttachedPosition = string.Empty;
        private string _lastAttachedHandedness = string.Empty;
        private Vector3 _lastAttachedOffset = new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Union of AcceptedLongWeapons and the hashed addon names; its enumeration order decides
        /// which weapon a scan picks first.
        /// </summary>
        private readonly HashSet<uint> _acceptedHashes = new HashSet<uint>();
        private readonly HashSet<uint> _flashlightComponents = new HashSet<uint>();

        /// <summary>
        /// Fills the hash sets from the static arrays; the addon names are added later by
        /// EnsureAddonHashesLoaded, not here.
        /// </summary>
        public LongWeaponStowService(PatrolSuiteContext context)
        {
            _context = context;

            foreach (uint hash in AcceptedLongWeapons)
            {
                _acceptedHashes.Add(hash);
            }

            foreach (uint component in FlashlightComponents)
            {
                _flashlightComponents.Add(component);
            }
        }

        public bool HasStowedWeapon
        {
            get { return SafeEntity.Exists(_stowedWeapon); }
        }

        /// <summary>
        /// Checked in order: "Inactive" when the feature is off, "Stowed" while a prop exists,
        /// "Ready" when a long gun is remembered but nothing is on the body (e.g. it is in hand),
        /// otherwise "Idle".
        /// </summary>
        public string StatusText
        {
            get
            {
                if (!_context.Config.PatrolTools.EnableLongWeaponStow)
                {
                    return "Inactive";
                }

                if (SafeEntity.Exists(_stowedWeapon))
                {
                    return "Stowed";
                }

                if (_lastHeldLongWeaponHash != 0)
                {
                    return "Ready";
                }

                return "Idle";
            }
        }

        /// <summary>
        /// Called once per frame or loop; each branch ends by running AI stowing so AI props are
        /// maintained whatever the player is doing.
        /// </summary>
        public void Tick()
        {
            try
            {
                // Runs before the enable check, so the addon names are already in the set the
                // first time the feature is switched on.
                EnsureAddonHashesLoaded();

                // While disabled, every tick deletes all props and forgets the remembered gun.
                if (!_context.Config.PatrolTools.EnableLongWeaponStow)
                {
                    ClearStowedWeapon();
                    ClearAiStowedWeapons();
                    _lastHeldLongWeaponHash = 0;
                    return;
                }

                Ped player = Game.LocalPlayer.Character;
                // A missing or dead player gets the same reset, so no prop stays on a corpse.
                if (!SafeEntity.Exists(player) || player.IsDead)
                {
                    ClearStowedWeapon();
                    ClearAiStowedWeapons();
                    _lastHeldLongWeaponHash = 0;
                    return;
                }

                uint heldWeaponHash;
                bool heldLongWeapon = TryGetEquippedLongWeapon(player, out heldWeaponHash);

                // With a long gun in hand, the gun is remembered and the stowed copy removed, so
                // it is not shown twice.
                if (heldLongWeapon)
                {
                    _lastHeldLongWeaponHash = heldWeaponHash;

                    if (SafeEntity.Exists(_stowedWeapon))
                    {
                        ClearStowedWeapon();
                    }

                    TickAiStowing(player);

                    // Recorded here because this path never reaches PeriodicCleanup, which
                    // otherwise keeps this field current.
                    _wasInVehicle = SafeEntity.Exists(player.CurrentVehicle);
                    return;
                }

                // An existing prop is first reattached if config changed, then checked against the
                // player's inventory.
                if (SafeEntity.Exists(_stowedWeapon))
                {
                    RefreshAttachmentIfNeeded(player);

                    // If the gun was dropped or taken, the prop goes and the memory is cleared, so
                    // SelectWeaponToStow will not return it again.
                    if (!PedStillHasWeapon(player, _stowedWeaponHash))
                    {
                        ClearStowedWeapon();
                        _lastHeldLongWeaponHash = 0;
                        TickAiStowing(player);
                        return;
                    }

                    // Visibility is reapplied every tick here; PeriodicCleanup keeps _wasInVehicle
                    // current on this path.
                    RefreshVisibility();
                    PeriodicCleanup(player);
                    TickAiStowing(player);
                    return;
                }

                // A result of 0 means no accepted weapon is owned or the 600 ms scan throttle
                // blocked the search.
                uint selectedWeaponHash = SelectWeaponToStow(player);
                if (selectedWeaponHash != 0)
                {
                    CreateStowedWeapon(player, selectedWeaponHash);
                }

                TickAiStowing(player);

                _wasInVehicle = SafeEntity.Exists(player.CurrentVehicle);
            }
            catch (Exception ex)
            {
                // Any failure drops all props; _lastHeldLongWeaponHash is kept, so a later tick
                // can recreate the player prop.
                Logger.Error("Long weapon stow tick failed.", ex);
                ClearStowedWeapon();
                ClearAiStowedWeapons();
            }
        }

        /// <summary>
        /// Public reset of the player prop; delete errors are swallowed so the fields are always
        /// reset, and the cleared attach history makes the next comparison count as changed.
        /// </summary>
        public void ClearStowedWeapon()
        {
            try
            {
                if (SafeEntity.Exists(_stowedWeapon))
                {
                    _stowedWeapon.Delete();
                }
            }
            catch
            {
            }

            _stowedWeapon = null;
            _stowedWeaponHash = 0;
            _lastAttachedPosition = string.Empty;
            _lastAttachedHandedness = string.Empty;
            _lastAttachedOffset = new Vector3(0f, 0f, 0f);
        }

        /// <summary>
        /// Forces a reattach and visibility update without the change check; does nothing without a
        /// prop or a living player, and swallows errors.
        /// </summary>
        public void RefreshAttachment()
        {
            try
            {
                if (!SafeEntity.Exists(_stowedWeapon))
                {
                    return;
                }

                Ped player = Game.LocalPlayer.Character;
                if (!SafeEntity.Exists(player) || player.IsDead)
                {
                    return;
                }

                AttachStowedWeapon(player);
                RefreshVisibility();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the prop unless HideLongWeaponInVehicle is on and the player is in a vehicle;
        /// reapplied after every attach and on vehicle transitions.
        /// </summary>
        public void RefreshVisibility()
        {
            try
            {
                if (!SafeEntity.Exists(_stowedWeapon))
                {
                    return;
                }

                Ped player = Game.LocalPlayer.Character;
                if (!SafeEntity.Exists(player))
                {
                    return;
                }

                bool hideInVehicle = _context.Config.PatrolTools.HideLongWeaponInVehicle && SafeEntity.Exists(player.CurrentVehicle);
                NativeFunction.Natives.SET_ENTITY_VISIBLE(_stowedWeapon, !hideInVehicle, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes every prop and forgets the remembered gun; Tick would rebuild them if called
        /// again with the feature on.
        /// </summary>
        public void Shutdown()
        {
            ClearStowedWeapon();
            ClearAiStowedWeapons();
            _lastHeldLongWeaponHash = 0;
        }

        /// <summary>
        /// Cleanup runs at most every 2500 ms and the scan at most every 1500 ms; unsigned
        /// subtraction keeps the elapsed time correct if GameTime wraps. Both stamps start at 0, so
        /// the first call usually runs both.
        /// </summary>
        private void TickAiStowing(Ped player)
        {
            try
            {
                if (!SafeEntity.Exists(player) || player.IsDead)
                {
                    ClearAiStowedWeapons();
                    return;
                }

                if (Game.GameTime - _lastAiStowCleanupTime >= AiStowCleanupIntervalMs)
                {
                    _lastAiStowCleanupTime = Game.GameTime;
                    CleanupAiStowedWeapons(player);
                }

                if (Game.GameTime - _lastAiStowScanTime < AiStowScanIntervalMs)
                {
                    return;
                }

                _lastAiStowScanTime = Game.GameTime;

                // Each ped is handled by its own guarded call, so one failing ped does not stop
                // the rest of the scan.
                Ped[] peds = World.GetAllPeds();
                if (peds == null || peds.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < peds.Length; i++)
                {
                    TryProcessAiStowPed(player, peds[i]);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("AI long weapon stow scan failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Decision order: ineligible peds lose their prop, peds holding a long gun lose the copy,
        /// tracked peds are verified and refreshed, and untracked peds get a new prop if the cap
        /// allows.
        /// </summary>
        private void TryProcessAiStowPed(Ped player, Ped ped)
        {
            try
            {
                if (!SafeEntity.Exists(ped) || ped == player)
                {
                    return;
                }

                AiStowedWeaponState existingState;
                bool hasState = _aiStowedWeapons.TryGetValue(ped, out existingState);

                if (!IsAiPedEligibleForStow(player, ped))
                {
                    if (hasState)
                    {
                        ClearAiStowedWeapon(ped, existingState);
                    }

                    return;
                }

                uint equippedWeaponHash;
                if (TryGetEquippedLongWeapon(ped, out equippedWeaponHash))
                {
                    if (hasState)
                    {
                        ClearAiStowedWeapon(ped, existingState);
                    }

                    return;
                }

                // A tracked ped that no longer owns the weapon loses its prop; otherwise
                // attachment and visibility are refreshed.
                if (hasState)
                {
                    if (!PedStillHasWeapon(ped, existingState.WeaponHash))
                    {
                        ClearAiStowedWeapon(ped, existingState);
                        return;
                    }

                    RefreshAiAttachmentIfNeeded(ped, existingState);
                    RefreshAiVisibility(ped, existingState);
                    return;
                }

                // The cap is checked only after the tracked branch, so existing entries are still
                // maintained when the dictionary is full.
                if (_aiStowedWeapons.Count >= AiStowMaxTrackedPeds)
                {
                    return;
                }

                uint selectedWeaponHash = SelectWeaponToStowForPed(ped);
                if (selectedWeaponHash != 0)
                {
                    CreateAiStowedWeapon(ped, selectedWeaponHash);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Eligible means an existing, living, human ped other than the player, on foot and within
        /// AiStowRadiusMeters; any exception counts as ineligible.
        /// </summary>
        private bool IsAiPedEligibleForStow(Ped player, Ped ped)
        {
            try
            {
                if (!SafeEntity.Exists(player) || !SafeEntity.Exists(ped) || ped.IsDead)
                {
                    return false;
                }

                if (ped == player)
                {
                    return false;
                }

                if (!IsHumanPed(ped))
                {
                    return false;
                }

                if (SafeEntity.Exists(ped.CurrentVehicle))
                {
                    return false;
                }

                // The fallback of float.MaxValue from GetSafeDistance makes a ped whose distance
                // cannot be read ineligible.
                float distance = GetSafeDistance(player, ped);
                if (distance > AiStowRadiusMeters)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If the native throws, the result falls back to existence alone, so the ped is then
        /// treated as human.
        /// </summary>
        private static bool IsHumanPed(Ped ped)
        {
            try
            {
                return SafeEntity.Exists(ped) && NativeFunction.Natives.IS_PED_HUMAN<bool>(ped);
            }
            catch
            {
                return SafeEntity.Exists(ped);
            }
        }

        /// <summary>
        /// Tries DistanceTo, then the distance between positions, and finally returns
        /// float.MaxValue.
        /// </summary>
        private static float GetSafeDistance(Ped a, Ped b)
        {
            try
            {
                return a.DistanceTo(b);
            }
            catch
            {
                try
                {
                    return Vector3.Distance(a.Position, b.Position);
                }
                catch
                {
                    return float.MaxValue;
                }
            }
        }

        /// <summary>
        /// Returns the first accepted hash the ped owns, in the set's enumeration order, or 0;
        /// unlike the player path there is no memory and no throttle.
        /// </summary>
        private uint SelectWeaponToStowForPed(Ped ped)
        {
            try
            {
                foreach (uint hash in _acceptedHashes)
                {
                    if (PedStillHasWeapon(ped, hash))
                    {
                        return hash;
                    }
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Draws a profile, spawns the prop at the ped, waits for its model, copies components and
        /// tint, then registers, attaches and shows it.
        /// </summary>
        private void CreateAiStowedWeapon(Ped ped, uint weaponHash)
        {
            try
            {
                if (!SafeEntity.Exists(ped) || weaponHash == 0)
                {
                    return;
                }

                AiStowedWeaponState state = new AiStowedWeaponState();
                state.WeaponHash = weaponHash;
                AssignRandomAiStowProfile(state);

                state.StowedWeapon = new Weapon(new WeaponAsset(weaponHash), ped.Position, 30);
                // Blocks until the model is loaded, so the components and tint are applied to a
                // loaded object.
                state.StowedWeapon.Model.LoadAndWait();

                ApplyWeaponComponents(ped, state.StowedWeapon, weaponHash);
                ApplyWeaponTint(ped, state.StowedWeapon, weaponHash);

                // Registered before attaching, so the catch below can find and delete the prop if
                // a later step throws.
                _aiStowedWeapons[ped] = state;

                AttachAiStowedWeapon(ped, state);
                RefreshAiVisibility(ped, state);
            }
            catch
            {
                AiStowedWeaponState state;
                if (_aiStowedWeapons.TryGetValue(ped, out state))
                {
                    ClearAiStowedWeapon(ped, state);
                }
            }
        }

        /// <summary>
        /// The position comes from the random profile, but the offset is read from config, so
        /// editing configured offsets also moves AI props; a difference over 0.0005 on any axis
        /// counts as a change.
        /// </summary>
        private void RefreshAiAttachmentIfNeeded(Ped ped, AiStowedWeaponState state)
        {
            if (!SafeEntity.Exists(ped) || state == null || !SafeEntity.Exists(state.StowedWeapon))
            {
                return;
            }

            EnsureAiStowProfile(state);

            string position = state.StowPosition;
            string handedness = state.StowHandedness;
            Vector3 offset = GetConfiguredOffset(position);

            bool changed =
                !string.Equals(position, state.LastAttachedPosition, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(handedness, state.LastAttachedHandedness, StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(offset.X - state.LastAttachedOffset.X) > 0.0005f ||
                Math.Abs(offset.Y - state.LastAttachedOffset.Y) > 0.0005f ||
                Math.Abs(offset.Z - state.LastAttachedOffset.Z) > 0.0005f;

            if (changed)
            {
                AttachAiStowedWeapon(ped, state);
            }
        }

        /// <summary>
        /// Uses bone Spine2 and falls back to Spine3 when the index is 0 or below, then records the
        /// attach inputs for later comparison.
        /// </summary>
        private void AttachAiStowedWeapon(Ped ped, AiStowedWeaponState state)
        {
            try
            {
                if (!SafeEntity.Exists(ped) || state == null || !SafeEntity.Exists(state.StowedWeapon))
                {
                    return;
                }

                int boneIndex = ped.GetBoneIndex(PedBoneId.Spine2);
                if (boneIndex <= 0)
                {
                    boneIndex = ped.GetBoneIndex(PedBoneId.Spine3);
                }

                EnsureAiStowProfile(state);

                string position = state.StowPosition;
                string handedness = state.StowHandedness;
                Vector3 offset = GetConfiguredOffset(position);
                Rotator rotation = GetConfiguredRotation(position, handedness);

                state.StowedWeapon.AttachTo(ped, boneIndex, offset, rotation);
                state.LastAttachedPosition = position;
                state.LastAttachedHandedness = handedness;
                state.LastAttachedOffset = offset;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Next(0, 4) yields 0–3 with equal odds, one roll per combination: 0 Front/Right, 1
        /// Front/Left, 2 Back/Right, 3 Back/Left.
        /// </summary>
        private void AssignRandomAiStowProfile(AiStowedWeaponState state)
        {
            if (state == null)
            {
                return;
            }

            int roll;
            try
            {
                roll = _random.Next(0, 4);
            }
            catch
            {
                roll = 0;
            }

            switch (roll)
            {
                case 0:
                    state.StowPosition = "Front";
                    state.StowHandedness = "Right";
                    break;
                case 1:
                    state.StowPosition = "Front";
                    state.StowHandedness = "Left";
                    break;
                case 2:
                    state.StowPosition = "Back";
                    state.StowHandedness = "Right";
                    break;
                default:
                    state.StowPosition = "Back";
                    state.StowHandedness = "Left";
                    break;
            }
        }

        /// <summary>
        /// Redraws the whole profile if either value is not one of the accepted words, e.g. the
        /// empty strings of a fresh state.
        /// </summary>
        private void EnsureAiStowProfile(AiStowedWeaponState state)
        {
            if (state == null)
            {
                return;
            }

            bool goodPosition =
                string.Equals(state.StowPosition, "Front", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state.StowPosition, "Back", StringComparison.OrdinalIgnoreCase);

            bool goodHandedness =
                string.Equals(state.StowHandedness, "Right", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state.StowHandedness, "Left", StringComparison.OrdinalIgnoreCase);

            if (!goodPosition || !goodHandedness)
            {
                AssignRandomAiStowProfile(state);
            }
        }

        /// <summary>
        /// Same hide rule as the player prop, applied to the ped's vehicle state.
        /// </summary>
        private void RefreshAiVisibility(Ped ped, AiStowedWeaponState state)
        {
            try
            {
                if (state == null || !SafeEntity.Exists(state.StowedWeapon))
                {
                    return;
                }

                bool hideInVehicle = _context.Config.PatrolTools.HideLongWeaponInVehicle && SafeEntity.Exists(ped.CurrentVehicle);
                NativeFunction.Natives.SET_ENTITY_VISIBLE(state.StowedWeapon, !hideInVehicle, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes entries whose prop is gone, whose ped is ineligible, whose weapon is no longer
        /// owned, or whose ped is holding a long gun; keys are gathered first because removing
        /// while enumerating a Dictionary throws.
        /// </summary>
        private void CleanupAiStowedWeapons(Ped player)
        {
            if (_aiStowedWeapons.Count <= 0)
            {
                return;
            }

            List<Ped> toRemove = new List<Ped>();

            foreach (KeyValuePair<Ped, AiStowedWeaponState> pair in _aiStowedWeapons)
            {
                Ped ped = pair.Key;
                AiStowedWeaponState state = pair.Value;
                bool shouldRemove = false;

                try
                {
                    if (state == null || !SafeEntity.Exists(state.StowedWeapon) || !IsAiPedEligibleForStow(player, ped))
                    {
                        shouldRemove = true;
                    }
                    else if (!PedStillHasWeapon(ped, state.WeaponHash))
                    {
                        shouldRemove = true;
                    }
                    else
                    {
                        uint currentWeaponHash;
                        if (TryGetEquippedLongWeapon(ped, out currentWeaponHash))
                        {
                            shouldRemove = true;
                        }
                    }
                }
                catch
                {
                    shouldRemove = true;
                }

                if (shouldRemove)
                {
                    toRemove.Add(ped);
                }
            }

            foreach (Ped ped in toRemove)
            {
                AiStowedWeaponState state;
                if (_aiStowedWeapons.TryGetValue(ped, out state))
                {
                    ClearAiStowedWeapon(ped, state);
                }
            }
        }

        /// <summary>
        /// Deletes the prop and then removes the entry, each step guarded, so removal still happens
        /// if the delete fails.
        /// </summary>
        private void ClearAiStowedWeapon(Ped ped, AiStowedWeaponState state)
        {
            try
            {
                if (state != null && SafeEntity.Exists(state.StowedWeapon))
                {
                    state.StowedWeapon.Delete();
                }
            }
            catch
            {
            }

            try
            {
                _aiStowedWeapons.Remove(ped);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes every prop inside the loop and clears the dictionary afterwards, since changing
        /// it during enumeration would throw.
        /// </summary>
        private void ClearAiStowedWeapons()
        {
            try
            {
                foreach (KeyValuePair<Ped, AiStowedWeaponState> pair in _aiStowedWeapons)
                {
                    try
                    {
                        if (pair.Value != null && SafeEntity.Exists(pair.Value.StowedWeapon))
                        {
                            pair.Value.StowedWeapon.Delete();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            _aiStowedWeapons.Clear();
        }

        /// <summary>
        /// Runs its body at most once per service instance, on the first Tick.
        /// </summary>
        private void EnsureAddonHashesLoaded()
        {
            if (_addonHashesLoaded)
            {
                return;
            }

            _addonHashesLoaded = true;

            foreach (string weaponName in AddonLongWeaponNames)
            {
                try
                {
                    uint hash = Game.GetHashKey(weaponName);
                    if (hash != 0)
                    {
                        _acceptedHashes.Add(hash);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reports the held weapon only when both the descriptor and the weapon object exist, e.g.
        /// an unarmed ped gives false. The unchecked cast keeps the bit pattern of negative int
        /// hashes, so they match the uint set.
        /// </summary>
        private bool TryGetEquippedLongWeapon(Ped ped, out uint weaponHash)
        {
            weaponHash = 0;

            try
            {
                WeaponDescriptor descriptor = ped.Inventory.EquippedWeapon;
                Weapon obj = ped.Inventory.EquippedWeaponObject;

                if (descriptor == null || !SafeEntity.Exists(obj))
                {
                    return false;
                }

                weaponHash = unchecked((uint)descriptor.Hash);
                return _acceptedHashes.Contains(weaponHash);
            }
            catch
            {
                weaponHash = 0;
                return false;
            }
        }

        /// <summary>
        /// Prefers the remembered gun if still owned; otherwise scans at most every 600 ms and
        /// remembers the first match. For example, at GameTime 10 000 with the last scan at 9 700,
        /// 300 &lt; 600, so it returns 0.
        /// </summary>
        private uint SelectWeaponToStow(Ped player)
        {
            if (_lastHeldLongWeaponHash != 0 && PedStillHasWeapon(player, _lastHeldLongWeaponHash))
            {
                return _lastHeldLongWeaponHash;
            }

            if (Game.GameTime - _lastInventoryScanTime < 600)
            {
                return 0;
            }

            _lastInventoryScanTime = Game.GameTime;

            foreach (uint hash in _acceptedHashes)
            {
                if (PedStillHasWeapon(player, hash))
                {
                    _lastHeldLongWeaponHash = hash;
                    return hash;
                }
            }

            return 0;
        }

        /// <summary>
        /// Checks the inventory list first and falls back to the native query when that throws; the
        /// result is false for a missing ped, a 0 hash or a second failure.
        /// </summary>
        private bool PedStillHasWeapon(Ped ped, uint weaponHash)
        {
            try
            {
                if (!SafeEntity.Exists(ped) || weaponHash == 0)
                {
                    return false;
                }

                return ped.Inventory.Weapons.Contains(new WeaponAsset(weaponHash));
            }
            catch
            {
                try
                {
                    return NativeFunction.Natives.HAS_PED_GOT_WEAPON<bool>(ped, weaponHash, false);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Clears any old prop first so the player carries at most one; the hash is set right after
        /// spawning, so the catch's ClearStowedWeapon resets it too.
        /// </summary>
        private void CreateStowedWeapon(Ped player, uint weaponHash)
        {
            try
            {
                if (!SafeEntity.Exists(player) || weaponHash == 0)
                {
                    return;
                }

                ClearStowedWeapon();

                _stowedWeapon = new Weapon(new WeaponAsset(weaponHash), player.Position, 30);
                _stowedWeaponHash = weaponHash;

                _stowedWeapon.Model.LoadAndWait();
                ApplyWeaponComponents(player, _stowedWeapon, weaponHash);
                ApplyWeaponTint(player, _stowedWeapon, weaponHash);

                AttachStowedWeapon(player);
                RefreshVisibility();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to create stowed long weapon.", ex);
                ClearStowedWeapon();
            }
        }

        /// <summary>
        /// Compares current config values with the last attach. For example, switching
        /// LongWeaponStowPosition from Back to Front reattaches on the next tick, while handedness
        /// changes only the rotation.
        /// </summary>
        private void RefreshAttachmentIfNeeded(Ped player)
        {
            if (!SafeEntity.Exists(player) || !SafeEntity.Exists(_stowedWeapon))
            {
                return;
            }

            string position = GetStowPosition();
            string handedness = GetStowHandedness();
            Vector3 offset = GetConfiguredOffset(position);

            bool changed =
                !string.Equals(position, _lastAttachedPosition, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(handedness, _lastAttachedHandedness, StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(offset.X - _lastAttachedOffset.X) > 0.0005f ||
                Math.Abs(offset.Y - _lastAttachedOffset.Y) > 0.0005f ||
                Math.Abs(offset.Z - _lastAttachedOffset.Z) > 0.0005f;

            if (changed)
            {
                AttachStowedWeapon(player);
            }
        }

        /// <summary>
        /// Reads position, offset and handedness from config at call time and records them as the
        /// new attach history.
        /// </summary>
        private void AttachStowedWeapon(Ped player)
        {
            if (!SafeEntity.Exists(player) || !SafeEntity.Exists(_stowedWeapon))
            {
                return;
            }

            int boneIndex = player.GetBoneIndex(PedBoneId.Spine2);
            if (boneIndex <= 0)
            {
                boneIndex = player.GetBoneIndex(PedBoneId.Spine3);
            }

            string position = GetStowPosition();
            Vector3 offset = GetConfiguredOffset(position);
            Rotator rotation = GetConfiguredRotation(position);

            _stowedWeapon.AttachTo(player, boneIndex, offset, rotation);

            _lastAttachedPosition = position;
            _lastAttachedHandedness = GetStowHandedness();
            _lastAttachedOffset = offset;
        }

        /// <summary>
        /// Any value other than "Front" in any letter case, including null, gives "Back".
        /// </summary>
        private string GetStowPosition()
        {
            string configured = _context.Config.PatrolTools.LongWeaponStowPosition;
            return string.Equals(configured, "Front", StringComparison.OrdinalIgnoreCase) ? "Front" : "Back";
        }

        /// <summary>
        /// Any value other than "Right" in any letter case, including null, gives "Left".
        /// </summary>
        private string GetStowHandedness()
        {
            return string.Equals(_context.Config.PatrolTools.LongWeaponStowHandedness, "Right", StringComparison.OrdinalIgnoreCase)
                ? "Right"
                : "Left";
        }

        /// <summary>
        /// Front uses the Front offset triple and anything else the Back triple; player and AI
        /// props share these config values.
        /// </summary>
        private Vector3 GetConfiguredOffset(string position)
        {
            if (string.Equals(position, "Front", StringComparison.OrdinalIgnoreCase))
            {
                return new Vector3(
                    _context.Config.PatrolTools.LongWeaponStowFrontOffsetX,
                    _context.Config.PatrolTools.LongWeaponStowFrontOffsetY,
                    _context.Config.PatrolTools.LongWeaponStowFrontOffsetZ);
            }

            return new Vector3(
                _context.Config.PatrolTools.LongWeaponStowBackOffsetX,
                _context.Config.PatrolTools.LongWeaponStowBackOffsetY,
                _context.Config.PatrolTools.LongWeaponStowBackOffsetZ);
        }

        /// <summary>
        /// Player overload that supplies the configured handedness.
        /// </summary>
        private Rotator GetConfiguredRotation(string position)
        {
            return GetConfiguredRotation(position, GetStowHandedness());
        }

        /// <summary>
        /// Right sets the first component to 180 and flips the sign of the second; Front uses 195
        /// and Back 165. Front/Right gives (180, -195, 0) and Back/Left gives (0, 165, 0).
        /// </summary>
        private Rotator GetConfiguredRotation(string position, string handedness)
        {
            bool front = string.Equals(position, "Front", StringComparison.OrdinalIgnoreCase);
            bool right = string.Equals(handedness, "Right", StringComparison.OrdinalIgnoreCase);

            float yaw = right ? 180f : 0f;
            float pitch = front ? 195f : 165f;

            if (right)
            {
                pitch = -pitch;
            }

            return new Rotator(yaw, pitch, 0f);
        }

        /// <summary>
        /// Copies the tint the owner uses on this weapon hash to the prop; on failure the prop
        /// keeps its spawned tint.
        /// </summary>
        private void ApplyWeaponTint(Ped player, Weapon stowedWeapon, uint weaponHash)
        {
            try
            {
                int tint =NativeFunction.Natives.GET_PED_WEAPON_TINT_INDEX<int>(player, weaponHash);
                NativeFunction.Natives.SET_WEAPON_OBJECT_TINT_INDEX(stowedWeapon, tint);
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each known component, skips flashlight ones unless preserving is on, asks whether
        /// the owner has it on weaponHash, and gives it to the prop. A failing query counts as
        /// absent, and a failed give skips only that component.
        /// </summary>
        private void ApplyWeaponComponents(Ped player, Weapon stowedWeapon, uint weaponHash)
        {
            try
            {
                foreach (uint componentHash in KnownComponentHashes)
                {
                    if (!_context.Config.PatrolTools.PreserveLongWeaponFlashlight &&
                        _flashlightComponents.Contains(componentHash))
                    {
                        continue;
                    }

                    bool hasComponent = false;

                    try
                    {
                        hasComponent =NativeFunction.Natives.HAS_PED_GOT_WEAPON_COMPONENT<bool>(player, weaponHash, componentHash);
                    }
                    catch
                    {
                    }

                    if (!hasComponent)
                    {
                        continue;
                    }

                    try
                    {
                        NativeFunction.Natives.GIVE_WEAPON_COMPONENT_TO_WEAPON_OBJECT(stowedWeapon, componentHash);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs at most every 900 ms, refreshes visibility when vehicle state changed since the
        /// last check, and drops the fields if the prop entity has vanished.
        /// </summary>
        private void PeriodicCleanup(Ped player)
        {
            if (Game.GameTime - _lastCleanupCheckTime < 900)
            {
                return;
            }

            _lastCleanupCheckTime = Game.GameTime;

            bool nowInVehicle = SafeEntity.Exists(player.CurrentVehicle);
            if (_wasInVehicle != nowInVehicle)
            {
                RefreshVisibility();
                _wasInVehicle = nowInVehicle;
            }

            if (!SafeEntity.Exists(_stowedWeapon))
            {
                _stowedWeapon = null;
                _stowedWeaponHash = 0;
            }
        }
    }
}

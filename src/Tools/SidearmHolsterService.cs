/*
 * Swaps the player ped's holster clothing component between a holstered and a drawn variation as
 * the player equips or puts away a pistol from a configurable allow-list, and plays a short draw
 * or holster animation around the swap. Tick is meant to be called repeatedly; it compares the
 * equipped weapon with the state remembered from the previous call and acts only on a change.
 * Animations run in GameFibers that share this object's fields. Each fiber captures a token and
 * stops touching the ped once _animationToken moves on, so a newer draw, holster, cancel or clear
 * supersedes older fibers. The allow-list is parsed lazily from config and re-parsed only when its
 * text changes.
 */
using System;
using System.Collections.Generic;
using PatrolSuite.Core;
using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.Tools
{
    public sealed class SidearmHolsterService
    {
        /// <summary>
        /// Component slot and drawable/texture indices go straight to SET_PED_COMPONENT_VARIATION;
        /// SetComponent skips the call if a drawable or texture is negative.
        /// </summary>
        private const int PistolHolsterComponent = 7;
        private const int PistolHolsteredDrawable = 8;
        private const int PistolHolsteredTexture = 0;
        private const int PistolDrawnDrawable = 2;
        private const int PistolDrawnTexture = 0;
        /// <summary>
        /// Tick compares the equipped hash with this constant and with 0 to decide between playing
        /// the holster animation and an instant swap.
        /// </summary>
        private const uint UnarmedHash = 2725352035u;
        private const string DrawAnimDict = "rcmjosh4";
        private const string DrawAnimName = "josh_leadout_cop2";
        private const string HolsterAnimDict = "reaction@intimidation@cop@unarmed";
        private const string HolsterAnimName = "outro";

        /// <summary>
        /// Used when the configured list is blank, and as a fallback when none of the configured
        /// entries resolve to a non-zero hash.
        /// </summary>
        private static readonly string[] DefaultAllowedPistols =
        {
            "WEAPON_PISTOL",
            "WEAPON_COMBATPISTOL",
            "WEAPON_APPISTOL",
            "WEAPON_PISTOL50",
            "WEAPON_HEAVYPISTOL",
            "WEAPON_VINTAGEPISTOL",
            "WEAPON_SNSPISTOL",
            "WEAPON_MARKSMANPISTOL",
            "WEAPON_PISTOL_MK2",
            "WEAPON_SNSPISTOL_MK2",
            "WEAPON_REVOLVER",
            "WEAPON_REVOLVER_MK2",
            "WEAPON_DOUBLEACTION",
            "WEAPON_CERAMICPISTOL",
            "WEAPON_NAVYREVOLVER",
            "WEAPON_GADGETPISTOL"
        };

        private readonly PatrolSuiteContext _context;
        /// <summary>
        /// Resolved hashes of the allowed pistols, rebuilt by EnsureAllowedPistolHashes;
        /// IsAllowedPistolEquipped checks membership here.
        /// </summary>
        private readonly HashSet<uint> _allowedPistolHashes = new HashSet<uint>();

        /// <summary>
        /// The result of the previous Tick's pistol check; Tick acts only when the new check
        /// differs from it or the pistol hash changes.
        /// </summary>
        private bool _lastPistolOut;
        /// <summary>
        /// Edge flag so entering and leaving a vehicle are each handled once, not on every tick.
        /// </summary>
        private bool _wasInVehicle;
        /// <summary>
        /// Which variation was last applied: true after ApplyUnholstered, false after
        /// ApplyHolstered; StatusText reads it alongside _lastPistolOut.
        /// </summary>
        private bool _pistolHolsterDrawn;
        private bool _animationRunning;
        /// <summary>
        /// Incremented to invalidate every fiber started before it; _animationRunning is cleared by
        /// a fiber only while its token is still current.
        /// </summary>
        private int _animationToken;
        private uint _lastWeaponHash;
        /// <summary>
        /// Raw config text the hash set was built from, used as a cache key.
        /// </summary>
        private string _loadedAllowedPistolList = string.Empty;

        public SidearmHolsterService(PatrolSuiteContext context)
        {
            _context = context;
        }

        public string StatusText
        {
            // Reports "Pistol Drawn" if either the last check saw a pistol or the drawn variation
            // is applied, so it stays drawn during the draw animation.
            get
            {
                if (_context == null || _context.Config == null || !_context.Config.PatrolTools.EnableSidearmHolsters)
                {
                    return "Inactive";
                }

                return _lastPistolOut || _pistolHolsterDrawn ? "Pistol Drawn" : "Ready";
            }
        }

        public int AllowedPistolCount
        {
            // Reading the count also triggers parsing of the configured list if it has not been
            // parsed or has changed.
            get
            {
                EnsureAllowedPistolHashes();
                return _allowedPistolHashes.Count;
            }
        }

        /// <summary>
        /// Compares the equipped weapon against the remembered state and starts a draw, a holster
        /// animation, or an instant holster; any exception is logged and the tick is skipped.
        /// </summary>
        public void Tick()
        {
            try
            {
                if (_context == null || _context.Config == null || !_context.Config.PatrolTools.EnableSidearmHolsters)
                {
                    // Disabled config clears remembered state so re-enabling starts from scratch.
                    ResetRuntimeState();
                    return;
                }

                EnsureAllowedPistolHashes();

                Ped player = Game.LocalPlayer.Character;
                if (!SafeEntity.Exists(player) || player.IsDead)
                {
                    ResetRuntimeState();
                    return;
                }

                if (SafeEntity.Exists(player.CurrentVehicle))
                {
                    // Only on the first tick in a vehicle, and only if a pistol was out, the
                    // component is set back to holstered; later ticks in the vehicle just keep the
                    // remembered weapon cleared.
                    if (!_wasInVehicle && (_lastPistolOut || _pistolHolsterDrawn))
                    {
                        ApplyHolstered(player);
                    }

                    _wasInVehicle = true;
                    _lastPistolOut = false;
                    _lastWeaponHash = 0;
                    return;
                }

                // After leaving a vehicle the remembered weapon is cleared, so a pistol still held
                // counts as newly drawn on this same tick and gets the draw animation.
                if (_wasInVehicle)
                {
                    _wasInVehicle = false;
                    _lastPistolOut = false;
                    _lastWeaponHash = 0;
                }

                uint weaponHash;
                bool allowedPistolEquipped = IsAllowedPistolEquipped(player, out weaponHash);
                // For example, going from allowed pistol A to allowed pistol B keeps
                // allowedPistolEquipped true on both ticks, but the hash differs, so the draw
                // animation runs again for B.
                bool switchedBetweenAllowedPistols = allowedPistolEquipped && weaponHash != _lastWeaponHash;

                // Nothing changed since the last tick: same pistol still out, or still no pistol.
                if (allowedPistolEquipped == _lastPistolOut && !switchedBetweenAllowedPistols)
                {
                    return;
                }

                if (allowedPistolEquipped)
                {
                    _lastPistolOut = true;
                    _lastWeaponHash = weaponHash;
                    StartDrawAnimation(player, weaponHash);
                }
                else
                {
                    uint currentWeaponHash = GetCurrentWeaponHash(player);
                    _lastPistolOut = false;
                    _lastWeaponHash = 0;

                    // Putting the weapon away to empty hands gets the holster animation; switching
                    // to some other non-pistol weapon cancels any animation and swaps to holstered
                    // at once.
                    if (currentWeaponHash == UnarmedHash || currentWeaponHash == 0)
                    {
                        StartHolsterAnimation(player);
                    }
                    else
                    {
                        CancelAnimationRespectingCurrentWeapon(player);
                        ApplyHolstered(player);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Sidearm Holster tick failed: " + ex.Message);
            }
        }

        public void RefreshAppearance()
        {
            // Forgetting the remembered state makes the following Tick treat a held pistol as
            // newly drawn and reapply the matching variation.
            ResetRuntimeState();

            try
            {
                Tick();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Bumping the token first stops running fibers from changing the component after this
        /// point; runtime state is reset even if the ped calls throw.
        /// </summary>
        public void ClearHolsterState()
        {
            try
            {
                Ped player = Game.LocalPlayer.Character;
                if (SafeEntity.Exists(player))
                {
                    _animationToken++;
                    _animationRunning = false;
                    ApplyHolstered(player);
                    StopKnownAnimations(player);
                }
            }
            catch
            {
            }

            ResetRuntimeState();
        }

        public void Shutdown()
        {
            ClearHolsterState();
        }

        public static string DefaultAllowedPistolList()
        {
            return string.Join(",", DefaultAllowedPistols);
        }

        private void EnsureAllowedPistolHashes()
        {
            // A blank list is replaced by the defaults and written back into config, so the
            // setting shows what is in effect.
            string raw = _context.Config.PatrolTools.SidearmAllowedPistols;
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = DefaultAllowedPistolList();
                _context.Config.PatrolTools.SidearmAllowedPistols = raw;
            }

            // Comparison ignores case, matching ResolveWeaponHash, which uppercases names before
            // hashing.
            if (string.Equals(_loadedAllowedPistolList, raw, StringComparison.OrdinalIgnoreCase) &&
                _allowedPistolHashes.Count > 0)
            {
                return;
            }

            _allowedPistolHashes.Clear();
            _loadedAllowedPistolList = raw;

            // Entries may be separated by commas, semicolons or pipes; empty entries between
            // separators are dropped.
            string[] tokens = raw.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                uint hash = ResolveWeaponHash(tokens[i]);
                if (hash != 0)
                {
                    _allowedPistolHashes.Add(hash);
                }
            }

            // For example, a list such as "0" resolves to nothing, so the defaults are loaded; the
            // raw text is still stored as the key, so this is not repeated each tick.
            if (_allowedPistolHashes.Count == 0)
            {
                for (int i = 0; i < DefaultAllowedPistols.Length; i++)
                {
                    uint hash = ResolveWeaponHash(DefaultAllowedPistols[i]);
                    if (hash != 0)
                    {
                        _allowedPistolHashes.Add(hash);
                    }
                }
            }
        }

        private bool IsAllowedPistolEquipped(Ped player, out uint weaponHash)
        {
            weaponHash = GetCurrentWeaponHash(player);
            return weaponHash != 0 && _allowedPistolHashes.Contains(weaponHash);
        }

        /// <summary>
        /// Returns 0 when the ped is gone, has no equipped weapon or the read throws, and callers
        /// treat 0 as no weapon.
        /// </summary>
        private static uint GetCurrentWeaponHash(Ped player)
        {
            if (!SafeEntity.Exists(player))
            {
                return 0;
            }

            try
            {
                WeaponDescriptor weapon = player.Inventory.EquippedWeapon;
                if (weapon == null)
                {
                    return 0;
                }

                // Converts the enum through int into the same uint form that ResolveWeaponHash
                // produces and the hash set stores.
                return (uint)(int)weapon.Hash;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Timeline once the dictionary loads: weapon hidden and animation started, after 220 ms
        /// the drawn variation is applied and the weapon shown, after 480 ms more the weapon is
        /// made visible again and the animation stopped.
        /// </summary>
        private void StartDrawAnimation(Ped player, uint weaponHash)
        {
            if (!SafeEntity.Exists(player))
            {
                return;
            }

            // A running fiber is invalidated and its animation stopped, and the weapon made
            // visible again, since a draw fiber may have hidden it.
            if (_animationRunning)
            {
                _animationToken++;
                _animationRunning = false;
                StopKnownAnimations(player);
                RestoreCurrentWeaponVisible(player);
            }

            _animationRunning = true;
            int token = ++_animationToken;

            GameFiber.StartNew(delegate
            {
                try
                {
                    Ped currentPlayer = Game.LocalPlayer.Character;
                    // The ped is re-read inside the fiber because the fiber starts later and the
                    // player may have died or got into a vehicle.
                    if (!SafeEntity.Exists(currentPlayer) || currentPlayer.IsDead || SafeEntity.Exists(currentPlayer.CurrentVehicle))
                    {
                        return;
                    }

                    if (!IsSpecificWeaponSelected(currentPlayer, weaponHash))
                    {
                        return;
                    }

                    // If the dictionary does not load within 1500 ms, the drawn variation is
                    // applied without animation, but only while this fiber is current and the same
                    // pistol is selected.
                    if (!LoadAnimDict(DrawAnimDict, 1500))
                    {
                        if (token == _animationToken && IsSpecificWeaponSelected(currentPlayer, weaponHash))
                        {
                            ApplyUnholstered(currentPlayer);
                        }

                        return;
                    }

                    try
                    {
                        NativeFunction.Natives.SET_PED_CURRENT_WEAPON_VISIBLE(currentPlayer, false, true, false, false);
                    }
                    catch
                    {
                    }

                    NativeFunction.Natives.TASK_PLAY_ANIM(
                        currentPlayer,
                        DrawAnimDict,
                        DrawAnimName,
                        8.0f,
                        -8.0f,
                        -1,
                        48,
                        0.0f,
                        false,
                        false,
                        false);

                    GameFiber.Wait(220);

                    // _lastPistolOut is rechecked because Tick may have seen the pistol put away
                    // during the 220 ms wait.
                    if (token == _animationToken &&
                        _lastPistolOut &&
                        SafeEntity.Exists(currentPlayer) &&
                        !currentPlayer.IsDead &&
                        IsSpecificWeaponSelected(currentPlayer, weaponHash))
                    {
                        ApplyUnholstered(currentPlayer);

                        try
                        {
                            NativeFunction.Natives.SET_PED_CURRENT_WEAPON_VISIBLE(currentPlayer, true, true, false, false);
                        }
                        catch
                        {
                        }
                    }

                    GameFiber.Wait(480);

                    // This runs even when the swap above was skipped, so the weapon is never left
                    // hidden.
                    if (token == _animationToken && SafeEntity.Exists(currentPlayer))
                    {
                        RestoreCurrentWeaponVisible(currentPlayer);
                        NativeFunction.Natives.STOP_ANIM_TASK(
                            currentPlayer,
                            DrawAnimDict,
                            DrawAnimName,
                            -4.0f);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Sidearm Holster draw animation failed: " + ex.Message);
                    try
                    {
                        Ped currentPlayer = Game.LocalPlayer.Character;
                        if (token == _animationToken && _lastPistolOut && SafeEntity.Exists(currentPlayer) && IsSpecificWeaponSelected(currentPlayer, weaponHash))
                        {
                            RestoreCurrentWeaponVisible(currentPlayer);
                            ApplyUnholstered(currentPlayer);
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // An outdated fiber leaves _animationRunning alone because a newer fiber or a
                    // cancel owns it.
                    if (token == _animationToken)
                    {
                        _animationRunning = false;
                    }
                }
            });
        }

        /// <summary>
        /// Timeline: animation started, after 180 ms the holstered variation is applied, after 320
        /// ms more the animation stopped; if the dictionary fails to load, the swap happens at
        /// once.
        /// </summary>
        private void StartHolsterAnimation(Ped player)
        {
            if (!SafeEntity.Exists(player))
            {
                return;
            }

            // A holster requested while a draw or holster fiber is live snaps straight to
            // holstered instead of starting another animation.
            if (_animationRunning)
            {
                _animationToken++;
                _animationRunning = false;
                StopKnownAnimations(player);
                RestoreCurrentWeaponVisible(player);
                ApplyHolstered(player);
                return;
            }

            _animationRunning = true;
            int token = ++_animationToken;

            GameFiber.StartNew(delegate
            {
                try
                {
                    Ped currentPlayer = Game.LocalPlayer.Character;
                    if (!SafeEntity.Exists(currentPlayer) || currentPlayer.IsDead || SafeEntity.Exists(currentPlayer.CurrentVehicle))
                    {
                        return;
                    }

                    if (LoadAnimDict(HolsterAnimDict, 1500))
                    {
                        NativeFunction.Natives.TASK_PLAY_ANIM(
                            currentPlayer,
                            HolsterAnimDict,
                            HolsterAnimName,
                            8.0f,
                            -8.0f,
                            -1,
                            48,
                            0.0f,
                            false,
                            false,
                            false);

                        GameFiber.Wait(180);
                    }

                    // Skipped if a pistol was drawn again meanwhile, which would have started a
                    // newer fiber and changed the token.
                    if (token == _animationToken && !_lastPistolOut && SafeEntity.Exists(currentPlayer) && !currentPlayer.IsDead)
                    {
                        ApplyHolstered(currentPlayer);
                    }

                    GameFiber.Wait(320);

                    if (token == _animationToken && SafeEntity.Exists(currentPlayer))
                    {
                        NativeFunction.Natives.STOP_ANIM_TASK(
                            currentPlayer,
                            HolsterAnimDict,
                            HolsterAnimName,
                            -4.0f);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Sidearm Holster holster animation failed: " + ex.Message);
                    try
                    {
                        Ped currentPlayer = Game.LocalPlayer.Character;
                        if (token == _animationToken && !_lastPistolOut && SafeEntity.Exists(currentPlayer))
                        {
                            ApplyHolstered(currentPlayer);
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    if (token == _animationToken)
                    {
                        _animationRunning = false;
                    }
                }
            });
        }

        /// <summary>
        /// Invalidates any running fiber and stops both known animations; exceptions are swallowed.
        /// </summary>
        private void CancelAnimationRespectingCurrentWeapon(Ped player)
        {
            try
            {
                _animationToken++;
                _animationRunning = false;
                StopKnownAnimations(player);
                RestoreCurrentWeaponVisible(player);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the selected-weapon native and falls back to the inventory's equipped weapon if
        /// the native call throws; a 0 hash never matches.
        /// </summary>
        private static bool IsSpecificWeaponSelected(Ped player, uint weaponHash)
        {
            if (!SafeEntity.Exists(player) || weaponHash == 0)
            {
                return false;
            }

            try
            {
                return (uint)NativeFunction.Natives.GET_SELECTED_PED_WEAPON<uint>(player) == weaponHash;
            }
            catch
            {
                try
                {
                    WeaponDescriptor weapon = player.Inventory.EquippedWeapon;
                    return weapon != null && (uint)(int)weapon.Hash == weaponHash;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Requests the dictionary and yields one frame at a time until it loads; returns false on
        /// timeout or on any exception, so it must run inside a GameFiber.
        /// </summary>
        private static bool LoadAnimDict(string dictionary, uint timeoutMs)
        {
            try
            {
                NativeFunction.Natives.REQUEST_ANIM_DICT(dictionary);
                uint start = Game.GameTime;
                while (!NativeFunction.Natives.HAS_ANIM_DICT_LOADED<bool>(dictionary))
                {
                    GameFiber.Yield();
                    // Unsigned subtraction keeps the elapsed time correct even if GameTime wraps
                    // past uint.MaxValue between reads.
                    if (Game.GameTime - start > timeoutMs)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ApplyHolstered(Ped player)
        {
            // The flag only changes when the ped exists.
            if (!SafeEntity.Exists(player))
            {
                return;
            }

            SetComponent(player, PistolHolsterComponent, PistolHolsteredDrawable, PistolHolsteredTexture);
            _pistolHolsterDrawn = false;
        }

        private void ApplyUnholstered(Ped player)
        {
            if (!SafeEntity.Exists(player))
            {
                return;
            }

            SetComponent(player, PistolHolsterComponent, PistolDrawnDrawable, PistolDrawnTexture);
            _pistolHolsterDrawn = true;
        }

        /// <summary>
        /// Any failure of the native call is swallowed, leaving the current variation in place.
        /// </summary>
        private static void SetComponent(Ped ped, int component, int drawable, int texture)
        {
            if (!SafeEntity.Exists(ped) || drawable < 0 || texture < 0)
            {
                return;
            }

            try
            {
                NativeFunction.Natives.SET_PED_COMPONENT_VARIATION(ped, component, drawable, texture, 0);
            }
            catch
            {
            }
        }

        private static void RestoreCurrentWeaponVisible(Ped ped)
        {
            if (!SafeEntity.Exists(ped))
            {
                return;
            }

            try
            {
                NativeFunction.Natives.SET_PED_CURRENT_WEAPON_VISIBLE(ped, true, true, false, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops both the draw and holster animations, since the caller may not know which one is
        /// playing.
        /// </summary>
        private static void StopKnownAnimations(Ped ped)
        {
            if (!SafeEntity.Exists(ped))
            {
                return;
            }

            try
            {
                NativeFunction.Natives.STOP_ANIM_TASK(ped, DrawAnimDict, DrawAnimName, -4.0f);
                NativeFunction.Natives.STOP_ANIM_TASK(ped, HolsterAnimDict, HolsterAnimName, -4.0f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A numeric entry is used as the hash itself; any other entry is uppercased and hashed, so
        /// "weapon_pistol" and "WEAPON_PISTOL" match. Blank entries, failed hashing and the entry
        /// "0" give 0, which callers drop.
        /// </summary>
        private static uint ResolveWeaponHash(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 0;
            }

            string trimmed = raw.Trim();
            uint numeric;
            if (uint.TryParse(trimmed, out numeric))
            {
                return numeric;
            }

            try
            {
                return Game.GetHashKey(trimmed.ToUpperInvariant());
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Leaves _animationToken and _animationRunning untouched, so fibers already running can
        /// finish.
        /// </summary>
        private void ResetRuntimeState()
        {
            _lastPistolOut = false;
            _wasInVehicle = false;
            _pistolHolsterDrawn = false;
            _lastWeaponHash = 0;
        }
    }
}

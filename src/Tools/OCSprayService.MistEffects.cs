/*
 * Draws the OC spray visuals: a chain of translucent marker puffs along the spray direction, a
 * looped native particle effect attached to the sprayer's weapon entity, and a canvas readout of
 * the canister level and last spray result. The particle methods share the handle, weapon-entity
 * and active fields. StopSprayParticleEffect clears all three together, and
 * StartSprayParticleEffect restarts the effect only when the weapon entity changes. The canvas
 * renderer is created on first use, hidden by sending a Visible=false state, and disposed back to
 * null. Drawing calls swallow their exceptions so the visuals cannot interrupt spraying.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using Rage;
using Rage.Attributes;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using RAGENativeUI;
using RAGENativeUI.Elements;
using PatrolSuite.Core;
using PatrolSuite.Utilities;

namespace PatrolSuite.Tools
{
    public sealed partial class OCSprayService
    {
        /// <summary>
        /// Builds eight marker puffs from the sprayer's origin and direction each time it is
        /// called, using now only as the phase of the wobble animation.
        /// </summary>
        private void DrawScriptSprayMist(Ped sprayer, uint now)
        {
            try
            {
                if (!SafeEntity.Exists(sprayer)) return;

                Vector3 origin = SprayOrigin(sprayer);
                Vector3 forward = Normalize(SprayDirection(sprayer));
                // This is forward turned a quarter turn in the horizontal plane. If forward points
                // straight up or down it has no length, so the next line falls back to the X axis.
                Vector3 lateral = Normalize(new Vector3(forward.Y, -forward.X, 0f));
                if (Distance(lateral, new Vector3(0f, 0f, 0f)) < 0.001f) lateral = new Vector3(1f, 0f, 0f);
                Vector3 up = new Vector3(0f, 0f, 1f);

                Vector3 sprayMouth = origin + (forward * 0.08f);
                const int puffs = 8;

                for (int i = 1; i <= puffs; i++)
                {
                    // Each puff gets a larger t as it sits further out. At i=1, t=0.125 gives
                    // spread 0.026, alpha 109 and scale 0.035. At i=8, t=1 gives a distance 1.42
                    // past SprayParticleOffsetX, spread 0.127, alpha 40 and scale 0.096. The plume
                    // widens and fades as it travels.
                    float t = (float)i / (float)puffs;
                    float distance = SprayParticleOffsetX + (t * 1.42f);
                    float spread = 0.012f + (t * 0.115f);

                    // Different frequencies and per-puff phase offsets make the puffs drift
                    // independently. The vertical wobble is scaled by 0.28, so the cloud sways
                    // more sideways than up and down.
                    float wobbleA = (float)Math.Sin((now * 0.042f) + (i * 1.41f));
                    float wobbleB = (float)Math.Cos((now * 0.037f) + (i * 1.91f));

                    Vector3 position = sprayMouth
                        + (forward * distance)
                        + (lateral * (wobbleA * spread))
                        + (up * (wobbleB * spread * 0.28f));

                    // Computed values run from 109 down to 40, which stays inside the 18–110
                    // clamp.
                    int alpha = Clamp(118 - (int)(t * 78f), 18, 110);
                    float scale = 0.026f + (t * 0.070f);

                    DrawMistPuff(position, scale, alpha);
                }
            }
            catch
            {
                // Mist decoration must never break spray gameplay.
            }
        }

        /// <summary>
        /// Draws one mist-coloured line with alpha held between 18 and 160.
        /// </summary>
        private static void DrawMistLine(Vector3 from, Vector3 to, int alpha)
        {
            try
            {
                NativeFunction.Natives.DRAW_LINE(from.X, from.Y, from.Z, to.X, to.Y, to.Z, 230, 235, 235, Clamp(alpha, 18, 160));
            }
            catch
            {
                // ignored.
            }
        }

        /// <summary>
        /// Draws one marker at position with a uniform scale, no rotation, and the alpha clamped
        /// again to 18–145.
        /// </summary>
        private static void DrawMistPuff(Vector3 position, float scale, int alpha)
        {
            try
            {
                // Flat transparent marker type 28 is the only stable visible mist here.
                // Do not use DRAW_CHECKPOINT/core checkpoint natives; they can crash RPH.
                NativeFunction.Natives.DRAW_MARKER(
                    28,
                    position.X, position.Y, position.Z,
                    0f, 0f, 0f,
                    0f, 0f, 0f,
                    scale, scale, scale,
                    230, 235, 235, Clamp(alpha, 18, 145),
                    false, true, 2, false,
                    "", "", false);
            }
            catch
            {
                // Mist decoration must never break spray gameplay.
            }
        }

        /// <summary>
        /// Safe to call repeatedly. It returns early while the running effect is already on the
        /// same weapon entity, and it stops the effect when the ped or its weapon entity is gone.
        /// </summary>
        private void StartSprayParticleEffect(Ped sprayer)
        {
            // Keep the native particle effect on the ped's current weapon-entity node.
            // This is intentionally mounted to the weapon hand so the mist tracks the character instead of reading as a fixed world-position effect.
            if (!SafeEntity.Exists(sprayer))
            {
                StopSprayParticleEffect();
                return;
            }

            try
            {
                int weaponEntity = GetCurrentWeaponEntityHandle(sprayer);
                if (weaponEntity == 0)
                {
                    StopSprayParticleEffect();
                    return;
                }

                if (_sprayParticleActive && _sprayParticleHandle != 0 && _lastParticleWeaponEntity == weaponEntity)
                    return;

                // Any effect left on an older weapon entity is stopped before a new one starts, so
                // only one looped handle is held.
                StopSprayParticleEffect();

                // Until the asset reports loaded, this returns without starting, and a later call
                // tries again.
                if (!EnsureSprayParticleAssetLoaded()) return;

                // The asset selection applies to the next particle call, so it must stay directly
                // before the start call.
                NativeFunction.Natives.USE_PARTICLE_FX_ASSET_NEXT_CALL(SprayParticleDict);
                _sprayParticleHandle = NativeFunction.Natives.START_PARTICLE_FX_LOOPED_ON_ENTITY<int>(
                    SprayParticleName,
                    weaponEntity,
                    SprayParticleOffsetX, SprayParticleOffsetY, SprayParticleOffsetZ,
                    SprayParticleRotX, SprayParticleRotY, SprayParticleRotZ,
                    SprayParticleScale,
                    false, false, false);

                _lastParticleWeaponEntity = weaponEntity;
                // A zero handle leaves the effect inactive, so the next call attempts a fresh
                // start.
                _sprayParticleActive = _sprayParticleHandle != 0;
            }
            catch (Exception ex)
            {
                _sprayParticleActive = false;
                _sprayParticleHandle = 0;
                _lastParticleWeaponEntity = 0;
                Logger.Warn(string.Format("OC Spray particle start failed: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Returns 0 when the ped is missing or the native throws, and callers treat 0 as having no
        /// weapon entity.
        /// </summary>
        private static int GetCurrentWeaponEntityHandle(Ped ped)
        {
            if (!SafeEntity.Exists(ped)) return 0;
            try
            {
                return (int)NativeFunction.Natives.GET_CURRENT_PED_WEAPON_ENTITY_INDEX<int>(ped);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sends the asset request only once, then polls the loaded state on every call.
        /// </summary>
        private bool EnsureSprayParticleAssetLoaded()
        {
            try
            {
                if (!_sprayParticleAssetRequested)
                {
                    NativeFunction.Natives.REQUEST_NAMED_PTFX_ASSET(SprayParticleDict);
                    _sprayParticleAssetRequested = true;
                }

                return (bool)NativeFunction.Natives.HAS_NAMED_PTFX_ASSET_LOADED<bool>(SprayParticleDict);
            }
            catch
            {
                return false;
            }
        }

        private void StopSprayParticleEffect()
        {
            // Returns early when nothing is running, so no stop native is issued.
            if (!_sprayParticleActive && _sprayParticleHandle == 0) return;

            try
            {
                if (_sprayParticleHandle != 0)
                    NativeFunction.Natives.STOP_PARTICLE_FX_LOOPED(_sprayParticleHandle, false);
            }
            catch
            {
                // ignored.
            }

            // The fields are reset even if the stop native threw, so the next start begins from a
            // clean state.
            _sprayParticleHandle = 0;
            _lastParticleWeaponEntity = 0;
            _sprayParticleActive = false;
        }

        /// <summary>
        /// Returns true whenever the canvas handled this frame, including when it was hidden
        /// because display and debug are both off. It returns false once the canvas has failed.
        /// </summary>
        private bool TryUpdateOCCanvas(uint now)
        {
            if (_canvasFailed) return false;

            try
            {
                if (!IsCanisterDisplayEnabled() && !_ocSprayDebug)
                {
                    HideOCCanvas();
                    return true;
                }

                if (_canvasRenderer == null) _canvasRenderer = new OCSprayCanvasRenderer();

                int visiblePercent = GetCanisterPercent();
                // Shows a percentage with CONTACT while now has not passed _lastSprayVisualUntil,
                // and READY after that.
                string signalText = now <= _lastSprayVisualUntil
                    ? ((int)Math.Round(Math.Max(0f, Math.Min(1f, _lastSpraySignalQuality)) * 100f)).ToString() + "% CONTACT"
                    : "READY";

                // IsEmpty covers 0 or below and IsLow covers 1 to 25. IsSpraying also holds when
                // the last mode text is FACE EXPOSURE in any letter case. The cursor is shown only
                // in placement mode.
                OCSprayCanvasState state = new OCSprayCanvasState
                {
                    Visible = true,
                    PlacementMode = _displayPlacementMode,
                    X = GetOCSprayDisplayX(),
                    Y = GetOCSprayDisplayY(),
                    Scale = GetOCSprayDisplayScale(),
                    CursorVisible = _displayPlacementMode,
                    CursorX = _virtualCursorX,
                    CursorY = _virtualCursorY,
                    Percent = visiblePercent,
                    IsSpraying = _wasSpraying || string.Equals(_lastSprayModeText, "FACE EXPOSURE", StringComparison.OrdinalIgnoreCase),
                    IsEmpty = visiblePercent <= 0,
                    IsLow = visiblePercent > 0 && visiblePercent <= 25,
                    ModeText = _lastSprayModeText,
                    TargetText = ShortDebugText(_lastSprayTargetName),
                    SignalText = signalText,
                    DebugEnabled = _ocSprayDebug,
                    DebugLine1 = "DBG " + _debugLastHitText,
                    DebugLine2 = ShortDebugText(_debugLastExposureText)
                };

                _canvasRenderer.Update(state);
                return true;
            }
            catch (Exception ex)
            {
                // The failure flag is never cleared here, so every later call returns false at
                // once without touching the renderer.
                _canvasFailed = true;
                Logger.Warn("OC Spray RawCanvas display failed; using native fallback: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hides the renderer without disposing it, so the same instance is reused when the display
        /// comes back.
        /// </summary>
        private void HideOCCanvas()
        {
            try
            {
                if (_canvasRenderer != null)
                    _canvasRenderer.Update(new OCSprayCanvasState { Visible = false });
            }
            catch
            {
                // Canvas cleanup must never break spray gameplay.
            }
        }

        /// <summary>
        /// The field is nulled even when Dispose throws, so the next update builds a new renderer.
        /// </summary>
        private void DisposeOCCanvas()
        {
            try
            {
                if (_canvasRenderer != null)
                {
                    _canvasRenderer.Dispose();
                    _canvasRenderer = null;
                }
            }
            catch
            {
                _canvasRenderer = null;
            }
        }

    }
}

// Stand-in for the script hook's Rage.Native (not the real one). Every call is recorded; a call that
// reads or writes state this stand-in keeps (controls, entities, vehicles, weapons, camera, screen
// text) is answered from it, and every other call returns the default of the asked type.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace Rage.Native
{
    public static class NativeFunction
    {
        public static dynamic Natives { get; } = new NativeDispatcher();
    }

    internal sealed class NativeDispatcher : DynamicObject
    {
        private static readonly uint UnarmedHash = Game.GetHashKey("WEAPON_UNARMED");
        /// <summary>
        /// In this stub a few natives give fixed or simplified answers where the game computes
        /// them. Anim dictionaries and particle assets report as loaded at once, while the game
        /// loads them over frames after a request. PLACE_OBJECT_ON_GROUND_PROPERLY sets the height
        /// to 0 rather than to the ground under the object. GET_LABEL_TEXT gives back the label
        /// itself rather than the game's text for it.
        /// </summary>
        private static readonly Dictionary<string, Func<object[], object>> Handlers = new Dictionary<string, Func<object[], object>>
        {
            { "IS_CONTROL_PRESSED", a => Held(a) && !Disabled(a) },
            { "IS_DISABLED_CONTROL_PRESSED", a => Held(a) },
            { "IS_CONTROL_JUST_PRESSED", a => JustPressed(a) && !Disabled(a) },
            { "IS_DISABLED_CONTROL_JUST_PRESSED", a => JustPressed(a) },
            { "GET_DISABLED_CONTROL_NORMAL", a => Held(a) ? 1f : 0f },
            { "GET_CONTROL_VALUE", a => Held(a) ? 254 : 127 },
            { "DISABLE_CONTROL_ACTION", a => HostControl.DisabledControls.Add(Int(a[1])) },
            { "DISABLE_ALL_CONTROL_ACTIONS", a => HostControl.AllControlsDisabled = true },
            { "GET_HASH_KEY", a => Game.GetHashKey((string)a[0]) },
            { "SET_GAME_PAUSED", a => Game.IsPaused = Bool(a[0]) },
            { "GET_ENTITY_HEADING", a => E(a).Heading },
            { "GET_ENTITY_FORWARD_VECTOR", a => E(a).ForwardVector },
            { "GET_ENTITY_SPEED_VECTOR", a => Bool(a[1]) ? E(a).GetPositionOffset(E(a).Position + E(a).Velocity) : E(a).Velocity },
            { "GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS", a => E(a).GetPositionOffset(new Vector3(Float(a[1]), Float(a[2]), Float(a[3]))) },
            { "GET_ENTITY_INVINCIBLE", a => E(a).IsInvincible },
            { "SET_ENTITY_VISIBLE", a => E(a).IsVisible = Bool(a[1]) },
            { "HAS_ENTITY_CLEAR_LOS_TO_ENTITY", a => !World.TraceLine(E(a).Position, ((Entity)a[1]).Position, TraceFlags.IntersectEverything, E(a), (Entity)a[1]).Hit },
            { "PLACE_OBJECT_ON_GROUND_PROPERLY", a => E(a).Position = new Vector3(E(a).Position.X, E(a).Position.Y, 0f) },
            { "REQUEST_ANIM_DICT", a => null },
            { "HAS_ANIM_DICT_LOADED", a => true },
            { "HAS_NAMED_PTFX_ASSET_LOADED", a => true },
            { "TASK_PLAY_ANIM", a => { P(a).Tasks.PlayAnimation((string)a[1], (string)a[2], 1f, AnimationFlags.None); return null; } },
            { "IS_ENTITY_PLAYING_ANIM", a => a[0] is Ped && P(a).Tasks.CurrentTask == "PlayAnimation " + a[1] + " " + a[2] },
            { "STOP_ANIM_TASK", a => { P(a).Tasks.Clear(); return null; } },
            { "CLEAR_PED_TASKS", a => { P(a).Tasks.Clear(); return null; } },
            { "IS_PED_IN_ANY_VEHICLE", a => P(a).IsInAnyVehicle(false) },
            { "IS_PED_HUMAN", a => P(a).IsHuman },
            { "IS_PED_ARMED", a => P(a).Inventory.EquippedWeapon != null },
            { "SET_PED_TO_RAGDOLL", a => P(a).IsRagdoll = true },
            { "SET_PED_INTO_VEHICLE", a => { P(a).WarpIntoVehicle((Vehicle)a[1], Int(a[2])); return null; } },
            { "GET_SELECTED_PED_WEAPON", a => P(a).Inventory.EquippedWeapon != null ? P(a).Inventory.EquippedWeapon.Asset.Hash : UnarmedHash },
            { "HAS_PED_GOT_WEAPON", a => P(a).Inventory.Find(UInt(a[1])) != null },
            { "GET_AMMO_IN_PED_WEAPON", a => P(a).Inventory.Find(UInt(a[1])) == null ? 0 : (int)P(a).Inventory.Find(UInt(a[1])).Ammo },
            { "REMOVE_WEAPON_FROM_PED", a => { P(a).Inventory.Remove(UInt(a[1])); return null; } },
            { "SET_PED_AMMO", a => { if (P(a).Inventory.Find(UInt(a[1])) != null) P(a).Inventory.Find(UInt(a[1])).Ammo = (short)Int(a[2]); return null; } },
            { "GET_PED_BONE_COORDS", a => P(a).GetOffsetPosition(new Vector3(Float(a[2]), Float(a[3]), Float(a[4]))) + new Vector3(0f, 0f, 1f) },
            { "GET_VEHICLE_CLASS", a => V(a).Class },
            { "GET_IS_VEHICLE_ENGINE_RUNNING", a => V(a).IsEngineOn },
            { "SET_VEHICLE_ENGINE_ON", a => V(a).IsEngineOn = Bool(a[1]) },
            { "IS_VEHICLE_SIREN_ON", a => V(a).IsSirenOn },
            { "SET_VEHICLE_HAS_MUTED_SIRENS", a => V(a).IsSirenSilent = Bool(a[1]) },
            { "IS_HORN_ACTIVE", a => V(a).Driver != null && V(a).Driver.IsPlayer && Game.LocalPlayer.IsPressingHorn },
            { "SET_VEHICLE_BRAKE_LIGHTS", a => V(a).AreBrakeLightsOn = Bool(a[1]) },
            { "IS_VEHICLE_TYRE_BURST", a => V(a).Wheels[Int(a[1])].IsBurst },
            { "SET_VEHICLE_TYRE_BURST", a => V(a).Wheels[Int(a[1])].IsBurst = true },
            { "ROLL_DOWN_WINDOW", a => V(a).Windows[Int(a[1])] = true },
            { "ROLL_UP_WINDOW", a => V(a).Windows[Int(a[1])] = false },
            { "SET_VEHICLE_FORWARD_SPEED", a => V(a).Speed = Float(a[1]) },
            { "SET_VEHICLE_UNDRIVEABLE", a => V(a).IsDriveable = !Bool(a[1]) },
            { "GET_VEHICLE_BODY_HEALTH", a => V(a).BodyHealth },
            { "IS_VEHICLE_STOPPED", a => V(a).Speed < 0.05f },
            { "GET_DISPLAY_NAME_FROM_VEHICLE_MODEL", a => World.GetAllEntities().Where(e => e.Model.Hash == UInt(a[0])).Select(e => e.Model.Name.ToUpperInvariant()).FirstOrDefault() ?? "CARNOTFOUND" },
            { "GET_LABEL_TEXT", a => a[0] },
            { "GET_CLOCK_HOURS", a => World.TimeOfDay.Hours },
            { "GET_CLOCK_MINUTES", a => World.TimeOfDay.Minutes },
            { "GET_NAME_OF_ZONE", a => World.GetZoneName(new Vector3(Float(a[0]), Float(a[1]), Float(a[2]))) },
            { "GET_STREET_NAME_AT_COORD", a => { Street[] near = World.StreetsNear(new Vector3(Float(a[0]), Float(a[1]), Float(a[2]))); a[3] = near.Length > 0 ? Game.GetHashKey(near[0].Name) : 0u; a[4] = near.Length > 1 ? Game.GetHashKey(near[1].Name) : 0u; return null; } },
            { "GET_STREET_NAME_FROM_HASH_KEY", a => World.Streets.Where(s => Game.GetHashKey(s.Name) == UInt(a[0])).Select(s => s.Name).FirstOrDefault() ?? string.Empty },
            { "GET_GAMEPLAY_CAM_ROT", a => new Vector3(HostControl.CameraPitch, 0f, (Game.LocalPlayer.Character != null ? Game.LocalPlayer.Character.Heading : 0f) + HostControl.CameraYawOffset) },
            { "GET_GAMEPLAY_CAM_COORD", a => Game.LocalPlayer.Character != null ? Game.LocalPlayer.Character.Position + new Vector3(0f, 0f, 1.6f) : Vector3.Zero },
            { "GET_ACTIVE_SCREEN_RESOLUTION", a => { a[0] = HostControl.ScreenWidth; a[1] = HostControl.ScreenHeight; return null; } },
            { "GET_SCREEN_COORD_FROM_WORLD_COORD", a => ProjectToScreen(new Vector3(Float(a[0]), Float(a[1]), Float(a[2])), a) },
            { "BEGIN_TEXT_COMMAND_DISPLAY_TEXT", a => _pendingText = string.Empty },
            { "ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME", a => _pendingText += a[0] },
            { "END_TEXT_COMMAND_DISPLAY_TEXT", a => { HostControl.RecordText(_pendingText, Float(a[0]) * HostControl.ScreenWidth, Float(a[1]) * HostControl.ScreenHeight); return null; } },
            { "CREATE_CHECKPOINT", a => ++_lastCheckpoint },
        };

        private static string _pendingText = string.Empty;
        private static int _lastCheckpoint;

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            HostControl.RecordNative(binder.Name, args);
            Type wanted = GetTypeArgument(binder);
            result = null;

            Func<object[], object> handler;
            // A native missing from this table does nothing in this stub and yields the asked
            // type's default, or null. The real library runs the game's native of that name.
            if (Handlers.TryGetValue(binder.Name, out handler))
            {
                result = handler(args);
            }

            if (wanted != null)
            {
                result = result == null ? (wanted.IsValueType ? Activator.CreateInstance(wanted) : null)
                    : (wanted.IsInstanceOfType(result) ? result : Convert.ChangeType(result, wanted));
            }

            return true;
        }

        /// <summary>The T of a generic call such as Natives.X&lt;bool&gt;(...), or null.</summary>
        private static Type GetTypeArgument(InvokeMemberBinder binder)
        {
            foreach (Type type in new[] { binder.GetType() }.Concat(binder.GetType().GetInterfaces()))
            {
                PropertyInfo property = type.GetProperty("TypeArguments", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property == null) continue;
                IList<Type> types = property.GetValue(binder, null) as IList<Type>;
                return types != null && types.Count > 0 ? types[0] : null;
            }

            return null;
        }

        /// <summary>
        /// Projects a world point through the gameplay camera (50 degrees high, 16:9) into 0-1
        /// screen coordinates in args[3] and args[4]; false when it is behind or off the screen.
        /// </summary>
        private static bool ProjectToScreen(Vector3 point, object[] args)
        {
            // This stub's camera sits 1.6 m above the player and turns with the player's heading.
            // The game uses its real gameplay camera.
            Vector3 camera = (Vector3)Handlers["GET_GAMEPLAY_CAM_COORD"](args);
            Vector3 rotation = (Vector3)Handlers["GET_GAMEPLAY_CAM_ROT"](args);
            double yaw = rotation.Z * Math.PI / 180.0;
            double pitch = rotation.X * Math.PI / 180.0;
            Vector3 forward = new Vector3((float)(-Math.Sin(yaw) * Math.Cos(pitch)), (float)(Math.Cos(yaw) * Math.Cos(pitch)), (float)Math.Sin(pitch));
            Vector3 right = new Vector3((float)Math.Cos(yaw), (float)Math.Sin(yaw), 0f);
            Vector3 up = new Vector3(right.Y * forward.Z, -right.X * forward.Z, right.X * forward.Y - right.Y * forward.X);
            Vector3 d = point - camera;
            float f = d.X * forward.X + d.Y * forward.Y + d.Z * forward.Z;
            if (f <= 0.1f) return false;
            double tanHalf = Math.Tan(25.0 * Math.PI / 180.0);
            float x = (float)(0.5 + (d.X * right.X + d.Y * right.Y) / f / (tanHalf * 16.0 / 9.0) / 2.0);
            float y = (float)(0.5 - (d.X * up.X + d.Y * up.Y + d.Z * up.Z) / f / tanHalf / 2.0);
            args[3] = x;
            args[4] = y;
            return x >= 0f && x <= 1f && y >= 0f && y <= 1f;
        }

        private static int Int(object value) { return Convert.ToInt32(value); }
        private static uint UInt(object value) { return value is int ? unchecked((uint)(int)value) : Convert.ToUInt32(value); }
        private static float Float(object value) { return Convert.ToSingle(value); }
        private static bool Bool(object value) { return Convert.ToBoolean(value); }
        private static Entity E(object[] args) { return (Entity)args[0]; }
        private static Ped P(object[] args) { return (Ped)args[0]; }
        private static Vehicle V(object[] args) { return (Vehicle)args[0]; }
        private static bool Held(object[] a) { return HostControl.IsControlHeld(Int(a[1])); }
        private static bool JustPressed(object[] a) { return HostControl.ControlsPressedThisFrame.Contains(Int(a[1])); }
        private static bool Disabled(object[] a) { return HostControl.AllControlsDisabled || HostControl.DisabledControls.Contains(Int(a[1])); }
    }
}

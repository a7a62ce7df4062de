// Stand-in for the script hook's Rage library (not the real one): world entities that keep plain
// state. The host stand-in (HostControl) creates them, moves vehicles by their velocity each frame
// and lets ped tasks steer them; nothing is rendered or simulated beyond that.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rage
{
    public enum AnimationFlags { None = 0 }
    public enum GetEntitiesFlags { None = 0, ConsiderAllVehicles = 1, ExcludePlayerVehicle = 2 }
    public enum LeaveVehicleFlags { None = 0, LeaveDoorOpen = 256 }
    public enum PedBoneId { Spine2 = 24817, Spine3 = 24818 }
    public enum SpeechModifier { Standard = 0, Shouted = 3 }
    public enum TraceFlags { None = 0, IntersectEverything = -1 }
    public enum VehicleDrivingFlags { None = 0 }
    public enum VehicleIndicatorLightsStatus { Off = 0, LeftOnly = 1, RightOnly = 2, Both = 3 }
    public enum VehicleManeuver { Wait = 1 }
    public enum LicensePlateStyle { BlueOnWhite1 = 0 }

    /// <summary>A model name and its game hash.</summary>
    public struct Model
    {
        public Model(string name)
        {
            Name = name ?? string.Empty;
            Hash = Game.GetHashKey(Name);
        }

        public string Name { get; private set; }
        public uint Hash { get; private set; }
        /// <summary>
        /// LoadAndWait has an empty body in this stub, so nothing is requested or waited for. In
        /// the real library it loads the model before it returns.
        /// </summary>
        public void LoadAndWait() { }
        /// <summary>
        /// Dismiss does nothing here. The real call tells the game the model is no longer needed.
        /// </summary>
        public void Dismiss() { }
        public static implicit operator Model(string name) { return new Model(name); }
    }

    public class Entity : ISpatial
    {
        private bool _exists = true;

        protected Entity(Model model, Vector3 position, float heading)
        {
            Model = model;
            Position = position;
            Heading = heading;
            Health = 200;
            IsVisible = true;
            World.Register(this);
        }

        public Model Model { get; set; }
        public Vector3 Position { get; set; }
        /// <summary>Degrees; 0 faces +Y and 90 faces -X.</summary>
        public float Heading { get; set; }
        public Vector3 Velocity { get; set; }
        public int Health { get; set; }
        public bool IsDead { get { return Health <= 0; } }
        public bool IsPersistent { get; set; }
        public bool IsPositionFrozen { get; set; }
        public bool IsInvincible { get; set; }
        public bool IsVisible { get; set; }

        public float Speed
        {
            get { return Velocity.Length(); }
            set { Velocity = ForwardVector * value; }
        }

        public Vector3 ForwardVector
        {
            get
            {
                double h = Heading * Math.PI / 180.0;
                return new Vector3((float)-Math.Sin(h), (float)Math.Cos(h), 0f);
            }
        }

        public Vector3 RightVector
        {
            get
            {
                double h = Heading * Math.PI / 180.0;
                return new Vector3((float)Math.Cos(h), (float)Math.Sin(h), 0f);
            }
        }

        public bool Exists() { return _exists; }
        public bool IsValid() { return _exists; }

        public virtual void Delete()
        {
            _exists = false;
            World.Unregister(this);
        }

        public float DistanceTo(Vector3 position) { return Vector3.Distance(Position, position); }
        public float DistanceTo(ISpatial spatial) { return Vector3.Distance(Position, spatial.Position); }

        public float DistanceTo2D(Vector3 position)
        {
            Vector3 d = Position - position;
            return (float)Math.Sqrt(d.X * d.X + d.Y * d.Y);
        }

        /// <summary>X is to the entity's right, Y ahead of it, Z up.</summary>
        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            return Position + RightVector * offset.X + ForwardVector * offset.Y + new Vector3(0f, 0f, offset.Z);
        }

        /// <summary>The inverse of GetOffsetPosition.</summary>
        public Vector3 GetPositionOffset(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - Position;
            Vector3 r = RightVector;
            Vector3 f = ForwardVector;
            return new Vector3(d.X * r.X + d.Y * r.Y, d.X * f.X + d.Y * f.Y, d.Z);
        }

        public Blip AttachBlip() { return new Blip(this); }

        public override string ToString() { return GetType().Name + " " + Model.Name; }
    }

    public class Object : Entity
    {
        public Object(Model model, Vector3 position) : base(model, position, 0f) { }
    }

    public class Weapon : Entity
    {
        public Weapon(WeaponAsset asset, Vector3 position, int ammo) : base(new Model(asset.Name ?? asset.Hash.ToString()), position, 0f)
        {
            Asset = asset;
            Ammo = ammo;
        }

        public WeaponAsset Asset { get; private set; }
        public int Ammo { get; set; }
        public Entity AttachedTo { get; private set; }
        public Rotator AttachedRotation { get; private set; }

        /// <summary>
        /// The bone index is ignored, and Position is set only once from the entity's offset, so
        /// the weapon stays put when the entity moves. The real attachment keeps it on the bone.
        /// </summary>
        public void AttachTo(Entity entity, int boneIndex, Vector3 offset, Rotator rotation)
        {
            AttachedTo = entity;
            AttachedRotation = rotation;
            Position = entity.GetOffsetPosition(offset);
        }
    }

    public class Ped : Entity
    {
        public Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            IsMale = true;
            IsHuman = true;
            Tasks = new TaskInvoker(this);
            Inventory = new WeaponInventory(this);
        }

        public bool IsAlive { get { return !IsDead; } }
        public bool IsWeaponReadyToShoot { get { return IsAiming && Inventory.EquippedWeapon != null; } }
        public bool IsPlayer { get { return Game.LocalPlayer != null && ReferenceEquals(Game.LocalPlayer.Character, this); } }
        public bool IsMale { get; set; }
        public bool IsHuman { get; set; }
        public bool IsAiming { get; set; }
        public bool IsShooting { get; set; }
        public bool KeepTasks { get; set; }
        public bool BlockPermanentEvents { get; set; }
        public bool IsRagdoll { get; set; }
        public TaskInvoker Tasks { get; private set; }
        public WeaponInventory Inventory { get; private set; }
        public Vehicle CurrentVehicle { get; internal set; }
        public int SeatIndex { get; internal set; }
        public string LastSpeech { get; private set; }

        public Vector3 Direction { get { return ForwardVector; } }

        public bool IsInAnyVehicle(bool atGetIn) { return CurrentVehicle != null && CurrentVehicle.Exists(); }
        public bool IsInVehicle(Vehicle vehicle, bool atGetIn) { return vehicle != null && ReferenceEquals(CurrentVehicle, vehicle); }
        public bool IsInAnyPoliceVehicle { get { return IsInAnyVehicle(false) && CurrentVehicle.IsPoliceVehicle; } }

        /// <summary>
        /// The bone id itself is returned as the index. The real library looks the index up in the
        /// ped's skeleton.
        /// </summary>
        public int GetBoneIndex(PedBoneId bone) { return (int)bone; }

        /// <summary>
        /// Both overloads only store the speech name in LastSpeech, and nothing is played. The real
        /// calls make the ped speak.
        /// </summary>
        public void PlayAmbientSpeech(string speech) { LastSpeech = speech; }
        public void PlayAmbientSpeech(string voice, string speech, int variation, SpeechModifier modifier) { LastSpeech = speech; }

        /// <summary>Seats the ped, facing as the vehicle does; seat -1 is the driver's.</summary>
        public void WarpIntoVehicle(Vehicle vehicle, int seat)
        {
            if (CurrentVehicle != null) CurrentVehicle.Seats.Remove(SeatIndex);
            if (vehicle.Seats.ContainsKey(seat)) vehicle.Seats[seat].CurrentVehicle = null;
            vehicle.Seats[seat] = this;
            CurrentVehicle = vehicle;
            SeatIndex = seat;
            Position = vehicle.Position;
            Heading = vehicle.Heading;
        }

        public void LeaveVehicle()
        {
            if (CurrentVehicle == null) return;
            Vehicle vehicle = CurrentVehicle;
            vehicle.Seats.Remove(SeatIndex);
            CurrentVehicle = null;
            Position = vehicle.GetOffsetPosition(new Vector3(SeatIndex % 2 == 0 ? 1.6f : -1.6f, 0f, 0f));
        }
    }

    /// <summary>What a ped was last told to do; the host frame lets a drive task steer its vehicle.</summary>
    public sealed class TaskInvoker
    {
        private readonly Ped _ped;

        internal TaskInvoker(Ped ped) { _ped = ped; }

        public string CurrentTask { get; private set; }
        public Vector3 DriveTarget { get; private set; }
        public float DriveSpeed { get; private set; }

        private void Set(string task) { CurrentTask = task; DriveSpeed = 0f; }

        public void Clear() { Set(null); }
        public void ClearImmediately() { Set(null); }
        /// <summary>
        /// FightAgainst, PutHandsUp and PlayAnimation only record a task name and ignore their
        /// targets, durations and flags, so the ped does nothing. The real tasks make the ped act.
        /// </summary>
        public void FightAgainst(Ped target, int durationMs) { Set("FightAgainst"); }
        public void PutHandsUp(int durationMs, Ped facing) { Set("PutHandsUp"); }
        public void PlayAnimation(string dictionary, string name, float blendIn, AnimationFlags flags) { Set("PlayAnimation " + dictionary + " " + name); }

        /// <summary>
        /// The ped is moved out of the vehicle at once through Ped.LeaveVehicle. The real task has
        /// it climb out over time.
        /// </summary>
        public void LeaveVehicle(LeaveVehicleFlags flags)
        {
            Set("LeaveVehicle");
            _ped.LeaveVehicle();
        }

        /// <summary>
        /// Any maneuver zeroes the vehicle's velocity at once. The real task brakes through the
        /// vehicle's AI.
        /// </summary>
        public void PerformDrivingManeuver(VehicleManeuver maneuver)
        {
            Set("PerformDrivingManeuver " + maneuver);
            if (_ped.CurrentVehicle != null) _ped.CurrentVehicle.Velocity = Vector3.Zero;
        }

        public void DriveToPosition(Vector3 position, float speed, VehicleDrivingFlags flags)
        {
            Set("DriveToPosition");
            DriveTarget = position;
            DriveSpeed = speed;
        }
    }

    public sealed class WeaponAsset
    {
        public WeaponAsset(string name)
        {
            Name = name;
            Hash = Game.GetHashKey(name);
        }

        public WeaponAsset(uint hash) { Hash = hash; }

        public string Name { get; private set; }
        public uint Hash { get; private set; }

        public override bool Equals(object obj) { WeaponAsset other = obj as WeaponAsset; return other != null && other.Hash == Hash; }
        public override int GetHashCode() { return (int)Hash; }
    }

    public sealed class WeaponDescriptor
    {
        internal WeaponDescriptor(WeaponAsset asset, short ammo)
        {
            Asset = asset;
            Ammo = ammo;
        }

        public WeaponAsset Asset { get; private set; }
        public WeaponHash Hash { get { return (WeaponHash)Asset.Hash; } }
        public short Ammo { get; set; }
    }

    /// <summary>Game.GetHashKey of the weapon name.</summary>
    public enum WeaponHash : uint { StunGun = 0x3656C8C1 }

    /// <summary>The weapons a ped carries and the one in hand.</summary>
    public sealed class WeaponInventory
    {
        private readonly Ped _ped;
        private readonly List<WeaponDescriptor> _weapons = new List<WeaponDescriptor>();

        internal WeaponInventory(Ped ped) { _ped = ped; }

        public WeaponDescriptor EquippedWeapon { get; private set; }
        public Weapon EquippedWeaponObject { get; private set; }
        public IList<WeaponAsset> Weapons { get { return _weapons.Select(w => w.Asset).ToList(); } }

        public WeaponDescriptor Find(uint hash) { return _weapons.FirstOrDefault(w => w.Asset.Hash == hash); }

        public void GiveNewWeapon(WeaponAsset asset, short ammo, bool equipNow)
        {
            WeaponDescriptor descriptor = Find(asset.Hash);
            if (descriptor == null)
            {
                descriptor = new WeaponDescriptor(asset, ammo);
                _weapons.Add(descriptor);
            }
            else
            {
                descriptor.Ammo = ammo;
            }

            if (equipNow) Equip(descriptor.Asset.Hash);
        }

        public void Remove(uint hash)
        {
            _weapons.RemoveAll(w => w.Asset.Hash == hash);
            if (EquippedWeapon != null && EquippedWeapon.Asset.Hash == hash) Equip(0);
        }

        /// <summary>Takes a carried weapon in hand; 0 or an unknown hash leaves the hands empty.</summary>
        public void Equip(uint hash)
        {
            if (EquippedWeaponObject != null) EquippedWeaponObject.Delete();
            EquippedWeapon = Find(hash);
            EquippedWeaponObject = EquippedWeapon == null ? null : new Weapon(EquippedWeapon.Asset, _ped.Position, EquippedWeapon.Ammo);
        }
    }

    /// <summary>A wheel by the game's tyre index; its contact point is under its bone, on the ground.</summary>
    public sealed class Wheel
    {
        private readonly Vehicle _vehicle;
        private readonly string _bone;

        internal Wheel(Vehicle vehicle, string bone)
        {
            _vehicle = vehicle;
            _bone = bone;
        }

        public bool IsBurst { get; set; }

        public Vector3 LastContactPoint
        {
            get
            {
                Vector3 p = _vehicle.GetBonePosition(_bone);
                return new Vector3(p.X, p.Y, _vehicle.Position.Z);
            }
        }
    }

    public class Vehicle : Entity
    {
        public Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            EngineHealth = 1000f;
            FuelTankHealth = 1000f;
            BodyHealth = 1000f;
            FuelLevel = 65f;
            IsDriveable = true;
            IsOnAllWheels = true;
            Length = 4.8f;
            LicensePlate = string.Empty;
            Seats = new Dictionary<int, Ped>();
            Windows = new bool[4];
            Wheels = new[] { "wheel_lf", "wheel_rf", "wheel_lm1", "wheel_rm1", "wheel_lr", "wheel_rr" }.Select(b => new Wheel(this, b)).ToArray();
        }

        internal Dictionary<int, Ped> Seats { get; private set; }
        public string LicensePlate { get; set; }
        public LicensePlateStyle LicensePlateStyle { get; set; }
        public bool IsPoliceVehicle { get; set; }
        /// <summary>The game's vehicle class number (18 for emergency vehicles).</summary>
        public int Class { get; set; }
        public bool IsEngineOn { get; set; }
        public float EngineHealth { get; set; }
        public float FuelTankHealth { get; set; }
        public float BodyHealth { get; set; }
        public float FuelLevel { get; set; }
        public bool HasSiren { get; set; }
        public bool IsSirenOn { get; set; }
        public bool IsSirenSilent { get; set; }
        public bool AreBrakeLightsOn { get; set; }
        public VehicleIndicatorLightsStatus IndicatorLightsStatus { get; set; }
        public bool IsStolen { get; set; }
        public bool IsDriveable { get; set; }
        public bool IsOnAllWheels { get; set; }
        public float Length { get; set; }
        public float SteeringAngle { get; set; }
        public bool ShouldVehiclesYieldToThisVehicle { get; set; }
        /// <summary>True where a window is rolled down: driver, passenger, rear left, rear right.</summary>
        public bool[] Windows { get; private set; }
        public Wheel[] Wheels { get; private set; }

        public Ped Driver { get { return GetPedOnSeat(-1); } }
        public bool HasDriver { get { return Driver != null; } }

        public Ped GetPedOnSeat(int seat)
        {
            Ped ped;
            return Seats.TryGetValue(seat, out ped) && ped.Exists() ? ped : null;
        }

        /// <summary>
        /// BlipSiren has an empty body here. The real call gives a short burst of the siren.
        /// </summary>
        public void BlipSiren(bool both) { }

        public bool HasBone(string name) { return BoneOffset(name).HasValue; }

        public Vector3 GetBonePosition(string name)
        {
            Vector3? offset = BoneOffset(name);
            return offset.HasValue ? GetOffsetPosition(offset.Value) : Position;
        }

        /// <summary>
        /// Only the four corner wheel bones exist here, placed from Length. wheel_lm1, wheel_rm1
        /// and any other name give null, so HasBone is false and GetBonePosition falls back to the
        /// vehicle's Position. The real library reads bones from the model.
        /// </summary>
        private Vector3? BoneOffset(string name)
        {
            float half = Length / 2f * 0.7f;
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "wheel_lf": return new Vector3(-0.8f, half, 0.35f);
                case "wheel_rf": return new Vector3(0.8f, half, 0.35f);
                case "wheel_lr": return new Vector3(-0.8f, -half, 0.35f);
                case "wheel_rr": return new Vector3(0.8f, -half, 0.35f);
                default: return null;
            }
        }
    }

    /// <summary>A map blip on an entity or a fixed point.</summary>
    public class Blip
    {
        private readonly Vector3 _position;
        private bool _exists = true;

        public Blip(Vector3 position)
        {
            _position = position;
            Scale = 1f;
            World.Blips.Add(this);
        }

        public Blip(Entity entity) : this(entity.Position) { Entity = entity; }

        public Entity Entity { get; private set; }
        public Vector3 Position { get { return Entity != null ? Entity.Position : _position; } }
        public Color Color { get; set; }
        public string Name { get; set; }
        public float Scale { get; set; }
        public bool IsRouteEnabled { get; set; }
        public bool Exists() { return _exists && (Entity == null || Entity.Exists()); }
        /// <summary>
        /// Flash has an empty body here. The real call makes the blip flash on the map.
        /// </summary>
        public void Flash(int interval, int duration) { }

        public void Delete()
        {
            _exists = false;
            World.Blips.Remove(this);
        }
    }

    public static class EntityExtensions
    {
        public static bool Exists(this Blip blip) { return blip != null && blip.Exists(); }
    }
}

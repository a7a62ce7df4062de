/*
 * Holds one damage event as a snapshot and pairs it with a bridge whose members report no
 * connection, no last damage and no recent fatal or critical damage, while its lifecycle, clearing
 * and suppression calls return without effect.
 */
using Rage;
using PatrolSuite.Core;

namespace PatrolSuite.Aftermath
{
    public sealed class AftermathDamageSnapshot
    {
        public int Damage { get; set; }
        public int ArmourDamage { get; set; }
        public string WeaponHash { get; set; }
        public string WeaponGroup { get; set; }
        public string WeaponType { get; set; }
        public string BoneId { get; set; }
        public string Limb { get; set; }
        public string BodyRegion { get; set; }
        public bool IsCritical { get; set; }
        public bool IsFatal { get; set; }
        public uint GameTime { get; set; }

        /// <summary>
        /// Builds a pipe-separated line from WeaponHash, not WeaponGroup or WeaponType; a null or
        /// empty hash or region falls back to placeholder text, and fatal outranks critical for the
        /// label. Example: IsCritical true, IsFatal false, WeaponHash null, BodyRegion "Head",
        /// Damage 40 gives "Critical | unknown damage | Head | Damage 40".
        /// </summary>
        public string Summary
        {
            get
            {
                string weapon = string.IsNullOrEmpty(WeaponHash) ? "unknown damage" : WeaponHash;
                string body = string.IsNullOrEmpty(BodyRegion) ? "unknown region" : BodyRegion;
                string label = IsFatal ? "Fatal" : (IsCritical ? "Critical" : "Damage");
                return label + " | " + weapon + " | " + body + " | Damage " + Damage.ToString();
            }
        }
    }

    public sealed class DamageTrackingFrameworkBridge
    {
        public bool IsConnected { get { return false; } }
        public AftermathDamageSnapshot LastPlayerDamage { get { return null; } }

        public DamageTrackingFrameworkBridge(PatrolSuiteContext context) { }
        public void Initialize() { }
        public void Tick() { }
        public void Shutdown() { }
        public void Clear() { }
        public void ClearLastDamage() { }
        /// <summary>
        /// The three overloads take uint, int or long game times, and each ignores its argument.
        /// </summary>
        public void IgnoreDamageUntil(uint gameTime) { }
        public void IgnoreDamageUntil(int gameTime) { }
        public void IgnoreDamageUntil(long gameTime) { }
        public void SuppressDamageEvents(int milliseconds) { }
        public bool HasRecentFatalDamage(int windowMs) { return false; }
        public bool HasRecentCriticalDamage(int windowMs) { return false; }
    }
}

/*
 * Finds the world entity nearest the player and tests whether an entity exists without throwing;
 * both searches use SafeEntity to drop stale handles.
 */
using System.Linq;
using Rage;

namespace PatrolSuite.Utilities
{
    public static class WorldEntityScanner
    {
        /// <summary>
        /// Returns the closest ped other than the player within radius, or null when the player
        /// does not exist or no ped is in range.
        /// </summary>
        public static Ped GetNearestPed(float radius)
        {
            if (!SafeEntity.Exists(Game.LocalPlayer.Character))
            {
                return null;
            }

            Ped player = Game.LocalPlayer.Character;
            return World.GetAllPeds()
                .Where(p => SafeEntity.Exists(p) && p != player && p.DistanceTo(player) <= radius)
                .OrderBy(p => p.DistanceTo(player))
                .FirstOrDefault();
        }

        /// <summary>
        /// Unlike GetNearestPed, no vehicle is excluded, so the one the player occupies is a
        /// candidate too.
        /// </summary>
        public static Vehicle GetNearestVehicle(float radius)
        {
            if (!SafeEntity.Exists(Game.LocalPlayer.Character))
            {
                return null;
            }

            Ped player = Game.LocalPlayer.Character;
            return World.GetAllVehicles()
                .Where(v => SafeEntity.Exists(v) && v.DistanceTo(player) <= radius)
                .OrderBy(v => v.DistanceTo(player))
                .FirstOrDefault();
        }
    }

    public static class SafeEntity
    {
        /// <summary>
        /// A null reference, or any exception raised by Exists, counts as not existing.
        /// </summary>
        public static bool Exists(Entity entity)
        {
            try
            {
                return entity != null && entity.Exists();
            }
            catch
            {
                return false;
            }
        }
    }
}

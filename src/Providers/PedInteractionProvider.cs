/*
 * Game-side providers for ped, vehicle and scene requests. NativeGameProvider answers from the
 * game entity alone, mostly by checking that the entity still exists, and ProviderManager hands it
 * out as the ped, vehicle and scene provider. ReflectionPedInteractionProvider loads an assembly
 * from a path on demand through Load, while its lookups report failure with empty outputs.
 */
using System.Reflection;
using PatrolSuite.Utilities;
using Rage;

namespace PatrolSuite.Providers
{
    public sealed class NativeGameProvider : IExternalPedProvider, IExternalVehicleProvider, ISceneServiceProvider
    {
        public bool TryGetPedName(Ped ped, out string fullName)
        {
            fullName = string.Empty;
            return false;
        }

        /// <summary>
        /// Success here means only that the ped still exists; the citation summary text is not
        /// used.
        /// </summary>
        public bool TryGiveCitation(Ped ped, string citationSummary)
        {
            return SafeEntity.Exists(ped);
        }

        public bool TryGetPlate(Vehicle vehicle, out string plate)
        {
            plate = string.Empty;
            if (!SafeEntity.Exists(vehicle)) return false;
            // The plate read is wrapped so that any exception becomes a false result, and an empty
            // plate also counts as failure.
            try
            {
                plate = vehicle.LicensePlate;
                return !string.IsNullOrEmpty(plate);
            }
            catch
            {
                return false;
            }
        }

        public bool TryGetOwnerName(Vehicle vehicle, out string ownerName)
        {
            ownerName = string.Empty;
            return false;
        }

        public bool TryRequestTow(Vehicle vehicle)
        {
            return SafeEntity.Exists(vehicle);
        }

        /// <summary>
        /// Accepts any position and always reports success.
        /// </summary>
        public bool TryRequestMedical(Vector3 position)
        {
            return true;
        }

        public bool TryRequestCoroner(Vector3 position)
        {
            return true;
        }

        public bool TryRequestTransport(Ped suspect)
        {
            return SafeEntity.Exists(suspect);
        }
    }

    public sealed class ReflectionPedInteractionProvider : IExternalPedProvider, IExternalVehicleProvider
    {
        private readonly string _assemblyPath;
        private Assembly _assembly;

        public ReflectionPedInteractionProvider(string assemblyPath)
        {
            _assemblyPath = assemblyPath;
        }

        public bool IsLoaded
        {
            get { return _assembly != null; }
        }

        /// <summary>
        /// Loads at most once. After a success, later calls return true without reloading. A failed
        /// load or an empty path leaves _assembly null, so the next call tries again.
        /// </summary>
        public bool Load()
        {
            try
            {
                if (_assembly == null && !string.IsNullOrEmpty(_assemblyPath))
                {
                    _assembly = Assembly.LoadFrom(_assemblyPath);
                }
                return _assembly != null;
            }
            catch
            {
                return false;
            }
        }

        public bool TryGetPedName(Ped ped, out string fullName)
        {
            fullName = string.Empty;
            return false;
        }

        public bool TryGiveCitation(Ped ped, string citationSummary)
        {
            return false;
        }

        public bool TryGetPlate(Vehicle vehicle, out string plate)
        {
            plate = string.Empty;
            return false;
        }

        public bool TryGetOwnerName(Vehicle vehicle, out string ownerName)
        {
            ownerName = string.Empty;
            return false;
        }
    }
}

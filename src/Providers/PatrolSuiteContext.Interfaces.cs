/*
 * Declares three provider contracts over game entities: ped name lookup and citations, vehicle
 * plate and owner lookup, and scene service requests for tow, medical, coroner and suspect
 * transport, each reporting success as a bool.
 */
using Rage;

namespace PatrolSuite.Providers
{
    public interface IExternalPedProvider
    {
        bool TryGetPedName(Ped ped, out string fullName);
        bool TryGiveCitation(Ped ped, string citationSummary);
    }

    public interface IExternalVehicleProvider
    {
        bool TryGetPlate(Vehicle vehicle, out string plate);
        bool TryGetOwnerName(Vehicle vehicle, out string ownerName);
    }

    public interface ISceneServiceProvider
    {
        bool TryRequestTow(Vehicle vehicle);
        bool TryRequestMedical(Vector3 position);
        bool TryRequestCoroner(Vector3 position);
        bool TryRequestTransport(Ped suspect);
    }
}

/*
 * Contract for a named records source that reports availability and status text and returns
 * vehicle, ped and firearm records; the vehicle lookup takes an entity, a plate and an
 * AlprHitRecord, and the firearm lookup can relate a person and a vehicle.
 */
using PatrolSuite.Data;
using Rage;

namespace PatrolSuite.Providers.Records
{
    public interface IRecordsProvider
    {
        string Name { get; }
        bool IsAvailable { get; }
        string StatusText { get; }

        CompuProVehicleRecord GetVehicleRecord(Vehicle vehicle, string plate, AlprHitRecord sourceHit);
        CompuProPedRecord GetPedRecord(Ped ped);
        CompuProFirearmRecord GetFirearmRecord(string serialNumber, CompuProPedRecord relatedPerson, CompuProVehicleRecord relatedVehicle);
    }
}

/*
 * Mutable holder for one vehicle lookup result. It is filled by a records provider and then topped
 * up by the CDF enricher, which writes only empty or placeholder string fields, merges Flags and
 * only ever raises IsFlagged.
 */
using Rage;

namespace PatrolSuite.Providers.Records
{
    public sealed class CompuProVehicleRecord
    {
        public string ProviderName { get; set; }
        public string Plate { get; set; }
        public string Model { get; set; }
        public string OwnerName { get; set; }
        public string RegistrationStatus { get; set; }
        public string RegistrationExpiration { get; set; }
        public string InsuranceStatus { get; set; }
        public string InsuranceExpiration { get; set; }
        public string Vin { get; set; }
        public string Flags { get; set; }
        public string Notes { get; set; }
        public bool IsFlagged { get; set; }
        public bool HasActiveVehicle { get; set; }
        public Vehicle Vehicle { get; set; }
        public PatrolSuite.Data.AlprHitRecord SourceHit { get; set; }
    }
}

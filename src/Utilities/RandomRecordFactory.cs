/*
 * Builds ped and vehicle records, taking the name or plate from the registered provider when it
 * supplies one. Every other field is filled with a random pick from small fixed tables.
 * CreatePedRecord falls back to a random first and last name. CreateVehicleRecord falls back to
 * the game vehicle's own plate, or "UNKNOWN" if reading it throws. One shared Random drives every
 * choice, so calls give different results each time.
 */
using System;
using PatrolSuite.CAD.Models;
using PatrolSuite.Providers;

namespace PatrolSuite.Utilities
{
    public static class RandomRecordFactory
    {
        private static readonly Random Random = new Random();

        private static readonly string[] FirstNames =
        {
            "Alex", "Jordan", "Taylor", "Morgan", "Casey", "Riley", "Cameron", "Dakota"
        };

        private static readonly string[] LastNames =
        {
            "Hayes", "Bennett", "Reed", "Walker", "Brooks", "Mitchell", "Parker", "Cole"
        };

        private static readonly string[] LicenseStatuses =
        {
            "Valid", "Expired", "Suspended", "Revoked"
        };

        private static readonly string[] RegistrationStatuses =
        {
            "Valid", "Expired", "None"
        };

        private static readonly string[] InsuranceStatuses =
        {
            "Valid", "Expired", "None"
        };

        public static PedRecord CreatePedRecord(Rage.Ped ped, ProviderManager providers)
        {
            string name;
            // The provider's name is used only when a provider exists, reports success and returns
            // a non-empty name. Otherwise a random pair such as "Casey Brooks" is used.
            if (providers.PedProvider != null && providers.PedProvider.TryGetPedName(ped, out name) && !string.IsNullOrEmpty(name))
            {
                return BuildPedRecord(name);
            }

            return BuildPedRecord(FirstNames[Random.Next(FirstNames.Length)] + " " + LastNames[Random.Next(LastNames.Length)]);
        }

        public static VehicleRecord CreateVehicleRecord(Rage.Vehicle vehicle, ProviderManager providers)
        {
            string plate;
            // The fallback runs when there is no provider, when it returns false, or when it
            // returns an empty plate. An empty plate read from the game itself is kept as is.
            if (!(providers.VehicleProvider != null && providers.VehicleProvider.TryGetPlate(vehicle, out plate)) || string.IsNullOrEmpty(plate))
            {
                try
                {
                    plate = vehicle.LicensePlate;
                }
                catch
                {
                    plate = "UNKNOWN";
                }
            }

            return new VehicleRecord
            {
                Plate = plate,
                Model = SafeEntity.Exists(vehicle) ? vehicle.Model.Name : "Unknown",
                OwnerName = FirstNames[Random.Next(FirstNames.Length)] + " " + LastNames[Random.Next(LastNames.Length)],
                RegistrationStatus = RegistrationStatuses[Random.Next(RegistrationStatuses.Length)],
                InsuranceStatus = InsuranceStatuses[Random.Next(InsuranceStatuses.Length)],
                IsStolen = Random.Next(0, 100) < 5,
                Notes = string.Empty
            };
        }

        private static PedRecord BuildPedRecord(string fullName)
        {
            // Subtracts 18 to 74 years (the upper bound is exclusive), then adds 0 to 364 days.
            // For example, 18 years back plus 364 days gives an age of 17 years and 1 day, so ages
            // fall between 17 and 74.
            DateTime dob = DateTime.Now;
            dob = dob.AddYears(-Random.Next(18, 75));
            dob = dob.AddDays(Random.Next(0, 365));

            return new PedRecord
            {
                FullName = fullName,
                DateOfBirth = dob.ToString("MM/dd/yyyy"),
                Address = "Los Santos, San Andreas",
                LicenseStatus = LicenseStatuses[Random.Next(LicenseStatuses.Length)],
                WarrantStatus = Random.Next(0, 100) < 8 ? "Active" : "Clear",
                ParoleStatus = Random.Next(0, 100) < 10 ? "On File" : "None",
                GunPermitStatus = Random.Next(0, 100) < 25 ? "Valid" : "None",
                Notes = string.Empty
            };
        }
    }
}

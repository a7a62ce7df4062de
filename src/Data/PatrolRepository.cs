/*
 * Defines the plain data records passed around the suite. They cover plate hits and reads,
 * identified peds, evidence, citations, arrest reports, court cases, and cached vehicle, ped and
 * firearm lookups. They also cover shift history, case files, seized items, officer notes and
 * impound reports. These are property bags with no logic, with two exceptions.
 * AlprHitRecord.HasActiveVehicle checks through SafeEntity whether its linked game vehicle still
 * exists. LocalPersonHistoryProfile's constructor gives each new instance an empty Entries list.
 * Every DateTime property is non-nullable, so an unset one holds default(DateTime) rather than
 * null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PatrolSuite.Core;

namespace PatrolSuite.Data
{
    /// <summary>
    /// Holds a plate hit: display strings plus an optional live Rage.Vehicle. LastSeenGameTime is a
    /// uint game-time stamp kept alongside the strings, not a DateTime.
    /// </summary>
    public sealed class AlprHitRecord
    {
        public string Plate { get; set; }
        public string ReturnStatus { get; set; }
        public string Camera { get; set; }
        public string VehicleName { get; set; }
        public string OwnerName { get; set; }
        public string Source { get; set; }
        public uint LastSeenGameTime { get; set; }
        /// <summary>
        /// This holds a game entity handle rather than a copy of its data. Check HasActiveVehicle
        /// before touching it.
        /// </summary>
        public Rage.Vehicle Vehicle { get; set; }
        public bool RadarLinked { get; set; }

        /// <summary>
        /// Delegates the existence check to SafeEntity.Exists instead of calling members on
        /// Vehicle, which may be null when no vehicle was linked.
        /// </summary>
        public bool HasActiveVehicle
        {
            get { return Utilities.SafeEntity.Exists(Vehicle); }
        }
    }

    /// <summary>
    /// A single plate read. Status and Detail are free text, with no fixed set of values enforced
    /// here.
    /// </summary>
    public sealed class RoadWatchPlateReadRecord
    {
        public DateTime CreatedUtc { get; set; }
        public string Plate { get; set; }
        public string Source { get; set; }
        public string Camera { get; set; }
        public string Status { get; set; }
        public string VehicleName { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Pairs a live Rage.Ped with the provider record found for it. It carries both a wall-clock
    /// CreatedUtc and a uint GameTime, so entries can be ordered by either clock.
    /// </summary>
    public sealed class IdentifiedPedSessionRecord
    {
        public DateTime CreatedUtc { get; set; }
        public uint GameTime { get; set; }
        public string Source { get; set; }
        public string Action { get; set; }
        public Rage.Ped Ped { get; set; }
        public Providers.Records.CompuProPedRecord Record { get; set; }
    }

    public sealed class RoadWatchEvidenceRecord
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string EvidenceType { get; set; }
        public string Plate { get; set; }
        public string PersonName { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// Fine is an int with no range enforced. ServedUtc is non-nullable, so an unserved citation
    /// carries default(DateTime) unless the creator sets it. Nothing here ties Served to ServedUtc
    /// or ServedMethod.
    /// </summary>
    public sealed class CitationRecord
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string Plate { get; set; }
        public string PersonName { get; set; }
        public string Offense { get; set; }
        public int Fine { get; set; }
        public string Notes { get; set; }
        public string Provider { get; set; }
        public bool Served { get; set; }
        public DateTime ServedUtc { get; set; }
        public string ServedMethod { get; set; }
        public bool StagedToTrafficStop { get; set; }
        public string TrafficStopProvider { get; set; }
    }

    public sealed class ArrestReportRecord
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string PersonName { get; set; }
        public string Charge { get; set; }
        public string Notes { get; set; }
        public string Provider { get; set; }
    }

    /// <summary>
    /// CourtDateUtc is separate from CreatedUtc. Outcome and Resolved are independent properties,
    /// and nothing in this class keeps them consistent.
    /// </summary>
    public sealed class CourtCaseRecord
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime CourtDateUtc { get; set; }
        public string SourceType { get; set; }
        public string Subject { get; set; }
        public string ChargeOrOffense { get; set; }
        public string Outcome { get; set; }
        public bool Resolved { get; set; }
    }

    /// <summary>
    /// A snapshot of one vehicle lookup, tagged with the provider name and LastSeenUtc. The
    /// registration and insurance expirations are kept as text, not parsed dates. IsFlagged is the
    /// only non-string value.
    /// </summary>
    public sealed class CachedVehicleRecord
    {
        public DateTime LastSeenUtc { get; set; }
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
    }

    /// <summary>
    /// The ped counterpart of CachedVehicleRecord. Every field except LastSeenUtc is a string,
    /// including DateOfBirth and LicenseExpiration.
    /// </summary>
    public sealed class CachedPedRecord
    {
        public DateTime LastSeenUtc { get; set; }
        public string ProviderName { get; set; }
        public string FullName { get; set; }
        public string DateOfBirth { get; set; }
        public string Gender { get; set; }
        public string Address { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseExpiration { get; set; }
        public string WarrantStatus { get; set; }
        public string AlcoholStatus { get; set; }
        public string DrugStatus { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// A single event in a person's local history. Category and Outcome are free text.
    /// </summary>
    public sealed class LocalPersonHistoryEntry
    {
        public DateTime EventUtc { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Outcome { get; set; }
    }

    /// <summary>
    /// HasHistory and Summary are stored values, not computed from Entries, so whoever builds a
    /// profile must set them to match the list.
    /// </summary>
    public sealed class LocalPersonHistoryProfile
    {
        public DateTime GeneratedUtc { get; set; }
        public string PersonKey { get; set; }
        public string PersonName { get; set; }
        public string DateOfBirth { get; set; }
        public string ProviderContext { get; set; }
        public List<LocalPersonHistoryEntry> Entries { get; set; }
        public bool HasHistory { get; set; }
        public string Summary { get; set; }

        public LocalPersonHistoryProfile()
        {
            Entries = new List<LocalPersonHistoryEntry>();
        }
    }

    /// <summary>
    /// Links a firearm to where it was found only through the FoundOnPerson and FoundInVehiclePlate
    /// strings. Neither is an object reference.
    /// </summary>
    public sealed class CachedFirearmRecord
    {
        public DateTime LastSeenUtc { get; set; }
        public string ProviderName { get; set; }
        public string SerialNumber { get; set; }
        public string WeaponType { get; set; }
        public string ModelName { get; set; }
        public string RegisteredOwner { get; set; }
        public string OwnerDob { get; set; }
        public string Status { get; set; }
        public string PermitStatus { get; set; }
        public string FoundOnPerson { get; set; }
        public string FoundInVehiclePlate { get; set; }
        public string Notes { get; set; }
        public bool IsFlagged { get; set; }
    }

    /// <summary>
    /// A shift log line that may point at a person, plate, firearm serial or case id. Any of these
    /// may be left null when the entry does not concern it.
    /// </summary>
    public sealed class ShiftHistoryEntry
    {
        public DateTime CreatedUtc { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string PersonName { get; set; }
        public string Plate { get; set; }
        public string FirearmSerial { get; set; }
        public string CaseId { get; set; }
    }

    /// <summary>
    /// A case file grouping evidence around a person, plate or firearm serial. Like the other
    /// records with an Id, it does not generate its own Id.
    /// </summary>
    public sealed class EvidenceCaseFileRecord
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string Title { get; set; }
        public string PersonName { get; set; }
        public string Plate { get; set; }
        public string FirearmSerial { get; set; }
        public string SourceType { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// A seized item. Category and Source are free text, and PersonName and Plate are plain
    /// strings, not references.
    /// </summary>
    public sealed class SeizedEvidenceRecord
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string Category { get; set; }
        public string ItemName { get; set; }
        public string Detail { get; set; }
        public string PersonName { get; set; }
        public string Plate { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// A note whose ScopeType and Subject say what it is attached to. PersonName, Plate and
    /// FirearmSerial hold the matching key for that scope.
    /// </summary>
    public sealed class OfficerNoteRecord
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string ScopeType { get; set; }
        public string Subject { get; set; }
        public string PersonName { get; set; }
        public string Plate { get; set; }
        public string FirearmSerial { get; set; }
        public string Officer { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// An impound entry. Provider names the service that handled it, and Notes and Reason are free
    /// text.
    /// </summary>
    public sealed class ImpoundReportRecord
    {
        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string Plate { get; set; }
        public string OwnerName { get; set; }
        public string VehicleModel { get; set; }
        public string Reason { get; set; }
        public string Provider { get; set; }
        public string Notes { get; set; }
    }
}

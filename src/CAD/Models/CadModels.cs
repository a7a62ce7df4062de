/*
 * Defines the CAD data shapes: a selection holder that tracks the person, vehicle, firearm and
 * case currently chosen, and plain record and report classes for peds, vehicles, citations,
 * arrests and court cases. The selection holder stores the records-provider types rather than the
 * ped and vehicle classes declared here. The report and case constructors start with empty lists
 * and a local creation time.
 */
using System;
using System.Collections.Generic;
using PatrolSuite.Providers.Records;

namespace PatrolSuite.CAD.Models
{
    public sealed class SelectedRecordContext
    {
        public CompuProPedRecord CurrentPerson { get; private set; }
        public CompuProVehicleRecord CurrentVehicle { get; private set; }
        public CompuProFirearmRecord CurrentFirearm { get; private set; }
        public string CurrentCaseId { get; private set; }
        /// <summary>
        /// Stamped in UTC by every setter and clear method, even when the new value equals the old
        /// one.
        /// </summary>
        public DateTime LastUpdatedUtc { get; private set; }

        public void SetPerson(CompuProPedRecord record) { CurrentPerson = record; LastUpdatedUtc = DateTime.UtcNow; }
        public void SetVehicle(CompuProVehicleRecord record) { CurrentVehicle = record; LastUpdatedUtc = DateTime.UtcNow; }
        public void SetFirearm(CompuProFirearmRecord record) { CurrentFirearm = record; LastUpdatedUtc = DateTime.UtcNow; }
        /// <summary>
        /// The case is dropped by passing null here, since it has no clear method of its own.
        /// </summary>
        public void SetCase(string caseId) { CurrentCaseId = caseId; LastUpdatedUtc = DateTime.UtcNow; }

        public void ClearPerson() { CurrentPerson = null; LastUpdatedUtc = DateTime.UtcNow; }
        public void ClearVehicle() { CurrentVehicle = null; LastUpdatedUtc = DateTime.UtcNow; }
        public void ClearFirearm() { CurrentFirearm = null; LastUpdatedUtc = DateTime.UtcNow; }

        public string Summary
        {
            get
            {
                // Each part falls back in two stages: a null record gives "No ..." while a record
                // with a blank field gives "Unknown ..."; other values are trimmed. Example:
                // FullName " Driver One ", no vehicle, firearm with empty serial gives "Driver One
                // | No vehicle | Unknown Serial".
                string person = CurrentPerson == null ? "No person" : Safe(CurrentPerson.FullName, "Unknown Person");
                string plate = CurrentVehicle == null ? "No vehicle" : Safe(CurrentVehicle.Plate, "Unknown Plate");
                string firearm = CurrentFirearm == null ? "No firearm" : Safe(CurrentFirearm.SerialNumber, "Unknown Serial");
                return person + " | " + plate + " | " + firearm;
            }
        }

        private static string Safe(string value, string fallback)
        {
            // Whitespace-only counts as blank here, unlike the damage snapshot summary, which
            // checks only null or empty.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }

    public sealed class PedRecord
    {
        public string FullName { get; set; }
        public string DateOfBirth { get; set; }
        public string Address { get; set; }
        public string LicenseStatus { get; set; }
        public string WarrantStatus { get; set; }
        public string ParoleStatus { get; set; }
        public string GunPermitStatus { get; set; }
        public string Notes { get; set; }
    }

    public sealed class VehicleRecord
    {
        public string Plate { get; set; }
        public string Model { get; set; }
        public string OwnerName { get; set; }
        public string RegistrationStatus { get; set; }
        public string InsuranceStatus { get; set; }
        public bool IsStolen { get; set; }
        public string Notes { get; set; }
    }

    public sealed class CitationReport
    {
        public string ReportId { get; set; }
        public string PedName { get; set; }
        public string VehiclePlate { get; set; }
        public List<string> Offenses { get; set; }
        public int TotalFine { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public CitationReport()
        {
            // The list is created here so callers can add offenses without a null check, though
            // the public setter can still replace it with null.
            Offenses = new List<string>();
            // Local time, unlike the UTC stamp kept by the selection holder.
            CreatedAt = DateTime.Now;
        }
    }

    public sealed class ArrestReport
    {
        public string ReportId { get; set; }
        public string SuspectName { get; set; }
        public List<string> Charges { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool CreatedCourtCase { get; set; }
        public ArrestReport()
        {
            Charges = new List<string>();
            CreatedAt = DateTime.Now;
        }
    }

    public sealed class CourtCaseRecord
    {
        public string CaseId { get; set; }
        public string DefendantName { get; set; }
        public List<string> Charges { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime CourtDate { get; set; }
        public string Verdict { get; set; }
        public string Sentence { get; set; }
        public bool IsResolved { get; set; }
        public CourtCaseRecord()
        {
            Charges = new List<string>();
            CreatedAt = DateTime.Now;
            // Defaults to seven days after construction in local time; the clock is read
            // separately from CreatedAt, so the two can differ by slightly more than exactly seven
            // days.
            CourtDate = DateTime.Now.AddDays(7.0);
        }
    }
}

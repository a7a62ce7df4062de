/*
 * Holds everything one CompuPro display shows as plain public fields, with CompuProCanvasAlert as
 * the element type of Alerts. The renderer hands an instance to its widget and reads Visible and
 * PlacementMode to decide whether the widget shows and whether the canvas takes input; hiding
 * clears Visible, PlacementMode and IsTextInputActive. Every list field starts as an empty list,
 * so a new instance, such as the one HideNow creates when the widget has none, has no null lists,
 * while strings and records start null and numbers zero.
 */
using System.Collections.Generic;
using PatrolSuite.Data;
using PatrolSuite.Providers.Records;

namespace PatrolSuite.CompuPro.RawCanvas
{
    /// <summary>
    /// No logic or validation lives here, so nothing keeps related fields such as counts, indexes
    /// and lists consistent; whoever fills an instance sets them together.
    /// </summary>
    public sealed class CompuProCanvasState
    {
        /// <summary>
        /// False, or a null state, makes the renderer hide the widget and turn off canvas input.
        /// </summary>
        public bool Visible;
        /// <summary>
        /// While Visible is true this keeps the widget shown but makes the canvas non-interactive;
        /// HideNow resets it to false.
        /// </summary>
        public bool PlacementMode;
        public string ActivePage;
        public string HeaderTitle;
        public string HeaderSubtitle;
        public string ClockText;
        public string FooterText;
        public string ProviderStatus;
        public string BackgroundName;
        public string ColorPalette;
        public int CadDisplayX;
        public int CadDisplayY;
        public int CadDisplayScale;
        public string DisplayMode;
        public bool PauseDisplayMode;
        public int CursorX;
        public int CursorY;
        /// <summary>
        /// Initialized here, yet as public fields the lists can still be set to null later.
        /// </summary>
        public List<string> NavigationItems = new List<string>();
        public List<CompuProCanvasAlert> Alerts = new List<CompuProCanvasAlert>();
        public List<string> RecentVehicleSearches = new List<string>();
        public List<string> RecentPersonSearches = new List<string>();
        public List<string> RecentIdentifiedPeople = new List<string>();
        public List<LocalPersonHistoryEntry> LocalPersonHistoryEntries = new List<LocalPersonHistoryEntry>();
        /// <summary>
        /// HideNow forces this false but leaves TextInputField, TextInputValue and the other text
        /// input fields unchanged.
        /// </summary>
        public bool IsTextInputActive;
        public string TextInputField;
        public string TextInputTitle;
        public string TextInputValue;
        /// <summary>
        /// Stored separately from TextInputValue, so nothing here keeps it within that string's
        /// length.
        /// </summary>
        public int TextInputCursorIndex;
        public string TextInputHint;
        public string OfficerBadge;
        public string OfficerRank;
        public string OfficerCallsign;
        public string OfficerDepartment;
        /// <summary>
        /// Starts at zero; nothing here checks it against the length of NavigationItems, even when
        /// that list is empty.
        /// </summary>
        public int SelectedNavigationIndex;
        /// <summary>
        /// Likewise unchecked against Alerts, and separate from the Selected flag each alert
        /// carries.
        /// </summary>
        public int SelectedAlertIndex;
        public CompuProVehicleRecord VehicleRecord;
        public CompuProPedRecord PedRecord;
        public CompuProFirearmRecord FirearmRecord;
        public string SelectedRecordSummary;
        public string LinkedRecordSummary;
        public string PedHeadshotTextureDictionary;
        public string PedHeadshotTextureName;
        public string PedVisualStatus;
        public string VehicleVisualClass;
        public string FirearmVisualClass;
        public string ManualPlate;
        public string ManualPerson;
        public string ManualFirearm;
        public string ActiveVehicleTab;
        public string ActivePersonTab;
        public string ActiveFirearmTab;
        public string ActiveCalendarTab;
        public string ActiveCourtTab;
        public string ActiveShiftHistoryTab;
        public string ActiveCalloutTab;
        public List<CitationRecord> RecentCitations = new List<CitationRecord>();
        public List<ArrestReportRecord> RecentArrests = new List<ArrestReportRecord>();
        public List<CourtCaseRecord> RecentCourtCases = new List<CourtCaseRecord>();
        public List<CachedFirearmRecord> RecentFirearms = new List<CachedFirearmRecord>();
        public List<ShiftHistoryEntry> RecentShiftHistory = new List<ShiftHistoryEntry>();
        public List<EvidenceCaseFileRecord> RecentCaseFiles = new List<EvidenceCaseFileRecord>();
        public List<EvidenceCaseFileRecord> ContextCaseAttachments = new List<EvidenceCaseFileRecord>();
        public List<SeizedEvidenceRecord> RecentSeizedEvidence = new List<SeizedEvidenceRecord>();
        public List<SeizedEvidenceRecord> ContextSeizedEvidence = new List<SeizedEvidenceRecord>();
        public List<OfficerNoteRecord> OfficerNotes = new List<OfficerNoteRecord>();
        public List<OfficerNoteRecord> ContextOfficerNotes = new List<OfficerNoteRecord>();
        public List<ImpoundReportRecord> RecentImpounds = new List<ImpoundReportRecord>();
        public List<RoadWatchPlateReadRecord> RecentPlateReaderReads = new List<RoadWatchPlateReadRecord>();
        public List<RoadWatchEvidenceRecord> RecentRoadWatchEvidence = new List<RoadWatchEvidenceRecord>();
        public string CitationOffense;
        public string CitationFine;
        public string CitationNotes;
        public string ArrestCharge;
        public string ArrestNotes;
        public string LocalPersonHistorySummary;
        public string LastStatus;
        public bool ActiveCalloutAvailable;
        public string ActiveCalloutName;
        public string ActiveCalloutStatus;
        public string ActiveCalloutSource;
        public string ActiveCalloutLocation;
        public string ActiveCalloutArea;
        public string ActiveCalloutPriority;
        public string ActiveCalloutAgency;
        public string ActiveCalloutDistance;
        public string ActiveCalloutDescription;
        public string ActiveCalloutAdvisory;
        public string ActiveCalloutUnit;
        public string SettingsProviderStatus;
        public string SettingsProviderTruthStatus;
        public string SettingsProviderAvailability;
        public string SettingsCalloutBridgeStatus;
        public string SettingsCadPosition;
        public string SettingsCadBackgroundState;
        public string SettingsCustomBackground;
        public string SettingsBackgroundOpacity;
        public string ReportBuilderMode;
        public int ReportOpenCategoryIndex;
        public int ReportCategoryScroll;
        public int ReportItemScroll;
        /// <summary>
        /// Stored counts, not derived from ReportCategories or ReportItems, so they stay in step
        /// only if set alongside those lists.
        /// </summary>
        public int ReportCategoryCount;
        public int ReportItemCount;
        public string ReportSearchQuery;
        public bool ReportSearchActive;
        public bool ReportSelectionWindowOpen;
        public int ReportSelectionScroll;
        public bool LegalDetailWindowOpen;
        public string LegalDetailTitle;
        public string LegalDetailSubtitle;
        public string LegalDetailFine;
        public string LegalDetailSentence;
        public string LegalDetailProbation;
        public string LegalDetailOutcome;
        public string LegalDetailNarrative;
        public string LegalDetailSource;
        public List<string> ReportCategories = new List<string>();
        public List<string> ReportItems = new List<string>();
        public List<string> ReportSelectedItems = new List<string>();
        public string ReportNarrative;
        public string ReportSubject;
        public string ReportVehicle;
        public string ReportHint;
        public string ReportLinkedEvidenceSummary;
        public bool TrafficStopSessionAvailable;
        public string TrafficStopSessionStatus;
        public string TrafficStopSessionVehicle;
        public string TrafficStopSessionPlate;
        public string TrafficStopSessionSubject;
        public string TrafficStopSessionEvidence;
        /// <summary>
        /// Starts empty, like each list in this class.
        /// </summary>
        public List<SeizedEvidenceRecord> TrafficStopSessionSeizedEvidence = new List<SeizedEvidenceRecord>();
    }

    /// <summary>
    /// Plain data for one entry in Alerts; Selected is stored per alert, apart from the state's
    /// SelectedAlertIndex.
    /// </summary>
    public sealed class CompuProCanvasAlert
    {
        public string Plate;
        public string ReturnStatus;
        public string VehicleName;
        public string Source;
        public bool Selected;
    }
}

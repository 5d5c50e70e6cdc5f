using System.Linq;
using System.Collections.Generic;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Maps app roles to client capabilities and decides which pages a user may open.
/// </summary>
public static class AppPermissions
{
    /// <summary>
    /// Every role that matters to any page guarded by <see cref="PageRoles"/>, plus kiosk management.
    /// </summary>
    public static IEnumerable<AppRole> AllFeatureRoles => PageRoles.Values
        .SelectMany(r => r)
        .Append(AppRole.Mobile_Kiosk_CanManage)
        .Distinct();

    /// <summary>
    /// Each array lists alternative roles: holding any one of them is enough for pages using it.
    /// </summary>
    static readonly AppRole[] Clock = { AppRole.TimeAndAttendance_EmployeeShifts_CanClockInOut, AppRole.TimeAndAttendance_Attendance_CanCapture };
    static readonly AppRole[] Enrollment = { AppRole.Setup_Security_ClientUser_CanEnrollBiometricDetails, AppRole.TimeAndAttendance_Employees_CanEdit };
    static readonly AppRole[] Spray =
    {
        AppRole.Mobile_SprayAssistant_CanAccess,
    };
    static readonly AppRole[] Scouting =
    {
        AppRole.Mobile_Scouting_CanAccess,
    };
    /// <summary>
    /// Shared by AlarmsPage and CanSeeAlarms, so viewing alarms and the monitor's polling follow
    /// the same roles.
    /// </summary>
    static readonly AppRole[] Alarms = { AppRole.Alarms_CanAccess, AppRole.Alarms_CanEdit };
    static readonly AppRole[] Moisture = { AppRole.MoistureCapture_CanAccess, AppRole.Activities_MoistureCapture };

    /// <summary>
    /// Keys are page leaf names matched exactly; a page missing from this map is open to every
    /// user.
    /// </summary>
    static readonly Dictionary<string, AppRole[]> PageRoles = new()
    {
        ["ClockPage"] = Clock,
        ["EmployeeEnrollmentPage"] = Enrollment,
        ["SpraySetupPage"] = Spray,
        ["SprayAssistantPage"] = Spray,
        ["FinishSprayFieldPage"] = Spray,
        ["ScoutingAssistantPage"] = Scouting,
        ["ScoutingRecordEntryPage"] = Scouting,
        ["FuelAssistantPage"] = new[] { AppRole.Control_Fuel_Access },
        ["FieldIrrigationAssistantPage"] = new[] { AppRole.Mobile_FieldIrrigation_CanAccess },
        ["PumpHouseFertigationAssistantPage"] = new[] { AppRole.Mobile_PumpHouseFertigation_CanAccess },
        ["PumpHouseOverviewPage"] = new[]
        {
            AppRole.Control_Programs_CanAccess,
            AppRole.Control_Programs_CanEdit,
        },
        ["FieldWorkAssistantPage"] = new[] { AppRole.Mobile_FieldWork_CanAccess },
        ["MoistureCapturePage"] = Moisture,
        ["FruitDetectionPage"] = new[] { AppRole.Mobile_FruitDetection_CanAccess },
        ["AlarmsPage"] = Alarms,
        ["StationViewPage"] = new[] { AppRole.Dashboard_CanAccess },
        ["WeatherPage"] = new[] { AppRole.Dashboard_CanAccess },
    };

    /// <summary>True if the current user may open the page / route whose leaf is the given name.</summary>
    public static bool CanOpen(FarmSyncSessionService session, string pageOrRoute)
    {
        // Takes the last path segment, e.g. "//StartPage/AlarmsPage/" gives "AlarmsPage"; an empty
        // route gives an empty leaf, which is unguarded.
        var leaf = pageOrRoute.TrimEnd('/').Split('/').LastOrDefault() ?? "";
        // In TV mode a guarded page is refused unless TV mode lists it; pages not in PageRoles
        // stay open.
        if (TvMode.IsTv && PageRoles.ContainsKey(leaf) && !TvMode.Pages.Contains(leaf))
            return false;
        return !PageRoles.TryGetValue(leaf, out var roles) || session.HasAnyRole(roles);
    }

    /// <summary>Control Programs — start / stop programs and manage program schedules.</summary>
    public static bool CanControlPrograms(FarmSyncSessionService session) =>
        session.HasAnyRole(AppRole.Control_Programs_CanEdit);

    /// <summary>Alarms — view the active list.</summary>
    public static bool CanSeeAlarms(FarmSyncSessionService session) =>
        session.HasAnyRole(Alarms);

    /// <summary>Alarms — acknowledge / dismiss (needs edit, not just view).</summary>
    public static bool CanDismissAlarms(FarmSyncSessionService session) =>
        session.HasAnyRole(AppRole.Alarms_CanEdit);

    /// <summary>Kiosk — manage kiosk settings.</summary>
    public static bool CanManageKiosk(FarmSyncSessionService session) =>
        session.HasAnyRole(AppRole.Mobile_Kiosk_CanManage);

    /// <summary>
    /// True when the account has at least one role for the mobile feature set.
    /// </summary>
    public static bool HasAnyFeature(FarmSyncSessionService session) =>
        session.HasAnyRole(AllFeatureRoles.ToArray());
}

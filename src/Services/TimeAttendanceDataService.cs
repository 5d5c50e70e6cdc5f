/*
 * Keeps employees and face templates in LocalDataStore under two cache keys, refreshing them from
 * FarmSyncApiClient when a session exists, and passes clock-in/out and open-attendance requests
 * straight to the server. Every server call needs a logged-in session with a token; without one,
 * sync and enroll return false, clocking returns null and the open list is empty.
 */
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// Employee list, face templates and attendance events for the time-attendance page.
/// </summary>
public class TimeAttendanceDataService
{
    private const string EmployeesKey = "tna_employees";
    private const string TemplatesKey = "tna_face_templates";

    private readonly FarmSyncApiClient _api;
    private readonly FarmSyncSessionService _session;
    private readonly LocalDataStore _store;

    public TimeAttendanceDataService(FarmSyncApiClient api, FarmSyncSessionService session, LocalDataStore store)
    {
        _api = api;
        _session = session;
        _store = store;
    }

    public DateTime? LastSyncUtc { get; private set; }

    /// <summary>Refresh both caches from the server.</summary>
    public async Task<bool> SyncAsync()
    {
        // Returns false without touching either cache or LastSyncUtc.
        if (!_session.IsLoggedIn || _session.Token is null) return false;
        var employees = await _api.ListEmployeesAsync(_session.ServerUrl, _session.Token.Value);
        // A failed employee fetch aborts before anything is written, so the old caches stay and
        // LastSyncUtc keeps its previous value.
        if (employees is null) return false;
        await _store.SaveCacheAsync(EmployeesKey, employees);
        var templates = await _api.GetFaceTemplatesAsync(_session.ServerUrl, _session.Token.Value);
        // A failed template fetch keeps the old template cache, yet the sync still counts as a
        // success and stamps LastSyncUtc.
        if (templates is not null) await _store.SaveCacheAsync(TemplatesKey, templates);
        LastSyncUtc = DateTime.UtcNow;
        return true;
    }

    /// <summary>Cached employees, refreshed first when online.</summary>
    public async Task<List<MobileEmployee>> GetEmployeesAsync()
    {
        // SyncAsync's result is ignored, so offline or on a failed sync this falls back to
        // whatever is cached, or an empty list if nothing is.
        if (_session.IsLoggedIn) await SyncAsync();
        return await _store.LoadCacheAsync<List<MobileEmployee>>(EmployeesKey) ?? new List<MobileEmployee>();
    }

    public async Task<List<FaceTemplate>> GetTemplatesAsync()
    {
        // Reads the cache only and never calls the server.
        return await _store.LoadCacheAsync<List<FaceTemplate>>(TemplatesKey) ?? new List<FaceTemplate>();
    }

    /// <summary>
    /// Link a face descriptor to an employee; the caches are refreshed so the new sample is
    /// matchable this session.
    /// </summary>
    public async Task<bool> EnrollAsync(long employeeId, string descriptor)
    {
        if (!_session.IsLoggedIn || _session.Token is null) return false;
        var result = await _api.EnrollFaceAsync(_session.ServerUrl, _session.Token.Value, employeeId, descriptor);
        // A rejected enrollment returns false before either cache is touched.
        if (result is null || !result.Success) return false;
        // Refresh failures after a successful enrollment are ignored and the method still returns
        // true; LastSyncUtc is not updated here.
        var templates = await _api.GetFaceTemplatesAsync(_session.ServerUrl, _session.Token.Value);
        if (templates is not null) await _store.SaveCacheAsync(TemplatesKey, templates);
        var employees = await _api.ListEmployeesAsync(_session.ServerUrl, _session.Token.Value);
        if (employees is not null) await _store.SaveCacheAsync(EmployeesKey, employees);
        return true;
    }

    public async Task<AttendanceClockResult?> ClockAsync(long employeeId, int direction,
        int? source, double? lat, double? lon)
    {
        if (!_session.IsLoggedIn || _session.Token is null) return null;
        // Direction, source and position are passed through unchanged.
        return await _api.ClockAsync(_session.ServerUrl, _session.Token.Value, employeeId,
            direction, source: source, lat: lat, lon: lon);
    }

    public async Task<List<OpenAttendance>> GetOpenAsync()
    {
        // A null server response also yields an empty list, the same as having no session.
        if (!_session.IsLoggedIn || _session.Token is null) return new List<OpenAttendance>();
        return await _api.GetOpenAttendanceAsync(_session.ServerUrl, _session.Token.Value)
               ?? new List<OpenAttendance>();
    }
}

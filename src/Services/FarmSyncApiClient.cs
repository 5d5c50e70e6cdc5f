/*
 * Wraps each FarmSync endpoint in a one-line method that hands off to one of three helpers:
 * SendAsync<T> for JSON answers, SendOkAsync when only success matters, and SendIdAsync for POSTs
 * that answer with a bare id. All three go through TrySendAsync, which builds the URL, adds the
 * token header and the JSON body, and turns any non-success status or exception into null. The
 * client keeps no session: serverUrl and token arrive with every call. The only state carried
 * between calls is LastError, which TrySendAsync clears at the start of each request, so read it
 * right after the call it describes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

/// <summary>
/// HTTP + JSON client for the FarmSync server. Every call goes to the serverUrl it is given and
/// carries the session token in the <see cref="TokenHeader"/> header. No member throws: a failed
/// call (no network, a non-success status or unreadable JSON) returns null or false, and
/// <see cref="LastError"/> says why.
/// </summary>
public class FarmSyncApiClient
{
    /// <summary>
    /// TrySendAsync writes the token with Guid.ToString(), the hyphenated 36-character form.
    /// </summary>
    public const string TokenHeader = "X-FarmSync-Token";

    /// <summary>
    /// Web defaults write properties in camelCase and read them case-insensitively, so an anonymous
    /// body such as new { equipmentId } goes out as "equipmentId". Numbers may also be read from
    /// JSON strings. One static instance is shared by every request and by ParseJson.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Injected and never disposed here; its lifetime belongs to whoever created it.
    /// </summary>
    private readonly HttpClient _http;

    public FarmSyncApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Readable reason for the last failed call; null after a call that succeeded.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Uses the same options as the network reads, so raw JSON kept by callers (such as
    /// GetWeatherTodayJsonAsync's text) maps onto models exactly as a live answer would.
    /// </summary>
    public static T? ParseJson<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonOptions);

    /// <summary>
    /// Builds a URL without sending anything. A serverUrl of "S/" and a symbol of "rain 1" give
    /// "S/api/weather/icons/rain%201.png". A null symbol gives a file name of just ".png".
    /// </summary>
    public static string WeatherIconUrl(string serverUrl, string? symbol)
        => $"{serverUrl.TrimEnd('/')}/api/weather/icons/{Uri.EscapeDataString(symbol ?? "")}.png";

    // ── Sign-in and reference data ─────────────────────────────

    public Task<FarmSyncAuthResult?> LoginAsync(string serverUrl, string username, string password)
        => SendAsync<FarmSyncAuthResult>(HttpMethod.Post, serverUrl, null, "api/auth/login", new { username, password });

    /// <summary>
    /// Like LoginAsync, this passes a null token, so the request carries no token header.
    /// </summary>
    public Task<AppUpdateInfo?> GetLatestAppVersionAsync(string serverUrl)
        => SendAsync<AppUpdateInfo>(HttpMethod.Get, serverUrl, null, "api/app/latest-version");

    /// <summary>
    /// A null result means the call failed. An empty list means the server answered with [].
    /// </summary>
    public Task<List<OpenSprayInstruction>?> ListOpenInstructionsAsync(string serverUrl, Guid token)
        => SendAsync<List<OpenSprayInstruction>>(HttpMethod.Get, serverUrl, token, "api/spray/instructions/open");

    public Task<List<FarmSyncBlockShape>?> ListBlockShapesAsync(string serverUrl, Guid token)
        => SendAsync<List<FarmSyncBlockShape>>(HttpMethod.Get, serverUrl, token, "api/blocks/shapes");

    public Task<List<FarmSyncEquipment>?> ListEquipmentAsync(string serverUrl, Guid token)
        => SendAsync<List<FarmSyncEquipment>>(HttpMethod.Get, serverUrl, token, "api/equipment");

    public Task<List<FarmSyncOperator>?> ListOperatorsAsync(string serverUrl, Guid token)
        => SendAsync<List<FarmSyncOperator>>(HttpMethod.Get, serverUrl, token, "api/operators");

    // ── Spray ──────────────────────────────────────────────────

    public Task<bool> AddLocationTrackingRecordAsync(string serverUrl, Guid token, long equipmentId,
        double speedKmh, double latitude, double longitude, DateTime timestampUtc)
        => SendOkAsync(HttpMethod.Post, serverUrl, token, "api/location-tracking",
            new { equipmentId, speedKmh, latitude, longitude, timestampUtc });

    /// <summary>
    /// Nullable arguments are written as JSON nulls rather than left out, because the options keep
    /// nulls.
    /// </summary>
    public Task<bool> FinishChemicalApplicationAsync(string serverUrl, Guid token, long applicationId,
        DateTime sprayStartUtc, DateTime sprayStopUtc, long? equipmentId, long? operatorId, int? weatherConditions)
        => SendOkAsync(HttpMethod.Post, serverUrl, token, $"api/spray/applications/{applicationId}/finish",
            new { sprayStartUtc, sprayStopUtc, equipmentId, operatorId, weatherConditions });

    // ── Scouting and photos ────────────────────────────────────

    public Task<ScoutingMetaData?> GetScoutingMetaDataAsync(string serverUrl, Guid token)
        => SendAsync<ScoutingMetaData>(HttpMethod.Get, serverUrl, token, "api/scouting/metadata");

    /// <summary>Returns the server's activity id for the record.</summary>
    public Task<long?> AddScoutingRecordAsync(string serverUrl, Guid token, ScoutingRecordUploadRequest request)
        => SendIdAsync(serverUrl, token, "api/scouting/records", request);

    /// <summary>
    /// The caller supplies the base64 text as-is, unlike UploadGenericPhotoAsync below, which
    /// encodes raw bytes itself.
    /// </summary>
    public Task<bool> AddScoutingRecordAttachmentAsync(string serverUrl, Guid token, long activityId,
        string fileName, string base64)
        => SendOkAsync(HttpMethod.Post, serverUrl, token, $"api/scouting/records/{activityId}/attachments",
            new { fileName, base64 });

    /// <summary>
    /// Base64 grows the payload by about a third, so 3,000,000 photo bytes become a
    /// 4,000,000-character JSON string.
    /// </summary>
    public Task<bool> UploadGenericPhotoAsync(string serverUrl, Guid token, string fileName, byte[] bytes,
        long? blockId, double? lat, double? lon, string? notes)
        => SendOkAsync(HttpMethod.Post, serverUrl, token, "api/photos",
            new { fileName, base64 = Convert.ToBase64String(bytes), blockId, lat, lon, notes });

    // ── Moisture ───────────────────────────────────────────────

    public Task<MoistureMatchInfo?> FindMoistureMatchAsync(string serverUrl, Guid token, double lat, double lon)
        => SendAsync<MoistureMatchInfo>(HttpMethod.Post, serverUrl, token, "api/moisture/locate", new { lat, lon });

    /// <summary>Returns the server's id for the stored reading.</summary>
    public Task<long?> SubmitMoistureReadingAsync(string serverUrl, Guid token, double lat, double lon, double value)
        => SendIdAsync(serverUrl, token, "api/moisture/upload", new { lat, lon, value });

    // ── Fuel ───────────────────────────────────────────────────

    public Task<FuelMetaData?> GetFuelMetaDataAsync(string serverUrl, Guid token)
        => SendAsync<FuelMetaData>(HttpMethod.Get, serverUrl, token, "api/fueling/metadata");

    /// <summary>Returns the id of the fueling the server started.</summary>
    public Task<long?> StartFuelingAsync(string serverUrl, Guid token, long equipmentId, long tankId, int activityTypeId)
        => SendIdAsync(serverUrl, token, "api/fueling/start", new { equipmentId, tankId, activityTypeId });

    public Task<FuelingStatusInfo?> GetFuelingStatusAsync(string serverUrl, Guid token, long tankId)
        => SendAsync<FuelingStatusInfo>(HttpMethod.Get, serverUrl, token, $"api/fueling/status/{tankId}");

    /// <summary>
    /// No body is passed, so the POST goes out with no content.
    /// </summary>
    public Task<bool> StopFuelingAsync(string serverUrl, Guid token, long tankId)
        => SendOkAsync(HttpMethod.Post, serverUrl, token, $"api/fueling/stop/{tankId}");

    // ── Field work ─────────────────────────────────────────────

    /// <summary>Returns the server's activity id.</summary>
    public async Task<long?> StartFieldWorkActivityAsync(string serverUrl, Guid token, long? blockId, string? description)
        => (await SendAsync<EquipmentActivityInfo>(HttpMethod.Post, serverUrl, token, "api/equipment-activity/start",
            new { blockId, description }))?.Id;

    /// <summary>
    /// A DateTime of Kind Utc is serialized in ISO 8601 form with a trailing Z.
    /// </summary>
    public Task<bool> EndFieldWorkActivityAsync(string serverUrl, Guid token, long activityId, DateTime endedAtUtc)
        => SendOkAsync(HttpMethod.Post, serverUrl, token, $"api/equipment-activity/{activityId}/end", new { endedAtUtc });

    // ── Time attendance ────────────────────────────────────────

    public Task<List<MobileEmployee>?> ListEmployeesAsync(string serverUrl, Guid token)
        => SendAsync<List<MobileEmployee>>(HttpMethod.Get, serverUrl, token, "api/attendance/employees");

    public Task<List<FaceTemplate>?> GetFaceTemplatesAsync(string serverUrl, Guid token)
        => SendAsync<List<FaceTemplate>>(HttpMethod.Get, serverUrl, token, "api/attendance/face-templates");

    /// <summary>
    /// Uses the same path as GetFaceTemplatesAsync; only the POST method sets it apart.
    /// </summary>
    public Task<FaceEnrollResult?> EnrollFaceAsync(string serverUrl, Guid token, long employeeId, string descriptor)
        => SendAsync<FaceEnrollResult>(HttpMethod.Post, serverUrl, token, "api/attendance/face-templates",
            new { employeeId, descriptor });

    /// <summary>
    /// Omitted optional arguments are still sent, as nulls, because the anonymous object always has
    /// all five members.
    /// </summary>
    public Task<AttendanceClockResult?> ClockAsync(string serverUrl, Guid token, long employeeId, int direction,
        int? source = null, double? lat = null, double? lon = null)
        => SendAsync<AttendanceClockResult>(HttpMethod.Post, serverUrl, token, "api/attendance/clock",
            new { employeeId, direction, source, lat, lon });

    public Task<List<OpenAttendance>?> GetOpenAttendanceAsync(string serverUrl, Guid token)
        => SendAsync<List<OpenAttendance>>(HttpMethod.Get, serverUrl, token, "api/attendance/open");

    // ── Pump house and irrigation ──────────────────────────────

    public Task<IrrigationOverview?> GetIrrigationOverviewAsync(string serverUrl, Guid token)
        => SendAsync<IrrigationOverview>(HttpMethod.Get, serverUrl, token, "api/irrigation/overview");

    /// <summary>
    /// Only start carries a body. Pause, resume and stop send none, and a failure comes back as a
    /// result with Ok false rather than null.
    /// </summary>
    public Task<IrrigationCommandResult> StartProgramAsync(string serverUrl, Guid token, long programId,
        int fixedStepMinutes = 0, decimal? runtimePercentage = null)
        => ProgramCommandAsync(serverUrl, token, programId, "start", new { fixedStepMinutes, runtimePercentage });

    public Task<IrrigationCommandResult> PauseProgramAsync(string serverUrl, Guid token, long programId)
        => ProgramCommandAsync(serverUrl, token, programId, "pause");

    public Task<IrrigationCommandResult> ResumeProgramAsync(string serverUrl, Guid token, long programId)
        => ProgramCommandAsync(serverUrl, token, programId, "resume");

    public Task<IrrigationCommandResult> StopProgramAsync(string serverUrl, Guid token, long programId)
        => ProgramCommandAsync(serverUrl, token, programId, "stop");

    /// <summary>
    /// days is an int, so it needs no escaping in the query string.
    /// </summary>
    public Task<ValveScheduleData?> GetValveScheduleAsync(string serverUrl, Guid token, int days)
        => SendAsync<ValveScheduleData>(HttpMethod.Get, serverUrl, token, $"api/irrigation/valve-schedule?days={days}");

    // ── Fertigation ────────────────────────────────────────────

    public Task<List<FertigationValveProgram>?> GetFertigationValveProgramsAsync(string serverUrl, Guid token)
        => SendAsync<List<FertigationValveProgram>>(HttpMethod.Get, serverUrl, token, "api/fertigation/valve-programs");

    /// <summary>
    /// The query is added only when valveProgramId has a value; null requests the bare path.
    /// </summary>
    public Task<FertigationChannelsResponse?> GetFertigationChannelsAsync(string serverUrl, Guid token, long? valveProgramId)
        => SendAsync<FertigationChannelsResponse>(HttpMethod.Get, serverUrl, token,
            valveProgramId is { } id ? $"api/fertigation/channels?valveProgramId={id}" : "api/fertigation/channels");

    // ── Alarms, stations, weather ──────────────────────────────

    public Task<List<AlarmItem>?> GetActiveAlarmsAsync(string serverUrl, Guid token)
        => SendAsync<List<AlarmItem>>(HttpMethod.Get, serverUrl, token, "api/alarms/active");

    public Task<AlarmLiveConfig?> GetAlarmLiveConfigAsync(string serverUrl, Guid token)
        => SendAsync<AlarmLiveConfig>(HttpMethod.Get, serverUrl, token, "api/alarms/live");

    /// <summary>
    /// The alarm id goes into the path; success is judged from the status alone.
    /// </summary>
    public Task<bool> DismissAlarmAsync(string serverUrl, Guid token, long alarmId)
        => SendOkAsync(HttpMethod.Post, serverUrl, token, $"api/alarms/{alarmId}/dismiss");

    public Task<bool> DismissAllAlarmsAsync(string serverUrl, Guid token)
        => SendOkAsync(HttpMethod.Post, serverUrl, token, "api/alarms/dismiss-all");

    public Task<StationOverviewResponse?> GetStationOverviewAsync(string serverUrl, Guid token)
        => SendAsync<StationOverviewResponse>(HttpMethod.Get, serverUrl, token, "api/stations/overview");

    public Task<WeatherOverview?> GetWeatherOverviewAsync(string serverUrl, Guid token)
        => SendAsync<WeatherOverview>(HttpMethod.Get, serverUrl, token, "api/weather/overview");

    public Task<LiveWeatherResponse?> GetLiveWeatherAsync(string serverUrl, Guid token)
        => SendAsync<LiveWeatherResponse>(HttpMethod.Get, serverUrl, token, "api/weather/live");

    /// <summary>Today's weather overview as the server's raw JSON text, for callers that cache it verbatim.</summary>
    public async Task<string?> GetWeatherTodayJsonAsync(string serverUrl, Guid token)
    {
        // TrySendAsync has already set LastError when it returns null.
        using var response = await TrySendAsync(HttpMethod.Get, serverUrl, token, "api/weather/today", null);
        if (response is null) return null;
        try
        {
            // The text is not parsed here, so a malformed body still comes back as a string for
            // the caller to handle.
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            // Overwrites the null that TrySendAsync left after the successful status.
            LastError = ex.Message;
            return null;
        }
    }

    // ── Plumbing ───────────────────────────────────────────────

    private async Task<IrrigationCommandResult> ProgramCommandAsync(string serverUrl, Guid token, long programId,
        string command, object? body = null)
        => await SendAsync<IrrigationCommandResult>(HttpMethod.Post, serverUrl, token,
               $"api/irrigation/programs/{programId}/{command}", body)
           ?? new IrrigationCommandResult { Ok = false, Message = LastError ?? "No answer from FarmSync" };

    /// <summary>
    /// The answer must be a bare JSON number such as 42 (or "42", which the options accept). An
    /// object like {"id":42} fails to read, sets LastError and returns null. A JSON null also
    /// yields null, but with LastError left clear.
    /// </summary>
    private Task<long?> SendIdAsync(string serverUrl, Guid token, string path, object body)
        => SendAsync<long?>(HttpMethod.Post, serverUrl, token, path, body);

    /// <summary>
    /// The body of a successful answer is ignored; a 2xx status alone gives true.
    /// </summary>
    private async Task<bool> SendOkAsync(HttpMethod method, string serverUrl, Guid token, string path, object? body = null)
    {
        using var response = await TrySendAsync(method, serverUrl, token, path, body);
        // The using disposes the response as soon as success is known.
        return response is not null;
    }

    /// <summary>
    /// token is nullable so that login and version checks can send no header.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string serverUrl, Guid? token, string path, object? body = null)
    {
        using var response = await TrySendAsync(method, serverUrl, token, path, body);
        // default is null here, because every T used is a reference type or long?.
        if (response is null) return default;
        try
        {
            // A success answer with an empty or mismatched body throws while reading and ends in
            // the catch below.
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
        }
        catch (Exception ex)
        {
            // The path is included so the message shows which endpoint sent the unreadable answer.
            LastError = $"Unreadable answer from {path}: {ex.Message}";
            return default;
        }
    }

    /// <summary>
    /// Sends one request; returns the response only when its status is a success, else null with
    /// LastError set.
    /// </summary>
    private async Task<HttpResponseMessage?> TrySendAsync(HttpMethod method, string serverUrl, Guid? token,
        string path, object? body)
    {
        // Cleared first so that a successful call always leaves LastError null.
        LastError = null;
        try
        {
            // The base is forced to end in exactly one slash, so the relative path is appended
            // rather than replacing the last segment. For example, "S/farm" becomes "S/farm/" and
            // then "S/farm/api/alarms/active"; without the slash, "farm" would be dropped. An
            // invalid serverUrl throws here and is caught below.
            using var request = new HttpRequestMessage(method, new Uri(new Uri(serverUrl.TrimEnd('/') + "/"), path));
            // The header is added only when a token is given.
            if (token is { } t) request.Headers.Add(TokenHeader, t.ToString());
            // Serializing by runtime type keeps every member of an anonymous object, and
            // JsonContent marks the body as application/json.
            if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
            // Network failures and timeouts throw from here and reach the catch below.
            var response = await _http.SendAsync(request);
            // The response is returned undisposed; the caller's using statement then owns it.
            if (response.IsSuccessStatusCode) return response;
            // Produces, for example, "FarmSync answered 401 Unauthorized for api/alarms/active".
            LastError = $"FarmSync answered {(int)response.StatusCode} {response.ReasonPhrase} for {path}";
            // Disposed here because it is not handed back to the caller.
            response.Dispose();
            return null;
        }
        catch (Exception ex)
        {
            // Catches everything, including a bad URL and a timeout, so all of them are reported
            // as unreachable.
            LastError = $"FarmSync could not be reached: {ex.Message}";
            return null;
        }
    }
}

using FarmSyncServer;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// The app's FarmSync services, built with the arguments MauiProgram gives them, against the
/// FarmSync stand-in started in-process on loopback. Each test has its own server and data folder.
/// </summary>
[Collection("Host")]
public class FarmSyncServicesTests : IAsyncLifetime
{
    FarmSyncServerHost _server = null!;
    bool _serverStopped;
    readonly FarmSyncApiClient _api = new(new HttpClient());
    FarmSyncSessionService _session = null!;
    LocalDataStore _store = null!;
    string _dataFolder = "";

    public async Task InitializeAsync()
    {
        _dataFolder = Path.Combine(Path.GetTempPath(), "farmsync-services-" + Guid.NewGuid().ToString("N"));
        MauiHost.Platform.Install(_dataFolder);
        SQLitePCL.Batteries_V2.Init();
        _server = await FarmSyncServerHost.StartAsync();
        _session = new FarmSyncSessionService(_api);
        _store = new LocalDataStore();
    }

    public async Task DisposeAsync()
    {
        if (!_serverStopped) await _server.DisposeAsync();
        Directory.Delete(_dataFolder, recursive: true);
    }

    Task<bool> SignInAsync() => _session.LoginAsync(_server.Url, "admin", "admin123", rememberMe: false);

    [Fact]
    public async Task SignIn_RightPasswordGivesARoleSession_WrongOneDoesNot_ExpiredTokenEndsIt()
    {
        Assert.False(await _session.LoginAsync(_server.Url, "admin", "wrong", rememberMe: false));
        Assert.False(_session.IsLoggedIn);

        Assert.True(await _session.LoginAsync(_server.Url, "scout", "scout123", rememberMe: false));
        Assert.True(_session.IsLoggedIn);
        Assert.Equal("Field Scout", _session.DisplayName);
        Assert.True(_session.HasAnyRole(AppRole.Mobile_Scouting_CanAccess));
        Assert.False(_session.HasAnyRole(AppRole.Mobile_SprayAssistant_CanAccess));

        var lifetime = FarmState.TokenLifetime;
        FarmState.TokenLifetime = TimeSpan.FromMilliseconds(300);
        try
        {
            Assert.True(await SignInAsync());
            await Task.Delay(400);
            Assert.False(_session.IsLoggedIn);
            Assert.Null(await _api.ListEquipmentAsync(_session.ServerUrl, _session.Token!.Value));
            Assert.Contains("401", _api.LastError);
        }
        finally
        {
            FarmState.TokenLifetime = lifetime;
        }
    }

    [Fact]
    public async Task ReferenceList_FallsBackToTheCacheWhenTheServerIsDown()
    {
        var data = new FarmSyncDataService(_api, _session, _store);
        Assert.Empty(await data.GetEquipmentAsync()); // no session, no cache yet
        Assert.True(await SignInAsync());
        var live = await data.GetEquipmentAsync();
        Assert.Contains(live, e => e.Name.StartsWith("Simulator"));

        await _server.DisposeAsync();
        _serverStopped = true;
        var cached = await data.GetEquipmentAsync();
        Assert.NotNull(_api.LastError);
        Assert.Equal(live.Select(e => (e.Id, e.Name)), cached.Select(e => (e.Id, e.Name)));
    }

    [Fact]
    public async Task SpraySession_FixesAndFinishUploaded_SessionWithUnknownEquipmentStaysPending()
    {
        Assert.True(await SignInAsync());
        var start = DateTime.UtcNow.AddMinutes(-30);
        var good = new SpraySessionRecord
        {
            EquipmentId = 2, ChemicalApplicationId = 601, StartedAtUtc = start, EndedAtUtc = start.AddMinutes(20),
            ApplicationFinishRequested = true, SprayStartUtc = start, SprayStopUtc = start.AddMinutes(20),
            FinishEquipmentId = 2, FinishOperatorId = 1, FinishWeatherConditions = 1,
        };
        var bad = new SpraySessionRecord { EquipmentId = 99, StartedAtUtc = start };
        foreach (var session in new[] { good, bad })
        {
            await _store.StartSessionAsync(session);
            for (int i = 0; i < 3; i++)
                await _store.LogFixAsync(new SprayFixRecord
                {
                    SessionId = session.Id, TimestampUtc = start.AddMinutes(i), Latitude = -23.8305 - i * 0.0001,
                    Longitude = 30.1610, SpeedKmh = 7, IsSpraying = true,
                });
        }

        await new FarmSyncSpraySyncService(_api, _session, _store).SyncAllPendingAsync();

        Assert.Equal(bad.Id, Assert.Single(await _store.GetUnsyncedSessionsAsync()).Id);
        Assert.Empty(await _store.GetUnsyncedFixesAsync(good.Id));
        Assert.Equal(3, (await _store.GetUnsyncedFixesAsync(bad.Id)).Count);
        Assert.Equal(3, _server.State.LocationFixes.Values.Count(f => f.EquipmentId == 2));
        var finish = Assert.Single(_server.State.ApplicationFinishes.Values);
        Assert.Equal((601L, 2L, 1L), (finish.ApplicationId, finish.EquipmentId!.Value, finish.OperatorId!.Value));
        // The finished application now shows as completed in its open instruction.
        var instructions = await new FarmSyncDataService(_api, _session, _store).GetOpenInstructionsAsync();
        Assert.NotNull(instructions.SelectMany(i => i.Applications).Single(a => a.Id == 601).DateCompleted);
    }

    [Fact]
    public async Task ScoutingRecord_UploadedWithItsPhotoAttachment()
    {
        Assert.True(await SignInAsync());
        var record = new ScoutingRecordEntity
        {
            FieldId = 103, FieldName = "B1 Maluma", InsectType = 1, InsectCount = 4, Lat = "-23.8330", Lon = "30.1610",
            CreatedAtUtc = DateTime.UtcNow,
        };
        await _store.SaveScoutingRecordAsync(record);
        var photoPath = Path.Combine(_dataFolder, "scout.jpg");
        await File.WriteAllBytesAsync(photoPath, Enumerable.Range(0, 1500).Select(i => (byte)i).ToArray());
        var photo = new PendingPhotoUpload
        {
            ScoutingRecordLocalId = record.Id, LocalFilePath = photoPath, FileName = "scout.jpg", CreatedAtUtc = DateTime.UtcNow,
        };
        await _store.SavePendingPhotoAsync(photo);
        var photos = new PhotoSyncService(_api, _session, _store);

        // The photo waits until its record has a server id.
        Assert.False(await photos.TrySyncOneAsync(photo));
        await new ScoutingSyncService(_api, _session, _store).SyncAllPendingAsync();
        await photos.SyncAllPendingAsync();

        var stored = Assert.Single(_server.State.ScoutingRecords.Values);
        Assert.Equal((103L, 1, 4), (stored.FieldId, stored.InsectType!.Value, stored.InsectCount!.Value));
        Assert.Equal(stored.Id, (await _store.GetScoutingRecordAsync(record.Id))!.ServerActivityId);
        var attachment = Assert.Single(_server.State.Photos.Values);
        Assert.Equal((stored.Id, 1500), (attachment.ScoutingActivityId!.Value, attachment.Length));
        Assert.False(await photos.HasPendingPhotosAsync());
    }

    [Fact]
    public async Task MoistureReading_MatchedToTheBlockItFallsIn()
    {
        Assert.True(await SignInAsync());
        // Block 104 is an L shape: a point in its arm matches, one in its notch does not.
        var inArm = await _api.FindMoistureMatchAsync(_session.ServerUrl, _session.Token!.Value, -23.8332, 30.1647);
        Assert.Equal((true, "104", "B2 Pinkerton"), (inArm!.Matched, inArm.BlockId, inArm.BlockName));
        var inNotch = await _api.FindMoistureMatchAsync(_session.ServerUrl, _session.Token!.Value, -23.8331, 30.1639);
        Assert.False(inNotch!.Matched);

        var reading = new MoistureCaptureRecord { Lat = -23.8310, Lon = 30.1610, Value = 31.5, CreatedAtUtc = DateTime.UtcNow };
        await _store.SaveMoistureCaptureAsync(reading);
        await new MoistureSyncService(_api, _session, _store).SyncAllPendingAsync();

        Assert.Empty(await _store.GetUnsyncedMoistureCapturesAsync());
        var stored = Assert.Single(_server.State.MoistureReadings.Values);
        Assert.Equal((101L, 31.5), (stored.BlockId!.Value, stored.Value));
    }

    [Fact]
    public async Task Attendance_EnrolledFaceIsListed_ClockTogglesInAndOut()
    {
        Assert.True(await SignInAsync());
        var attendance = new TimeAttendanceDataService(_api, _session, _store);
        Assert.False((await attendance.GetEmployeesAsync()).Single(e => e.EmployeeID == 2).HasFaceTemplate);

        Assert.True(await attendance.EnrollAsync(2, "FACEv1:0.1,0.2,0.3"));
        Assert.Equal("FACEv1:0.1,0.2,0.3", Assert.Single(await attendance.GetTemplatesAsync()).Descriptor);
        Assert.True((await attendance.GetEmployeesAsync()).Single(e => e.EmployeeID == 2).HasFaceTemplate);
        Assert.False(await attendance.EnrollAsync(99, "FACEv1:0.1"));

        var clockIn = await attendance.ClockAsync(2, 0, 0, null, null);
        Assert.Equal(("ClockIn", "Pieter van Wyk"), (clockIn!.Action, clockIn.EmployeeName));
        Assert.Equal(2, Assert.Single(await attendance.GetOpenAsync()).EmployeeID);
        var clockOut = await attendance.ClockAsync(2, 0, 0, null, null);
        Assert.Equal(("ClockOut", clockIn.AttendanceRecordID), (clockOut!.Action, clockOut.AttendanceRecordID));
        Assert.NotNull(clockOut.ClockOutUtc);
        Assert.Empty(await attendance.GetOpenAsync());
    }
}

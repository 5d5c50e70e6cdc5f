using FarmSyncServer;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

/// <summary>
/// Face enrolment and clocking by face through stubs/MauiHost against the FarmSync stand-in, with the
/// placeholder models of stubs/Models and a camera that serves the JPEGs of a folder.
/// </summary>
[Collection("Host")]
public class AttendanceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has a fresh, unshared data folder;
    /// the "N" format gives 32 hex digits with no dashes.
    /// </summary>
    readonly string _data = Path.Combine(Path.GetTempPath(), "attendance-" + Guid.NewGuid().ToString("N"));
    string Frames => Path.Combine(_data, "camera");
    FarmSyncServerHost _server = null!;
    AppHost _host = null!;

    public async Task InitializeAsync()
    {
        _server = await FarmSyncServerHost.StartAsync();
        _host = await AppHost.StartAsync(_data, _server.Url);
        Directory.CreateDirectory(Frames);
        await _host.SendAsync($"camera {Frames}");
    }

    public async Task DisposeAsync()
    {
        // The camera is switched off before the host is disposed, and the host is stopped before
        // the server, the reverse of the start order.
        await _host.SendAsync("camera off");
        await _host.DisposeAsync();
        await _server.DisposeAsync();
        Directory.Delete(_data, recursive: true);
    }

    // The camera's next frames (the file is replaced whole, never read half-written).
    void CameraShows(byte[] jpeg)
    {
        // The partial file is written in the data folder, outside the camera folder, so only the
        // finished frame ever appears under frame.jpg.
        var next = Path.Combine(_data, "next.jpg");
        File.WriteAllBytes(next, jpeg);
        File.Move(next, Path.Combine(Frames, "frame.jpg"), overwrite: true);
    }

    // The screen once TEXT shows (at most 15 s), read without waiting for the camera page to settle.
    async Task<string> SeenAsync(string text)
    {
        var screen = "";
        // The loop polls every 100 ms and returns the last screen even on timeout, so the caller's
        // Assert.Contains fails showing what was on screen.
        for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end && !screen.Contains(text); await Task.Delay(100))
            screen = await _host.ScreenAsync();
        return screen;
    }

    async Task SignInAsync()
    {
        await _host.SendAsync("type Username = admin");
        await _host.SendAsync("type Password = admin123");
        await _host.SendAsync("tap Sign In");
    }

    [Fact]
    public async Task Enrol_ThenClockInAndOutByFace_AnotherFaceIsNotMatched()
    {
        await SignInAsync();
        CameraShows(TestPhotos.FaceA);
        await _host.SendAsync("go //EmployeeEnrollmentPage");
        await _host.SendAsync("pick EmployeePicker = Lerato Dlamini");
        await _host.SendAsync("tap Capture & Enrol");
        Assert.Contains("Enrolled Lerato Dlamini.", await SeenAsync("Enrolled Lerato Dlamini."));
        Assert.Contains("Lerato Dlamini ✓", await _host.ScreenAsync());
        // Enrolment must have stored exactly one template for employee 1 on the server.
        Assert.Single(_server.State.FaceTemplates.Values, t => t.EmployeeID == 1);

        // Hands-free: a face not enrolled is never matched; the enrolled one held in view is clocked in.
        CameraShows(TestPhotos.FaceB);
        await _host.SendAsync("go //ClockPage");
        Assert.DoesNotContain("CLOCKED", await _host.SendAsync("wait 3"));
        // With only the unenrolled face in view, no attendance row may be created.
        Assert.Empty(_server.State.Attendance);

        CameraShows(TestPhotos.FaceA);
        Assert.Contains("Lerato Dlamini", await SeenAsync("CLOCKED IN"));
        Assert.Single(_server.State.Attendance.Values, a => a.EmployeeID == 1 && a.ClockOutUtc == null);

        // Scan and confirm: the same face clocks out.
        await _host.SendAsync("check AutoSwitch off");
        await _host.SendAsync("tap Scan Face");
        Assert.Contains("Lerato Dlamini", await SeenAsync("Confirm"));
        // The tap is started but awaited only after CLOCKED OUT shows, so the check doesn't wait
        // for the command's own completion; awaiting it afterwards still raises any failure it
        // had.
        var tap = _host.SendAsync("tap Confirm");
        Assert.Contains("CLOCKED OUT", await SeenAsync("CLOCKED OUT"));
        await tap;
        Assert.Single(_server.State.Attendance.Values, a => a.EmployeeID == 1 && a.ClockOutUtc != null);
    }

    [Fact]
    public async Task Hold_BreaksWhenAnotherFaceTakesTheEnrolledOnesPlace()
    {
        await SignInAsync();
        var descriptor = await _host.Services.GetRequiredService<FaceRecognitionService>().ComputeDescriptorAsync(TestPhotos.FaceA, 0, true);
        // This puts FaceA's descriptor on the server as template 900 for employee 2, without going
        // through enrolment.
        _server.State.FaceTemplates[900] = new FarmState.FaceTemplate(900, 2, descriptor!, DateTime.UtcNow);
        // The page first opens on a plain gray frame with no face.
        CameraShows(TestPhotos.Jpeg(160, 120, (c, _) => c.Clear(SkiaSharp.SKColors.Gray)));
        await _host.SendAsync("go //ClockPage");

        CameraShows(TestPhotos.FaceA);
        await SeenAsync("Stay in the oval");
        CameraShows(TestPhotos.FaceB);
        Assert.Contains("Moved out of the oval", await SeenAsync("Moved out of the oval"));
        Assert.Empty(_server.State.Attendance);
    }

    // A template whose cosine with the unit vector e is exactly c (u is a unit vector orthogonal to e).
    static FaceTemplate At(long employeeId, float[] e, float[] u, double c)
    {
        // v = c·e + √(1−c²)·u; with e and u unit length and orthogonal, |v| = 1 and v·e = c. For
        // example, c = 0.38 gives √0.8556 ≈ 0.925 as u's weight.
        var v = e.Select((x, i) => (float)(c * x + Math.Sqrt(1 - c * c) * u[i])).ToArray();
        var bytes = new byte[v.Length * 4];
        // This copies the floats' raw bytes, 4 per value, in the machine's byte order, and base64
        // of those bytes follows the prefix.
        Buffer.BlockCopy(v, 0, bytes, 0, bytes.Length);
        return new FaceTemplate { EmployeeID = employeeId, Descriptor = FaceRecognitionService.DescriptorPrefix + Convert.ToBase64String(bytes) };
    }

    [Fact]
    public async Task Recognise_MatchesTheBestTemplateOnlyAtOrAboveTheThreshold()
    {
        var face = _host.Services.GetRequiredService<FaceRecognitionService>();
        var e = FaceRecognitionService.Decode(await face.ComputeDescriptorAsync(TestPhotos.FaceA, 0, true))!;
        var b = FaceRecognitionService.Decode(await face.ComputeDescriptorAsync(TestPhotos.FaceB, 0, true))!;
        double eb = e.Zip(b).Sum(p => (double)p.First * p.Second);
        // Subtracting b's component along e leaves u orthogonal to e, provided e is unit length as
        // At assumes; b must not be parallel to e, or norm is zero.
        var u = b.Select((x, i) => (float)(x - eb * e[i])).ToArray();
        var norm = Math.Sqrt(u.Sum(x => (double)x * x));
        u = u.Select(x => (float)(x / norm)).ToArray();

        var below = await face.RecognizeAsync(TestPhotos.FaceA, 0, true, [At(2, e, u, 0.38)], 0.40);
        // 0.38 is below the 0.40 threshold, so there is no match, but the best score is still
        // reported, to 3 decimals.
        Assert.Null(below!.Match);
        Assert.Equal(0.38, below.BestScore, 3);

        // A template with a short literal payload sits beside the two built ones and must not
        // change the result.
        var shortTemplate = new FaceTemplate { EmployeeID = 4, Descriptor = FaceRecognitionService.DescriptorPrefix + "AACAPw==" };
        var r = await face.RecognizeAsync(TestPhotos.FaceA, 0, true, [At(2, e, u, 0.38), At(3, e, u, 0.42), shortTemplate], 0.40);
        // 0.42 is the best score and is at or above 0.40, so employee 3 wins over employee 2 at
        // 0.38.
        Assert.Equal(3, r!.Match.EmployeeID);
        Assert.Equal(0.42, r.Match.Score, 3);
    }
}

using ZENVIRIX.MAUIMobile.Models;
using ZENVIRIX.MAUIMobile.Services;

namespace ZENVIRIX.MAUIMobile.Tests;

[Collection("Host")]
public class AttendanceTests
{
    static FaceRecognitionService Face()
    {
        MauiHost.Platform.Install(Path.Combine(Path.GetTempPath(), "zx-attendance-" + Guid.NewGuid().ToString("N")));
        return new FaceRecognitionService();
    }

    // A template whose cosine with the unit vector e is exactly c (u is a unit vector orthogonal to e).
    static FaceTemplate At(long employeeId, float[] e, float[] u, double c)
    {
        var v = e.Select((x, i) => (float)(c * x + Math.Sqrt(1 - c * c) * u[i])).ToArray();
        var bytes = new byte[v.Length * 4];
        Buffer.BlockCopy(v, 0, bytes, 0, bytes.Length);
        return new FaceTemplate { EmployeeID = employeeId, Descriptor = FaceRecognitionService.DescriptorPrefix + Convert.ToBase64String(bytes) };
    }

    [Fact]
    public async Task Recognise_MatchesTheBestTemplateOnlyAtOrAboveTheThreshold()
    {
        using var face = Face();
        var e = FaceRecognitionService.Decode(await face.ComputeDescriptorAsync(TestPhotos.FaceA, 0, true))!;
        var b = FaceRecognitionService.Decode(await face.ComputeDescriptorAsync(TestPhotos.FaceB, 0, true))!;
        double eb = e.Zip(b).Sum(p => (double)p.First * p.Second);
        var u = b.Select((x, i) => (float)(x - eb * e[i])).ToArray();
        var norm = Math.Sqrt(u.Sum(x => (double)x * x));
        u = u.Select(x => (float)(x / norm)).ToArray();

        var below = await face.RecognizeAsync(TestPhotos.FaceA, 0, true, [At(2, e, u, 0.38)], 0.40);
        Assert.Null(below!.Match);
        Assert.Equal(0.38, below.BestScore, 3);

        var shortTemplate = new FaceTemplate { EmployeeID = 4, Descriptor = FaceRecognitionService.DescriptorPrefix + "AACAPw==" };
        var r = await face.RecognizeAsync(TestPhotos.FaceA, 0, true, [At(2, e, u, 0.38), At(3, e, u, 0.42), shortTemplate], 0.40);
        Assert.Equal(3, r!.Match.EmployeeID);
        Assert.Equal(0.42, r.Match.Score, 3);
    }
}

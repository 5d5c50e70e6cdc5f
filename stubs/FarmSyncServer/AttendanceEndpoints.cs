// Stand-in for the FarmSync backend: time attendance. Employees, their enrolled face descriptors,
// and a clock call that toggles an employee in and out.
using System.Collections.Concurrent;

namespace FarmSyncServer;

public sealed class EmployeeSeed
{
    public long EmployeeId { get; set; }
    public string EmployeeCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? TeamName { get; set; }
}

public sealed partial class FarmSeed
{
    public List<EmployeeSeed> Employees { get; set; } = [];
}

public sealed partial class FarmState
{
    public record FaceTemplate(long EmployeeCredentialID, long EmployeeID, string Descriptor, DateTime DateCreated);
    public sealed record AttendanceRecord(long AttendanceRecordID, long EmployeeID, DateTime ClockInUtc,
        int? Source, double? Lat, double? Lon)
    {
        public DateTime? ClockOutUtc { get; set; }
    }

    public ConcurrentDictionary<long, FaceTemplate> FaceTemplates { get; } = new();
    public ConcurrentDictionary<long, AttendanceRecord> Attendance { get; } = new();

    /// <summary>Closes the employee's open record, or opens a new one when none is open.</summary>
    public AttendanceRecord Clock(long employeeId, int? source, double? lat, double? lon)
    {
        lock (Attendance)
        {
            var open = Attendance.Values.FirstOrDefault(a => a.EmployeeID == employeeId && a.ClockOutUtc is null);
            if (open is not null)
            {
                open.ClockOutUtc = DateTime.UtcNow;
                return open;
            }
            var record = new AttendanceRecord(NextId(), employeeId, DateTime.UtcNow, source, lat, lon);
            Attendance[record.AttendanceRecordID] = record;
            return record;
        }
    }
}

public static partial class Endpoints
{
    public record EnrollRequest(long EmployeeId, string? Descriptor);
    /// <summary>Direction is taken as "toggle" (the app sends 0).</summary>
    public record ClockRequest(long EmployeeId, int Direction, int? Source, double? Lat, double? Lon);

    static void MapAttendanceEndpoints(this WebApplication app, FarmState state)
    {
        EmployeeSeed? Employee(long id) => state.Seed.Employees.FirstOrDefault(e => e.EmployeeId == id);

        app.MapGet("/api/attendance/employees", () => state.Seed.Employees.Select(e => new
        {
            EmployeeID = e.EmployeeId, e.EmployeeCode, e.DisplayName, e.TeamName, PhotoFileUploadID = (long?)null,
            HasFaceTemplate = state.FaceTemplates.Values.Any(t => t.EmployeeID == e.EmployeeId),
        }));

        app.MapGet("/api/attendance/face-templates", () =>
            state.FaceTemplates.Values.OrderBy(t => t.EmployeeCredentialID));

        app.MapPost("/api/attendance/face-templates", (EnrollRequest req) =>
        {
            if (Employee(req.EmployeeId) is null) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(req.Descriptor)) return Results.BadRequest("no descriptor");
            var template = new FarmState.FaceTemplate(state.NextId(), req.EmployeeId, req.Descriptor, DateTime.UtcNow);
            state.FaceTemplates[template.EmployeeCredentialID] = template;
            return Results.Ok(new { template.EmployeeCredentialID, Success = true });
        });

        app.MapPost("/api/attendance/clock", (ClockRequest req) =>
        {
            if (Employee(req.EmployeeId) is not { } employee) return Results.NotFound();
            var r = state.Clock(req.EmployeeId, req.Source, req.Lat, req.Lon);
            bool isOut = r.ClockOutUtc is not null;
            return Results.Ok(new
            {
                r.AttendanceRecordID, r.EmployeeID, Action = isOut ? "ClockOut" : "ClockIn",
                EmployeeName = employee.DisplayName, r.ClockInUtc, r.ClockOutUtc,
                Status = isOut ? 2 : 1, StatusText = isOut ? "Closed" : "Open",
            });
        });

        app.MapGet("/api/attendance/open", () => state.Attendance.Values.Where(a => a.ClockOutUtc is null)
            .OrderBy(a => a.ClockInUtc)
            .Select(a => new
            {
                a.AttendanceRecordID, a.EmployeeID, EmployeeName = Employee(a.EmployeeID)?.DisplayName ?? "", a.ClockInUtc,
            }));
    }
}

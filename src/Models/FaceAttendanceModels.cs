/*
 * Plain data classes for face-based attendance: employee listings, stored face descriptors,
 * enrollment and clock results, open attendance records and match scores. None of them holds
 * logic, so every value comes from whoever fills it.
 */
namespace ZENVIRIX.MAUIMobile.Models;

public class MobileEmployee
{
    public long EmployeeID { get; set; }
    public string EmployeeCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? TeamName { get; set; }
    /// <summary>
    /// This is null when the employee has no photo upload ID. Because it is a nullable long, zero
    /// is a different value from absent.
    /// </summary>
    public long? PhotoFileUploadID { get; set; }
    public bool HasFaceTemplate { get; set; }
}

public class FaceTemplate
{
    public long EmployeeCredentialID { get; set; }
    public long EmployeeID { get; set; }
    public string Descriptor { get; set; } = "";
    public DateTime DateCreated { get; set; }
}

public class FaceEnrollResult
{
    public long EmployeeCredentialID { get; set; }
    public bool Success { get; set; }
}

public class AttendanceClockResult
{
    public long AttendanceRecordID { get; set; }
    public long EmployeeID { get; set; }
    public string Action { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public DateTime ClockInUtc { get; set; }
    /// <summary>
    /// This is null while the record has only a clock-in. OpenAttendance, by contrast, has no
    /// clock-out field at all.
    /// </summary>
    public DateTime? ClockOutUtc { get; set; }
    public int Status { get; set; }
    public string StatusText { get; set; } = "";
}

public class OpenAttendance
{
    public long AttendanceRecordID { get; set; }
    public long EmployeeID { get; set; }
    public string EmployeeName { get; set; } = "";
    public DateTime ClockInUtc { get; set; }
}

public class FaceMatch
{
    public long EmployeeID { get; set; }
    public double Score { get; set; }
}

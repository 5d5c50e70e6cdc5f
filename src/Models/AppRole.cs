/*
 * Assigns explicit integer IDs to permission roles, most of them named as a feature area followed
 * by an access level such as CanAccess or CanEdit.
 */
namespace ZENVIRIX.MAUIMobile.Models
{
    /// <summary>
    /// Stable IDs for application roles. Never renumber, even when
    /// roles are deprecated; just leave the value retired.
    /// </summary>
    public enum AppRole
    {
        /// <summary>
        /// No member is 0, so default(AppRole) matches no named role, and the gaps between values,
        /// such as 5 to 7, have no name here.
        /// </summary>
        Control_Fuel_Access                            = 4,
        Control_Programs_CanAccess                    = 8,
        Control_Programs_CanEdit                      = 9,
        Control_Valves_CanAccess                      = 10,
        Control_Valves_CanManage                      = 11,
        MoistureCapture_CanAccess                     = 12,
        Activities_MoistureCapture                    = 32,
        Setup_Security_ClientUser_CanEnrollBiometricDetails = 120,
        TimeAndAttendance_EmployeeShifts_CanClockInOut = 122,
        Alarms_CanAccess                              = 124,
        Alarms_CanEdit                                = 125,
        Dashboard_CanAccess                           = 129,
        TimeAndAttendance_Attendance_CanCapture       = 141,
        TimeAndAttendance_Employees_CanEdit           = 144,
        Mobile_SprayAssistant_CanAccess               = 156,
        Mobile_Scouting_CanAccess                     = 157,
        Mobile_FieldWork_CanAccess                    = 158,
        Mobile_FieldIrrigation_CanAccess               = 159,
        Mobile_FruitDetection_CanAccess               = 160,
        Mobile_Kiosk_CanManage                        = 161,
        /// <summary>
        /// Every value is set explicitly, so a new role needs its own unused number rather than
        /// taking one from its position after this member.
        /// </summary>
        Mobile_PumpHouseFertigation_CanAccess         = 162
    }
}

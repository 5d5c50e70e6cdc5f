/*
 * Shapes an irrigation snapshot: server time, a flag saying whether control is allowed, and each
 * program's status, steps, timing, flow figures, open valves, pumps and fertilizer injectors, plus
 * a command result type with an ok flag and a message. Every list starts empty rather than null,
 * so an empty program or valve set can be iterated without checks.
 */
using System;
using System.Collections.Generic;
namespace ZENVIRIX.MAUIMobile.Models
{
    public class IrrigationOverview
    {
        public DateTime ServerTimeUtc { get; set; }
        public bool CanControl { get; set; }
        public List<IrrigationProgram> Programs { get; set; } = new();
    }
    public class IrrigationProgram
    {
        public long ProgramID { get; set; }
        public string Name { get; set; } = "";
        public string StationName { get; set; } = "";
        public string StatusCode { get; set; } = "";
        public string Status { get; set; } = "";
        public bool IsRunning { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Start time, runtime percentage, current step, progress and remaining minutes are all
        /// nullable, so any of them can be absent.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public decimal? RuntimePercentage { get; set; }
        public int? CurrentStep { get; set; }
        public int StepCount { get; set; }
        public int? Progress { get; set; }
        public int? RemainingMinutes { get; set; }
        public bool HasFlowError { get; set; }
        /// <summary>
        /// Expected and actual flow rates are nullable here, unlike the non-null flows on
        /// IrrigationValve.
        /// </summary>
        public decimal? ExpectedFlowRate { get; set; }
        public decimal? ActualFlowRate { get; set; }
        public int ValveCount { get; set; }
        public List<IrrigationValve> OpenValves { get; set; } = new();
        public List<IrrigationPump> Pumps { get; set; } = new();
        public List<IrrigationFert> Fertilizers { get; set; } = new();
    }
    public class IrrigationValve
    {
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        public bool HasFault { get; set; }
        public decimal ExpectedFlow { get; set; }
        public decimal MeasuredFlow { get; set; }
    }
    public class IrrigationPump
    {
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        public bool IsRunning { get; set; }
        public bool HasFault { get; set; }
        public List<string> Readings { get; set; } = new();
    }
    public class IrrigationFert
    {
        public string Name { get; set; } = "";
        public string Product { get; set; } = "";
        public string Status { get; set; } = "";
        public bool IsInjecting { get; set; }
        public bool HasFault { get; set; }
        /// <summary>
        /// Flow, Dose, Requested and Output are held as text rather than numbers, unlike the
        /// decimal values on FertigationChannel.
        /// </summary>
        public string Flow { get; set; }
        public string Dose { get; set; }
        public string Requested { get; set; }
        public string Output { get; set; }
    }
    public class IrrigationCommandResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
    }
}

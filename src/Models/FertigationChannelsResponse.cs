/*
 * Shapes a fertigation snapshot: the server time, a SignalR hub URL and client id, one valve
 * program and its channels, with each channel carrying up to four sensor readings. Channels starts
 * as an empty list, but ValveProgram and the four sensor properties on each channel start null, so
 * readers must check them before use.
 */
using System;
using System.Collections.Generic;

namespace ZENVIRIX.MAUIMobile.Models
{
    public class FertigationChannelsResponse
    {
        public DateTime ServerTimeUtc { get; set; }
        public string SignalRHubUrl { get; set; }
        public Guid ClientId { get; set; }
        public FertigationValveProgram ValveProgram { get; set; }
        public List<FertigationChannel> Channels { get; set; } = new();
    }
    public class FertigationValveProgram
    {
        public long ProgramID { get; set; }
        public string Name { get; set; } = "";
        public string StationName { get; set; } = "";
        public bool IsRunning { get; set; }
        public string Status { get; set; } = "";
        public int? CurrentStep { get; set; }
        public int StepCount { get; set; }
        /// <summary>
        /// Display text that marks running programs: with IsRunning true and Name "Drip A" it
        /// yields "● Drip A", otherwise just the name. It is recomputed on every read.
        /// </summary>
        public string PickerText => IsRunning ? "● " + Name : Name;
        public int ChannelCount { get; set; }
    }
    public class FertigationChannel
    {
        public long ProgramID { get; set; }
        public string Name { get; set; } = "";
        public string StationName { get; set; } = "";
        public string Status { get; set; } = "";
        public bool IsInjecting { get; set; }
        public bool HasFault { get; set; }
        public string Product { get; set; }
        /// <summary>
        /// Requested is nullable and paired with RequestedUnit, which defaults to empty text.
        /// </summary>
        public decimal? Requested { get; set; }
        public string RequestedUnit { get; set; } = "";
        public FertigationSensor DosingRate { get; set; }
        public FertigationSensor Flow { get; set; }
        public FertigationSensor EC { get; set; }
        public FertigationSensor Output { get; set; }
        public string ValveProgramName { get; set; }
        /// <summary>
        /// The EC target and its bounds are each nullable, so any of them may be absent on its own.
        /// </summary>
        public decimal? ECTarget { get; set; }
        public decimal? ECMin { get; set; }
        public decimal? ECMax { get; set; }
    }
    public class FertigationSensor
    {
        public long SensorID { get; set; }
        public int? NetworkId { get; set; }
        public int StationNo { get; set; }
        public int SensorNumber { get; set; }
        public string Description { get; set; } = "";
        /// <summary>
        /// Value and TimeStamp are nullable, so a sensor can be listed without a current reading.
        /// </summary>
        public decimal? Value { get; set; }
        public string Unit { get; set; }
        public DateTime? TimeStamp { get; set; }
        public int RawValueType { get; set; }
        public decimal? RawMin { get; set; }
        public decimal? RawMax { get; set; }
        public decimal? RawMinCalibration { get; set; }
        public bool EnableAutoZero { get; set; }
        public decimal? ScaleMin { get; set; }
        public decimal? ScaleMax { get; set; }
        public bool HasScaleCurve { get; set; }
    }
}

using System;
using ZENVIRIX.MAUIMobile.Models;

namespace ZENVIRIX.MAUIMobile.Services;

// Converts a raw sensor reading into a readable, scaled value.
public static class SensorScaling
{
    // Raw value type that carries a compact-float encoding; any other value
    // means the raw reading is used as is.
    private const int CompactFloatType = 1;

    /// <summary>
    /// Sensors with a scale curve are not converted here. A sensor also needs a network id.
    /// </summary>
    public static bool CanConvert(FertigationSensor s)
    {
        if (s.HasScaleCurve)
            return false;

        return s.NetworkId.HasValue;
    }

    // Null return = an invalid/unconvertible raw -- the caller should leave
    // the value blank, not write 0.
    public static decimal? Convert(FertigationSensor s, short raw)
    {
        // A compact-float raw is its 16 bits read unsigned; any other raw is a signed reading.
        decimal value = s.RawValueType == CompactFloatType
            ? (decimal)DecodeCompactFloat((ushort)raw)
            : raw;

        // If any bound is missing, the decoded value is returned unscaled.
        if (s.RawMin is not { } rawMin || s.RawMax is not { } rawMax
            || s.ScaleMin is not { } scaleMin || s.ScaleMax is not { } scaleMax)
            return value;

        bool useAutoZero = s.EnableAutoZero && s.RawMinCalibration.HasValue;
        // With auto-zero on, the calibrated zero point replaces RawMin as the lower raw bound.
        decimal actualRawMin = useAutoZero ? s.RawMinCalibration!.Value : rawMin;

        return Scale(value, actualRawMin, rawMax, scaleMin, scaleMax);
    }

    private static decimal Scale(decimal value, decimal min, decimal max, decimal minScale, decimal maxScale)
    {
        decimal range = max - min;
        if (range == 0)
        {
            if (max == 0 || maxScale == 0)
                return 0;
            return minScale + (value - min) / max * maxScale;
        }
        // This is a linear map. For example, raw 0..4000 mapped to 0..100 turns 1000 into 25.
        return minScale + (value - min) / range * (maxScale - minScale);
    }

    public static double DecodeCompactFloat(ushort encoded)
    {
        if (encoded == 0)
            return 0;
        // The top 4 bits hold the exponent and the low 12 bits the mantissa, giving mantissa ×
        // 10^(exp-2). For example, 0x3123 gives 291 × 10 = 2910.
        int exp = (encoded >> 12) & 0x0F;
        int mantissa = encoded & 0x0FFF;
        return mantissa * Math.Pow(10, exp - 2);
    }
}

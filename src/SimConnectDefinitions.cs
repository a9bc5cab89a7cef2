/*
 * Defines the IDs and the receiving layouts for two SimConnect data definitions: one for
 * telemetry, sampled repeatedly, and one for aircraft details. SimConnect copies a definition's
 * values into the struct byte for byte, in the order the variables were added to the definition.
 * So the field order, types and sizes here must match that order exactly. A field that is added,
 * removed or moved shifts every value after it into the wrong field.
 */
using System.Runtime.InteropServices;

namespace MsfsTelemetry
{
    /// <summary>
    /// These are the numbers given to SimConnect as data definition IDs. REQUEST uses the same
    /// numbers for request IDs, which SimConnect keeps in a separate space.
    /// </summary>
    internal enum DEFINITION
    {
        Telemetry = 0,
        Aircraft = 1,
    }

    internal enum REQUEST
    {
        Telemetry = 0,
        Aircraft = 1,
    }

    /// <summary>
    /// Pack = 1 leaves no padding. Every field is an 8-byte double, so a field's byte offset is 8
    /// times its position: Latitude at 0, Longitude at 8, AltitudeFt at 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TelemetryData
    {
        public double Latitude;
        public double Longitude;
        public double AltitudeFt;
        public double IndAltFt;
        public double AglFt;
        public double PitchDeg;
        public double BankDeg;
        public double HdgTrue;
        public double HdgMag;
        public double IasKt;
        public double TasKt;
        public double GsKt;
        public double VsFpm;
        public double GForce;
        /// <summary>
        /// Flags such as OnGround and ParkBrake also arrive as doubles, 0 or 1, because every field
        /// here is a double.
        /// </summary>
        public double OnGround;
        public double GearPct;
        public double FlapsPct;
        public double SpoilersPct;
        public double ParkBrake;
        public double Eng1Rpm;
        public double Throttle1Pct;
        public double Eng1Combustion;
        public double Eng1FuelFlowGph;
        public double Eng2FuelFlowGph;
        public double Eng3FuelFlowGph;
        public double Eng4FuelFlowGph;
        public double FuelGal;
        public double FuelLb;
        public double WeightLb;
        public double WindKt;
        public double WindDir;
        public double OatC;
        public double PressInhg;
        public double TdVsFpm;
        public double TdLat;
        public double TdLon;
        public double TdPitch;
        public double TdBank;
        public double TdHdgMag;
        public double TdHdgTrue;
        public double CameraState;
        // Sim date/time
        public double SimAbsTimeS;
        public double SimZuluS;
        public double SimLocalS;
        public double SimTzOffsetS;
        public double SimZuluYear;
        public double SimZuluMonth;
        public double SimZuluDay;
        public double SimSunriseS;
        public double SimSunsetS;
        public double SimTimeOfDay;
        public double SimRate;

        /// <summary>
        /// There is one field per index from 0 to 15. Adding or removing one moves every field
        /// after it, starting with WheelRpmLeft.
        /// </summary>
        public double GearOnGnd0;
        public double GearOnGnd1;
        public double GearOnGnd2;
        public double GearOnGnd3;
        public double GearOnGnd4;
        public double GearOnGnd5;
        public double GearOnGnd6;
        public double GearOnGnd7;
        public double GearOnGnd8;
        public double GearOnGnd9;
        public double GearOnGnd10;
        public double GearOnGnd11;
        public double GearOnGnd12;
        public double GearOnGnd13;
        public double GearOnGnd14;
        public double GearOnGnd15;
        public double WheelRpmLeft;
        public double WheelRpmRight;
        public double WheelRpmCenter;
        public double KohlsmanInHg;
        public double StallWarn;
        public double OverspeedWarn;
        public double ApMaster;
        public double ElevPos;
        public double AilPos;
        public double RudPos;
        public double SurfaceType;
        public double SurfaceCond;
        public double WindXKt;
        public double WindYKt;
        public double WindZKt;
    }

    /// <summary>
    /// Each string is a fixed block of 256 characters, marshalled with the default ANSI charset, so
    /// it takes 256 bytes. The text ends at the first zero byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AircraftInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AtcModel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AtcType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AtcId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Category;
        /// <summary>
        /// The doubles start right after the five strings above, at byte 1280 (5 × 256). Pack = 1
        /// means no gap is inserted there.
        /// </summary>
        public double FuelCapacityGal;
        public double FuelQuantityGal;
        public double EmptyWeightLb;
        public double MaxGrossWeightLb;
        public double TotalWeightLb;
        /// <summary>
        /// Counts and types arrive as doubles too, so code that reads them converts them to whole
        /// numbers.
        /// </summary>
        public double NumEngines;
        public double EngineType;
        public double WingSpanFt;
        public double IsTailDragger;
        public double GearRetractable;
        public double GearWheels;
        public double GearSkis;
        public double GearFloats;
        public double GearSkids;
        /// <summary>
        /// Two more strings follow the doubles. Their place at the end must match the place they
        /// take in the definition.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AtcAirline;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AtcFlightNumber;
    }
}

namespace MsfsTelemetry;

/// <summary>Live numbers shared between the telemetry loop and the tray UI.</summary>
internal sealed class EngineStatus
{
    public volatile bool SimConnected;
    public volatile bool Recording;
    public long Samples;
    public double AltitudeFt, AglFt, IasKt, VsFpm, HdgMag, FuelGal, FuelCapacityGal;
    public volatile bool OnGround;
    public volatile bool AuthFailed;
    public volatile int UploadPending;    // unacked delivery batches
    public long UploadBatches;            // batches acked by the server
    public long UploadRecords;
    public volatile string SessionId = "";
    public volatile string AircraftTitle = "";

    public volatile string CameraDescription = "not connected";

    public volatile string UploadState = "idle";   // idle | waiting | uploading | failed
}

/*
 * Holds one session-wide update: indices, session type and phase, clock times, focused car,
 * camera, HUD page and replay state.
 */
namespace Talredex.Telemetry.Acc;

public sealed record RealtimeUpdateInfo {
    public int EventIndex;
    public int SessionIndex;
    public int SessionType;
    public int Phase;
    public float SessionTime;
    public float SessionEndTime;
    public int FocusedCarIndex;
    public string ActiveCameraSet = "";
    public string ActiveCamera = "";
    public string CurrentHudPage = "";
    public bool IsReplayPlaying;
}

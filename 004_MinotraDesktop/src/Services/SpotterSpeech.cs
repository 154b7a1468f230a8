// Table of named radio phrases: the spotter's lines, and the confirmations the speech gate knows.
namespace Minotra.Desktop.Services;

/// <summary>The spotter's phrases. Each is distinct; the ones that clear a side start with "Clear".</summary>
public static class SpotterSpeech
{
    public const string PSideLeftRoom = "Car left.";
    public const string PSideRightRoom = "Car right.";
    public const string SideOverlapBoth = "Three wide, cars both sides.";
    public const string PCarLocation = "Still there.";
    public const string POverlapLeftGone = "Clear left.";
    public const string POverlapRightGone = "Clear right.";
    public const string POverlapBothGone = "Clear all round.";
    /// <summary>The car that was on the right is gone and one is on the left.</summary>
    public const string POverlapRight = "Car left now, right is clear.";
    /// <summary>The car that was on the left is gone and one is on the right.</summary>
    public const string POverlapLeft = "Car right now, left is clear.";
    public const string PCarLeft = "Car on your left!";
    public const string PCarRight = "Car on your right!";
    public const string PDAlarm = "Danger ahead, slow down!";
    public const string PDAlarmCancel = "Danger passed.";
    public const string StandbyUrgent = "Stand by.";
    public const string PGreenStart = "Green, green, green!";
    public const string PHotLap = "Car on a hot lap behind, let him through.";
    public const string POnePLeaderResume = "The leader is back up to speed.";
    public const string PPersonalBest = "Personal best!";
}

/// <summary>Confirmation: one lap to go.</summary>
public static class ConfirmOneLapToGo { public const string Whole = "One lap to go."; }
/// <summary>Confirmation: last lap.</summary>
public static class ConfirmLastLap { public const string Whole = "Last lap."; }
/// <summary>Confirmation: the race is over.</summary>
public static class ConfirmFinalStandings { public const string Whole = "That's the flag. Final standings coming up."; }
/// <summary>Confirmation: the warm-up allowance is used.</summary>
public static class ConfirmWarmupLimit { public const string Whole = "That's the warm-up lap limit."; }
/// <summary>Confirmation: the stop is done.</summary>
public static class ConfirmPitStop { public const string Whole = "Pit stop complete."; }
/// <summary>Confirmation: the car setup is stored.</summary>
public static class ConfirmCarSaved { public const string Whole = "Car setup saved."; }
/// <summary>Confirmation: the track is busy.</summary>
public static class ConfirmManySat { public const string Whole = "Busy track, lots of cars around."; }
/// <summary>Confirmation: track temperature is high.</summary>
public static class ConfirmTrackHot { public const string Whole = "Track is hot."; }
/// <summary>Confirmation: track temperature is low.</summary>
public static class ConfirmTrackCold { public const string Whole = "Track is cold."; }
/// <summary>Confirmation: torque map up.</summary>
public static class ConfirmTorqueUp { public const string Whole = "Torque map up."; }
/// <summary>Confirmation: torque map down.</summary>
public static class ConfirmTorqueDown { public const string Whole = "Torque map down."; }
/// <summary>Confirmation: half race distance.</summary>
public static class ConfirmAsOpponent50 { public const string Whole = "Half race distance."; }
/// <summary>Confirmation: stability control up.</summary>
public static class ConfirmStabilityUp { public const string Whole = "Stability control up."; }
/// <summary>Confirmation: stability control down.</summary>
public static class ConfirmStabilityDown { public const string Whole = "Stability control down."; }
/// <summary>Confirmation: engine braking up.</summary>
public static class ConfirmEbrakeUp { public const string Whole = "Engine braking up."; }
/// <summary>Confirmation: engine braking down.</summary>
public static class ConfirmEbrakeDown { public const string Whole = "Engine braking down."; }
/// <summary>Confirmation: drive unit up.</summary>
public static class ConfirmDruUp { public const string Whole = "Drive unit up."; }
/// <summary>Confirmation: drive unit down.</summary>
public static class ConfirmDruDown { public const string Whole = "Drive unit down."; }
/// <summary>Confirmation: traction control on.</summary>
public static class ConfirmTcOn { public const string Whole = "Traction control on."; }
/// <summary>Confirmation: traction control off.</summary>
public static class ConfirmTcOff { public const string Whole = "Traction control off."; }
/// <summary>Confirmation: ABS on.</summary>
public static class ConfirmAbsOn { public const string Whole = "ABS on."; }
/// <summary>Confirmation: ABS off.</summary>
public static class ConfirmAbsOff { public const string Whole = "ABS off."; }
/// <summary>Confirmation: the pit box is on the left.</summary>
public static class ConfirmInPitLeft { public const string Whole = "Your box is on the left."; }
/// <summary>Confirmation: the pit box is on the right.</summary>
public static class ConfirmInPitRight { public const string Whole = "Your box is on the right."; }
/// <summary>Confirmation: the pit box is the next one.</summary>
public static class ConfirmInPitNext { public const string Whole = "Your box is the next one."; }
/// <summary>Confirmation: blue flag.</summary>
public static class ConfirmBlueFlag { public const string Whole = "Blue flag, let them by."; }

/// <summary>Confirmation of a power pack change, one fragment per setting.</summary>
public static class ConfirmPackChange
{
    public const string FragDefault = "Pack back to default.";
    public const string FragFuelCliff = "Pack to fuel save, we're near the fuel cliff.";
}

/// <summary>Confirmation of a brake bias change, one fragment per direction.</summary>
public static class ConfirmBrakeBias
{
    public const string FragForwardStandby = "Brake bias forward, stand by.";
    public const string FragRearStandby = "Brake bias rearward, stand by.";
}

/*
 * Handles laser-control commands sent from a mobile remote. Each request id selects a branch that
 * validates the value, updates a main-window text box, field or persisted preference, and returns
 * a success or failure result with a localized message. Numbers from the remote are parsed
 * culture-invariantly and written back to text boxes in the current culture. Any exception thrown
 * inside a branch becomes a failure result carrying the exception message.
 */
using System;
using Mitania.LiveCanvas;

namespace Mitania;

public partial class MainWindow
{
    private LiveCanvasApiResult ExecuteMobileRemoteLaserControlCommand(LiveCanvasCommandRequest request)
    {
        try
        {
            switch (request.Id)
            {
                case "remote.laser.frame-guide":
                    // A null value or anything other than "true" (any letter case) means switch
                    // off, so an off request is never blocked by the CO2 check.
                    var enabled = string.Equals(request.Value, "true", StringComparison.OrdinalIgnoreCase);
                    if (enabled && IsCurrentMachineCo2)
                        return MobileRemoteFailure("Laser frame fermo disabilitato sui profili CO2.");
                    // The task is not awaited, so the reply reports only that the request was
                    // made, and faults in the task are not caught by this try block.
                    _ = SetMainFrameGuideLaserAsync(enabled);
                    return MobileRemoteSuccess(enabled ? "Accensione Laser frame richiesta." : "Spegnimento Laser frame richiesto.");

                case "remote.laser.frame-power":
                    if (!TryParseMobileRemoteNumber(request.Value, out var framePower) ||
                        framePower < 0.1 ||
                        framePower > 2d)
                    {
                        return MobileRemoteFailure(
                            Loc.F(
                                "Dynamic.134",
                                $"Potenza Laser frame ammessa: {Fmt(0.1)}–{Fmt(2d)}%."));
                    }

                    // The text box is written first because the normalized percentage on the next
                    // line is read back from it, and that read-back value is what gets persisted.
                    MainJobFrameGuideLaserPowerTextBox.Text =
                        framePower.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                    var normalizedFramePower = GetMainFrameGuideLaserPowerPercent(true);
                    PersistMainFrameGuideLaserPowerPercent(normalizedFramePower);
                    // Re-sends the on command only while the guide is active, so the new power
                    // takes effect at once without switching the laser on.
                    if (_mainFrameGuideLaserActive)
                        _ = SetMainFrameGuideLaserAsync(true);
                    return MobileRemoteSuccess("Potenza Laser frame aggiornata.");

                case "remote.laser.jog-step":
                    // Both bounds are inclusive: "0,1" is accepted, while "0,05" parses to 0.05
                    // and is rejected.
                    if (!TryParseMobileRemoteNumber(request.Value, out var step) || step is < 0.1 or > 1000)
                        return MobileRemoteFailure("Il passo deve essere compreso tra 0,1 e 1000 mm.");
                    MainJobJogStepTextBox.Text =
                        step.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                    return MobileRemoteSuccess("Passo jog aggiornato.");

                case "remote.laser.jog-speed":
                    if (!TryParseMobileRemoteNumber(request.Value, out var speedDisplay))
                        return MobileRemoteFailure("Velocità jog non valida.");
                    // The range check applies to the converted speed, but the text box keeps the
                    // value in the current display unit.
                    var speedMms =
                        LaserSpeedUnits.FromDisplayUnit(speedDisplay, CurrentSpeedUnitMode);
                    if (!double.IsFinite(speedMms) || speedMms <= 0 || speedMms > 100000.0)
                        return MobileRemoteFailure("Velocità jog fuori intervallo.");
                    MainJobJogSpeedTextBox.Text =
                        speedDisplay.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                    return MobileRemoteSuccess("Velocità jog aggiornata.");

                case "remote.laser.start-mode":
                    if (!Enum.TryParse(request.Value, true, out LaserJobStartMode startMode))
                        return MobileRemoteFailure("Posizione lavoro non valida.");
                    _laserJobStartMode = startMode;
                    _uiPreferences.JobStartMode = startMode;
                    PersistLaserJobOriginPreferences();
                    // Changing the start mode clears the frame-executed flag, so any earlier frame
                    // run no longer counts for the new origin.
                    _mainLaserFrameExecuted = false;
                    UpdateMainJobOriginUi();
                    RefreshMainLaserJobPanel();
                    return MobileRemoteSuccess("Posizione lavoro: " + GetLaserJobStartModeDisplayName(startMode) + ".");

                case "remote.laser.anchor":
                    // The anchor is rejected in absolute-coordinates mode, before the value is
                    // parsed.
                    if (_laserJobStartMode == MainWindow.LaserJobStartMode.AbsoluteCoordinates)
                        return MobileRemoteFailure("Il punto iniziale non serve con coordinate assolute.");
                    if (!Enum.TryParse(request.Value, true, out LaserJobStartAnchor anchor))
                        return MobileRemoteFailure("Punto iniziale non valido.");
                    _laserJobStartAnchor = anchor;
                    _uiPreferences.JobStartAnchor = anchor;
                    PersistLaserJobOriginPreferences();
                    _mainLaserFrameExecuted = false;
                    UpdateMainJobOriginUi();
                    RefreshMainLaserJobPanel();
                    return MobileRemoteSuccess("Punto iniziale: " + GetLaserJobStartAnchorDisplayName(anchor) + ".");

                case "remote.laser.pause":
                    var workspace = ActiveMultiLaserWorkspace;
                    var snapshot = workspace?.Job;
                    // A running workspace job or a running main job is enough to allow the pause
                    // or resume.
                    if (snapshot?.Running != true && !_mainLaserJobRunning)
                        return MobileRemoteFailure("Nessuna lavorazione da mettere in pausa.");
                    MainJobPauseButton_Click(this, new System.Windows.RoutedEventArgs());
                    // The message is chosen after the click handler runs: if pause is now
                    // requested the reply is "Pausa richiesta.", otherwise "Ripresa richiesta.".
                    return MobileRemoteSuccess(
                        (snapshot?.Running == true ? snapshot.PauseRequested : _mainLaserPauseRequested)
                        ? "Pausa richiesta."
                        : "Ripresa richiesta.");

                default:
                    return MobileRemoteFailure("Comando laser sconosciuto.");
            }
        }
        catch (Exception ex)
        {
            return MobileRemoteFailure("Comando laser non eseguito: " + ex.Message);
        }
    }

    /// <summary>
    /// Trims the value and replaces every comma with a dot, so " 1,5 " becomes 1.5. "1.000,5"
    /// becomes "1.000.5" and fails to parse. Null becomes an empty string and fails, and NaN or
    /// infinity are rejected after parsing.
    /// </summary>
    private static bool TryParseMobileRemoteNumber(string? value, out double number) =>
        double.TryParse(
            (value ?? string.Empty).Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out number) && double.IsFinite(number);

    /// <summary>
    /// Every reply message is passed through Loc.T before it is returned.
    /// </summary>
    private static LiveCanvasApiResult MobileRemoteSuccess(string message) =>
        new() { Ok = true, Message = Loc.T(message) };

    private static LiveCanvasApiResult MobileRemoteFailure(string message) =>
        new() { Ok = false, Message = Loc.T(message) };
}

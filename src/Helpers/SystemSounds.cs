/*
 * Names the standard system sound files and pairs each with a French display label. The constants
 * hold bare file names with no folder. All lists every constant exactly once, in declaration
 * order, as (Fichier, Nom) tuples, so code needing every sound can loop over it instead of naming
 * each constant.
 */
namespace KayakAudioguide.Helpers;

/// <summary>
/// Constantes et helpers pour les SYSTEM_SOUNDS standardisés.
/// </summary>
public static class SystemSounds
{
    /// <summary>
    /// Init, Announcement, PowerOn, PowerOff and SosKo are not in
    /// AudioguideUploader.SystemMp3FileNames. When they sit in an MP3 folder they go to
    /// /audioguide/mp3/. Only files under audio/system/ reach /audioguide/system/ whatever their
    /// name.
    /// </summary>
    public const string Init = "init.mp3";
    public const string GpsSignal = "gps_signal.mp3";
    public const string GpsOk = "gps_ok.mp3";
    public const string BatteryFaible = "battery_low.mp3";
    public const string Announcement = "announcement_chime.mp3";
    public const string PowerOn = "power_on.mp3";
    public const string PowerOff = "power_off.mp3";
    public const string SosStart = "sos_connect.mp3";
    public const string SosSent = "sos_ok.mp3";

    public const string SosIndisponible = "sos_unavailable.mp3";
    public const string SosDisponible = "sos_available.mp3";
    public const string Battery100 = "battery_100.mp3";
    public const string Battery90 = "battery_90.mp3";
    public const string Battery80 = "battery_80.mp3";
    public const string Battery70 = "battery_70.mp3";
    public const string Battery60 = "battery_60.mp3";
    public const string Battery50 = "battery_50.mp3";
    public const string Battery40 = "battery_40.mp3";
    public const string Battery30 = "battery_30.mp3";
    public const string Battery20 = "battery_20.mp3";
    public const string Battery10 = "battery_10.mp3";
    public const string Battery5 = "battery_5.mp3";
    public const string SosKo = "sos_ko.mp3";

    /// <summary>
    /// A new constant needs its tuple here as well, or loops over All will miss it.
    /// </summary>
    public static readonly (string Fichier, string Nom)[] All =
    {
        (Init, "SYSTEM - Initialisation en cours"),
        (GpsSignal, "SYSTEM - Recherche de signal GPS"),
        (GpsOk, "SYSTEM - Signal GPS trouvé"),
        (BatteryFaible, "SYSTEM - Batterie faible"),
        (Announcement, "SYSTEM - Son d'annonce"),
        (PowerOn, "SYSTEM - Mise en route"),
        (PowerOff, "SYSTEM - Mise en veille"),
        (SosStart, "SYSTEM - SOS déclenché"),
        (SosSent, "SYSTEM - SOS transmis"),
        (SosIndisponible, "SYSTEM - SOS indisponible"),
        (SosDisponible, "SYSTEM - SOS disponible"),
        (Battery100, "SYSTEM - Batterie à 100%"),
        (Battery90, "SYSTEM - Batterie à 90%"),
        (Battery80, "SYSTEM - Batterie à 80%"),
        (Battery70, "SYSTEM - Batterie à 70%"),
        (Battery60, "SYSTEM - Batterie à 60%"),
        (Battery50, "SYSTEM - Batterie à 50%"),
        (Battery40, "SYSTEM - Batterie à 40%"),
        (Battery30, "SYSTEM - Batterie à 30%"),
        (Battery20, "SYSTEM - Batterie à 20%"),
        (Battery10, "SYSTEM - Batterie à 10%"),
        (Battery5, "SYSTEM - Batterie à 5%"),
        (SosKo, "SYSTEM - SOS KO")
    };
}

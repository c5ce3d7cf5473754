/*
 * Builds per-device MQTT topics from an IMEI, so " 123 " gives audioguide/device/123/cmd.
 */
using System;

namespace KayakAudioguide.Services;

public static class OtaMqttTopics
{
    public static string CommandTopic(string imei)
    {
        return $"audioguide/device/{NormalizeImei(imei)}/cmd";
    }

    public static string OtaStatusTopic(string imei)
    {
        return $"audioguide/device/{NormalizeImei(imei)}/ota/status";
    }

    private static string NormalizeImei(string imei)
    {
        // Null or blank IMEIs throw; otherwise only surrounding whitespace is removed.
        if (string.IsNullOrWhiteSpace(imei))
            throw new ArgumentException("IMEI obligatoire.", nameof(imei));

        return imei.Trim();
    }
}

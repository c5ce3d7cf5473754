/*
 * Serializes an OTA update command for one module as JSON using JsonOptions.Pretty. The payload
 * copies the firmware's code, version, URL, hash and mandatory flag, plus the assignment's IMEI,
 * id and request time.
 */
using System;
using KayakAudioguide.Helpers;
using KayakAudioguide.Models;
using System.Text.Json;

namespace KayakAudioguide.Services;

public static class OtaPayloadFactory
{
    public static string CreateOtaUpdateCommand(FirmwareVersionModel firmware, ModuleFirmwareAssignmentModel assignment)
    {
        ArgumentNullException.ThrowIfNull(firmware);
        ArgumentNullException.ThrowIfNull(assignment);

        var payload = new OtaUpdateCommandPayload
        {
            DeviceId = assignment.Imei,
            FirmwareCode = firmware.FirmwareCode,
            Version = firmware.Version,
            BinUrl = firmware.BinUrl,
            Sha256 = firmware.Sha256,
            Mandatory = firmware.IsMandatory,
            AssignmentId = assignment.Id,
            RequestedAtUtc = EnsureUtc(assignment.RequestedAtUtc)
        };

        return JsonSerializer.Serialize(payload, JsonOptions.Pretty);
    }

    /// <summary>
    /// Unspecified times are relabelled as UTC without shifting, so an Unspecified 10:00 stays
    /// 10:00 UTC. Local times are converted to UTC.
    /// </summary>
    private static DateTime EnsureUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            _ => value.ToUniversalTime()
        };
    }
}

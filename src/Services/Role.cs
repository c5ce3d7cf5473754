/*
 * Names two access levels; Client is 0, so it is the default value.
 */
namespace KayakAudioguide.Services;

public enum Role
{
    Client,
    Admin
}

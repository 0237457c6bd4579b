/*
 * Names three voice roles, each pinned to a fixed number.
 */
namespace TorviRa;

public enum VoiceRole
{
    Crew = 0,
    Captain = 1,
    Atc = 2,
}

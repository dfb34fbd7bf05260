/*
 * Receiver packet records for connection changes, sender volume in decibels, pairing requests and
 * engine log lines.
 */
namespace PotatoMusic.App.Services;

public sealed record ConnectionPacket(bool Connected, string Name, string DeviceId) : ReceiverPacket;
public sealed record VolumePacket(float Db) : ReceiverPacket;
public sealed record PairingPacket(string Name, string DeviceId, string Fingerprint) : ReceiverPacket;
public sealed record LogPacket(int Level, string Message) : ReceiverPacket;

/*
 * Lists Bluetooth audio modes; the trailing names alias ClassicHfp and LeAudio.
 */
namespace ValdeNo.Core.Devices;

public enum BluetoothAudioMode
{
    NotApplicable,
    Unknown,
    ClassicHfp,
    LeAudio,
    ClassicHandsFree = ClassicHfp,
    HandsFree = ClassicHfp,
    LowEnergy = LeAudio,
    LowEnergyAudio = LeAudio
}

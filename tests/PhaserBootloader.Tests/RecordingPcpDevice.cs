using System.Reflection;
using CANDeviceLibrary.Interfaces;
using static CANDeviceLibrary.Phaser_Types;

namespace PhaserBootloader.Tests;

/// <summary>
/// Test double for the module under PhaserBootloader (an IPCPDevice made by DispatchProxy):
/// records the memory transfer address and what is programmed there, answers every program command
/// with success, and fails ProgramBlocks for the data FailBlocks picks. Properties hold what is set;
/// any other call throws.
/// </summary>
public class RecordingPcpDevice : DispatchProxy
{
    public List<(ext Extension, int Address, byte[] Data)> Writes { get; } = new();
    public List<(ext Extension, int Size)> Clears { get; } = new();
    public List<ext> Resets { get; } = new();
    public Func<byte[], bool> FailBlocks { get; set; } = _ => false;

    private readonly Dictionary<string, object> _properties = new()
    {
        ["Timeout"] = 2000, ["DeviceIndex"] = 0u, ["DeviceCount"] = 1, ["DeviceInfo"] = new List<PCPDeviceInfo> { new() }
    };
    private (ext Extension, int Address) _mta;

    public static (IPCPDevice Device, RecordingPcpDevice Record) Create()
    {
        var device = Create<IPCPDevice, RecordingPcpDevice>();
        return (device, (RecordingPcpDevice)(object)device);
    }

    protected override object Invoke(MethodInfo method, object[] args)
    {
        switch (method.Name)
        {
            case var name when name.StartsWith("set_"):
                _properties[name[4..]] = args[0];
                return null;
            case var name when name.StartsWith("get_"):
                return _properties.GetValueOrDefault(name[4..]);
            case nameof(IPCPDevice.SetMTA):
                _mta = ((ext)args[0], (int)args[1]);
                return Task.FromResult(true);
            case nameof(IPCPDevice.ProgramStart):
            case nameof(IPCPDevice.ProgramBoot):
                return Task.FromResult(true);
            case nameof(IPCPDevice.ProgramClear):
                Clears.Add(((ext)args[0], (int)args[1]));
                return Task.FromResult(true);
            case nameof(IPCPDevice.Program):
                Writes.Add((_mta.Extension, _mta.Address, (byte[])args[0]));
                return Task.FromResult(true);
            case nameof(IPCPDevice.ProgramReset):
                Resets.Add((ext)args[0]);
                return Task.FromResult(true);
            case nameof(IPCPDevice.TransferSize):
                return Task.FromResult((8 << 16) | 8);
            case nameof(IPCPDevice.ProgramBlocks):
                Writes.Add((_mta.Extension, _mta.Address, (byte[])args[0]));
                return Task.FromResult(!FailBlocks((byte[])args[0]));
            default:
                throw new NotImplementedException(method.Name);
        }
    }
}

// Stand-in for the PLX module (see PlxPeripheral.cs): the PCP side, held by PcpModule.
namespace PlxDevice;

public partial class PlxPeripheral
{
    /// <summary>
    /// The PCP side: the module's processors and memory.
    /// </summary>
    public PcpModule Module { get; private set; }

    partial void CreateModule(string serial)
    {
        Module = new PcpModule(int.Parse(serial));
    }

    partial void HandlePcp(byte[] write, List<byte[]> replies)
    {
        replies.AddRange(Module.Handle(write));
    }
}

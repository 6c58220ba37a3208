/*
 * Tests DrasaRio calls that need no device. Each test builds its input in memory, makes one call,
 * and checks the result either against fixed values or by making the inverse call and getting the
 * input back.
 */
using System.Text;
using DrasaRio.Models;
using DrasaRio.Services;
using Xunit;

namespace DrasaRio.Tests;

// DrasaRio's calls with no app caller that need no device: the quick-features mock, seed to key,
// a ZEUS line read back from its bytes, the bit fields of a CAN id.
public class LibraryCallTests
{
    [Fact]
    public async Task MockQuickFeatures_ScanFindsTheMockDeviceAndListsItsItems()
    {
        var quickFeatures = new MockQuickFeatures();

        Assert.Equal("GM TPMS_MOCK", (await quickFeatures.ScanForDevice(_ => true)).Name);
        // Both predicates accept everything. With that, the mock yields one device named GM
        // TPMS_MOCK and six items.
        Assert.Equal(6, (await quickFeatures.GetItemsAsync(_ => true)).Count());
    }

    [Fact]
    public void SecurityCryptography_TheKeyForASeedDecryptsBackToTheSeed()
    {
        // The secret is 16 ASCII characters and the seed is 16 bytes, written as 32 hex digits.
        byte[] secret = Encoding.ASCII.GetBytes("example16byteKey");
        byte[] seed = Convert.FromHexString("0123456789ABCDEF0F1E2D3C4B5A6978");

        byte[] key = SecurityCryptography.Encrypt(secret, seed);

        Assert.NotEqual(seed, key);
        Assert.Equal(seed, SecurityCryptography.Decrypt(secret, key));
    }

    [Fact]
    public void ZeusMessage_BuiltFromTheBytesOfALine_ReadsTheLineBack()
    {
        var line = ZeusMessage.Parse("GCG3, ");

        var back = new ZeusMessage(new ValueMessage() { Data = line.Data });

        Assert.Equal((ZeusMessage.Identifiers.GaugeCalibration, ZeusMessage.Commands.Get, ZeusMessage.GaugeIndexes.Temperature), (back.Identifier, back.Command, back.GaugeIndex));
    }

    [Fact]
    public void BitFields_OfAPritatiaCanId_ReadBackItsFields()
    {
        // Every field gets a distinct nonzero value, so a field read back from the wrong bits
        // fails the equality below.
        var id = new PritatiaVehicle.PritatiaCANID() { Command = 1, TargetId = 7, TargetSerial = 96, SourceId = 2, SourceSerial = 501 };

        var back = BitFieldExtentions.CreateBitField<PritatiaVehicle.PritatiaCANID>(id.ToUInt32());

        Assert.Equal(id, back);
        Assert.Equal(Convert.ToString(id.ToUInt32(), 2).PadLeft(32, '0'), id.ToBinaryString());
    }
}

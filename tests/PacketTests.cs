/*
 * Checks the rules that need no hardware: how DutySetting packs duties into a 64-byte packet and
 * converts PWM values, how Status decodes a 64-byte reply, and the ID limit of iMCs04Device.
 */
using System;
using obriLor.iMCs04.Packet;
using Xunit;

namespace obriLor.iMCs04.Tests
{
  /// <summary>
  /// 装置なしで確かめられるパケットとIDの規則のテスト
  /// </summary>
  public class PacketTests
  {
    [Fact]
    public void DutySettingPacksAllNamesOfEachChannel()
    {
      var d = new DutySetting { OutputValue_CH0 = 0x0102, OutputValue_CH1 = 0x0304, OutputValue_CH2 = 0x0506, OutputValue_CH3 = 0x0708 };
      byte[] packet = d.ToByteArray();
      Assert.Equal(64, packet.Length);
      // Each channel takes two little-endian bytes, in channel order, so 0x0102 becomes 2, 1.
      Assert.Equal(new byte[] { 2, 1, 4, 3, 6, 5, 8, 7 }, packet[..8]);

      d.OutputPWM_CH0 = 1;
      d.OutputPWM_CH1 = 2;
      d.OutputPWM_CH2 = 3;
      d.OutputPWM_CH3 = 65.534;
      // One PWM unit is 500 counts, so 3 gives 1500 and 65.534 gives 32767, and reading back
      // returns the value set.
      Assert.Equal(new ushort[] { 500, 1000, 1500, 32767 }, new[] { d.CN101, d.CN102, d.CN103, d.CN104 });
      Assert.Equal(new[] { 1.0, 2.0, 3.0, 65.534 }, new[] { d.OutputPWM_CH0, d.OutputPWM_CH1, d.OutputPWM_CH2, d.OutputPWM_CH3 });
    }

    [Theory]
    [InlineData(0)]
    [InlineData(65.535)]
    public void OutputPWMRefusesOutOfRange(double bad)
    {
      var d = new DutySetting();
      Assert.Throws<InvalidOperationException>(() => { d.OutputPWM_CH0 = bad; });
      Assert.Throws<InvalidOperationException>(() => { d.OutputPWM_CH1 = bad; });
      Assert.Throws<InvalidOperationException>(() => { d.OutputPWM_CH2 = bad; });
      Assert.Throws<InvalidOperationException>(() => { d.OutputPWM_CH3 = bad; });
      // Refused values leave every duty at zero, so the first eight bytes stay empty.
      Assert.Equal(new byte[8], d.ToByteArray()[..8]);
    }

    [Fact]
    public void StatusReadsTimeMagicNoAndShiftedAD()
    {
      byte[] raw = new byte[64];
      ushort[] words = { 7, 4, 0xFFFF, 0x0020, 0x1000, 0x0400 };
      for (int i = 0; i < words.Length; i++)
      {
        BitConverter.GetBytes(words[i]).CopyTo(raw, i * 2);
      }
      Status st = Status.GetValueFromByteArray(raw);
      Assert.Equal(7, st.Time);
      Assert.Equal(4, st.MagicNo);
      // The words after Time and MagicNo come out shifted right five bits, so 0xFFFF gives 2047
      // and 0x1000 gives 128.
      Assert.Equal(new ushort[] { 2047, 1, 128, 32 }, new[] { st.CN105, st.CN106, st.CN107, st.CN108 });
      Assert.Equal(new ushort[] { 2047, 1, 128, 32 }, new[] { st.ADValue_CH0, st.ADValue_CH1, st.ADValue_CH2, st.ADValue_CH3 });

      // Only an array of exactly 64 bytes decodes, and one byte fewer or more returns null.
      Assert.Null(Status.GetValueFromByteArray(new byte[63]));
      Assert.Null(Status.GetValueFromByteArray(new byte[65]));
    }

    [Fact]
    public void DeviceRefusesIDAbove31()
    {
      Assert.Equal(31, new iMCs04Device(31).ID);
      Assert.Throws<InvalidOperationException>(() => new iMCs04Device(32));
    }
  }
}

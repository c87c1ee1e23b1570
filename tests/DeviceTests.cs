/*
 * Drives iMCs04Device and the lower UUSBD layer through the stub boards. The tests cover a full
 * open, set, read, close and reopen cycle, the refusals before opening, and the raw pipe calls.
 */
using System;
using System.IO;
using obriLor.iMCs04.Define;
using obriLor.iMCs04.Packet;
using Xunit;

namespace obriLor.iMCs04.Tests
{
  /// <summary>
  /// 代役ドライバ (stubs/uusbd.c) のボード 1 と 4 (UUSBD_STUB_IDS=1,4) を通したテスト。
  /// ボードを共有するので、一つのクラスにまとめて順に走らせます。
  /// </summary>
  public class DeviceTests
  {
    [Fact]
    public void OpensBoard4SetsDutyReadsStatusAndClosesAndReopens()
    {
      using var device = new iMCs04Device();
      device.Open(4);
      device.SetDuty(new DutySetting { CN101 = 32768, CN102 = 16384, CN103 = 0, CN104 = 65535 });
      var status = new Status();
      device.GetStatus(ref status);
      // MagicNo is expected to equal the opened board number. Each AD value is expected to be its
      // duty shifted right five bits, so 65535 >> 5 = 2047 and 16384 >> 5 = 512.
      Assert.Equal(4, status.MagicNo);
      Assert.Equal(new ushort[] { 1024, 512, 0, 2047 }, new[] { status.CN105, status.CN106, status.CN107, status.CN108 });
      Assert.Equal(ConnectionStatus.Connected, device.CheckConnection());
      Assert.True(device.ResetPipe());

      // After Close the connection must read NoConnected, and the argument-less Open must open the
      // device again.
      Assert.True(device.Close());
      Assert.Equal(ConnectionStatus.NoConnected, device.CheckConnection());
      device.Open();
      Assert.True(device.IsOpen);
    }

    [Fact]
    public void RefusesMissingBoardAndUseBeforeOpen()
    {
      var device = new iMCs04Device();
      var status = new Status();
      Assert.Throws<InvalidOperationException>(() => device.GetStatus(ref status));
      Assert.Throws<InvalidOperationException>(() => device.SetDuty(new DutySetting()));
      // Opening board 7 must throw IOException, and after that failed open the ID still reads 255.
      Assert.Throws<IOException>(() => device.Open(7));
      Assert.Equal(255, device.ID);
    }

    [Fact]
    public void UUSBDOpenMaskResetCheckClose()
    {
      using var usb = new UUSBD(7);
      Assert.True(usb.OpenMask());
      Assert.True(usb.Reset());
      Assert.Equal(UUSBD.Status.OK, usb.Check());
      Assert.True(usb.PipeOpen(2));
      byte[] longer = new byte[65];
      Assert.False(usb.Read(2, ref longer)); // ボードは 64 バイトしか返さない
      usb.Close();
      Assert.Equal(UUSBD.Status.NotOpen, usb.Check());
    }
  }
}

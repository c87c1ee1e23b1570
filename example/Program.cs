/*
 * Parses a board ID and four duty values from the command line, opens the device, sends the
 * duties, then reads and prints one status and the connection state. Library refusals are printed
 * and give exit code 1.
 */
using System;
using System.IO;
using obriLor.iMCs04;
using obriLor.iMCs04.Packet;

namespace obriLor.iMCs04Example
{
  /// <summary>
  /// iMCs04装置を開き、目標デューティを送り、ステータスを読んで表示する例です。
  /// 使い方: example ID CN101 CN102 CN103 CN104
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length != 5)
      {
        Console.WriteLine("使い方: example ID(0～31) CN101 CN102 CN103 CN104 (デューティ 0～65535)");
        return 1;
      }
      try
      {
        // IDs from 32 to 255 still parse as a byte, but the constructor then throws
        // InvalidOperationException, which is caught below.
        using (iMCs04Device device = new iMCs04Device(byte.Parse(args[0])))
        {
          // Opening must come first, because SetDuty and GetStatus throw InvalidOperationException
          // on an unopened device.
          device.Open();

          //目標デューティを送る
          DutySetting duty = new DutySetting();
          duty.CN101 = ushort.Parse(args[1]);
          duty.CN102 = ushort.Parse(args[2]);
          duty.CN103 = ushort.Parse(args[3]);
          duty.CN104 = ushort.Parse(args[4]);
          device.SetDuty(duty);

          //ステータスを読む
          Status status = new Status();
          device.GetStatus(ref status);
          Console.WriteLine("Time = " + status.Time + ", MagicNo = " + status.MagicNo);
          Console.WriteLine("CN105 = " + status.CN105 + ", CN106 = " + status.CN106
            + ", CN107 = " + status.CN107 + ", CN108 = " + status.CN108);
          Console.WriteLine("接続状態: " + device.CheckConnection());
        }
        return 0;
      }
      catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
      {
        //ライブラリが断ったときはそのメッセージを表示する
        Console.WriteLine(ex.Message);
        return 1;
      }
    }
  }
}

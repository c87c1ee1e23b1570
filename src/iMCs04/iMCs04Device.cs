/*
 * Finds, opens and drives one iMCs04 unit over USB through a UUSBD handle, choosing the unit whose
 * status packet's MagicNo equals a connection ID of 0–31. The ID must be set first, through the
 * constructor, the property or Open(byte). Open then scans devices and keeps the matching one in
 * _device with _isOpen set. GetStatus reads a Status packet from pipe 2 and SetDuty writes a
 * DutySetting packet to pipe 1; both require _isOpen. Close and Dispose tear down the four pipes
 * only while CheckConnection reports Connected.
 */
using System;
using System.Collections.Generic;
using obriLor.iMCs04.Packet;
using obriLor.iMCs04.Define;
using System.IO;

namespace obriLor.iMCs04
{
  /// <summary>
  /// iMCs04装置を制御するためのライブラリを提供します。
  /// </summary>
  /// <remarks>
  /// iMCs04Deviceはデバイスの制御に使用するメソッドを提供します。
  /// </remarks>
  public class iMCs04Device : IDisposable
  {
    // ++++++++++++++++++++++++++++++++++++++++++++++
    // フィールド
    // ++++++++++++++++++++++++++++++++++++++++++++++

    private const int NumberOfPipe = 7;
    /// <summary>
    /// Pipe indices used with the UUSBD handle; Open, Close and ResetPipe each act on these same
    /// four, while the handle is created with NumberOfPipe = 7.
    /// </summary>
    private const byte PipeEPIn = 2;
    private const byte PipeEPOut = 1;
    private const byte PipeMonIn = 3;
    private const byte PipeMonOut = 0;

    private UUSBD _device;
    /// <summary>
    /// 255 is outside 0–31, so calling Open() before assigning an ID throws
    /// InvalidOperationException.
    /// </summary>
    private byte _id = 255;
    private bool _isOpen;

    // ++++++++++++++++++++++++++++++++++++++++++++++
    // プロパティ
    // ++++++++++++++++++++++++++++++++++++++++++++++

    /// <summary>接続IDを取得又は設定します。
    /// </summary>
    public byte ID
    {
      get { return _id; }
      set
      {
        if (value < 0 || value > 31)
        {
          throw new InvalidOperationException("適切なID(0～31)が設定されていません。");
        }
        // Changing the ID while open is refused because the open handle was chosen by matching the
        // current ID.
        if (_isOpen)
        {
          //デバイスが開いている状態ではIDを変更できない
          throw new InvalidOperationException("接続中のID変更はできません。");
        }
        _id = value;
      }
    }
    /// <summary>デバイスの接続状態を取得します。
    /// </summary>
    public bool IsOpen
    {
      get { return _isOpen; }
    }

    // ++++++++++++++++++++++++++++++++++++++++++++++
    // コンストラクタ
    // ++++++++++++++++++++++++++++++++++++++++++++++

    /// <summary>iMCs04Deviceクラスの新しいインスタンスを、指定したIDで初期化します。
    /// </summary>
    /// <param name="in_id">接続ID</param>
    /// <exception cref="System.InvalidOperationException">
    /// IDが不正(0～31の範囲外)な場合に発生。
    /// </exception>
    public iMCs04Device(byte in_id):this()
    {
      try
      {
        ID = in_id;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }
    /// <summary>iMCs04Deviceクラスの新しいインスタンスを初期化します。
    /// </summary>
    public iMCs04Device()
    {
      return;
    }
    /// <summary>iMCs04Deviceクラスのファイナライザです。
    /// </summary>
    ~iMCs04Device()
    {
      Dispose();
    }
    #region "IDisposable メンバ"
    /// <summary>
    /// 現在の iMCs04Device によって使用されているすべてのリソースを解放します。
    /// </summary>
    /// <remarks>
    /// デバイスが開いていれば、自動的に閉じます。
    /// </remarks>
    public void Dispose()
    {

      if ((_device != null))
      {
        // Nothing is closed or disposed unless the device reports Connected; a handle reported as
        // Removed or NotOpen is left as is.
        if (CheckConnection() == ConnectionStatus.Connected)
        {
          Close();
          _device.Dispose();
        }
      }

    }
    #endregion


    /// <summary>
    /// iMCs04装置を開きます。
    /// </summary>
    /// <param name="in_id">iMCs04装置とのデータ転送に使用する通信相手ID</param>
    /// <exception cref="System.InvalidOperationException">
    /// IDが不正(0～31の範囲外)な場合に発生。
    /// </exception>
    /// <exception cref="System.IO.IOException">
    /// IDの指定したiMCs04機器が見つからなかった場合に発生。
    /// </exception>
    public void Open(byte in_id)
    {
      // The previous ID is kept so a failed scan can restore it; if the ID setter itself throws,
      // nothing has changed yet.
      byte _last_id = ID;

      ID = in_id;
      try
      {
        Open();
      }
      catch (Exception ex)
      {
        _id = _last_id;
        throw ex;
      }
    }
    /// <summary>
    /// あらかじめ指定しておいたIDでiMCs04装置を開きます。
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// IDが不正(0～31の範囲外)な場合に発生。
    /// </exception>
    /// <exception cref="System.IO.IOException">
    /// IDの指定したiMCs04機器が見つからなかった場合に発生。
    /// </exception>
    public void Open()
    {
      byte[] status = new byte[64];
      Stack<UUSBD> temp = new Stack<UUSBD>();
      UUSBD device;

      if (ID < 0 || ID > 31)
      {
        throw new InvalidOperationException("適切なID(0～31)が設定されていません。");
      }
      //UUSBD形式で開く
      while (true)
      {
        // Each pass creates a new handle and tries to open a device; the loop ends when an opened
        // device reports a matching MagicNo, or when Open returns false.
        device = new UUSBD(NumberOfPipe);
        if (device.Open())
        {
          device.PipeOpen(PipeEPIn);
          device.PipeOpen(PipeEPOut);
          device.PipeOpen(PipeMonIn);
          device.PipeOpen(PipeMonOut);
          bool read = device.Read(PipeEPIn, ref status);
          Status st = Status.GetValueFromByteArray(status);
          Console.WriteLine("Find Device ID = " + st.MagicNo.ToString());
          // The read must succeed and the MagicNo must match; with ID = 3, a device reporting 5 is
          // pushed to temp and the scan goes on.
          if (read && st.MagicNo == ID)
          {
            _isOpen = true;
            _device = device;
            break;
          }
          else
          {
            //見つからないので一時的に別スタックへ
            temp.Push(device);
          }
        }
        else
        {
          _isOpen = false;
          break;
        }
      }

      // Devices that did not match stay open during the scan; only afterwards are each one's four
      // pipes aborted and its handle closed, whether or not a match was found.
      while (temp.Count != 0)
      {
        UUSBD usb = temp.Pop();
        usb.PipeAbort(PipeEPIn);
        usb.PipeAbort(PipeEPOut);
        usb.PipeAbort(PipeMonIn);
        usb.PipeAbort(PipeMonOut);
        usb.Close();
      }

      if (!_isOpen)
      {
        throw new IOException("ID:" + ID.ToString() + " のデバイスが見つかりませんでした。");
      }
    }
    /// <summary>
    /// iMCs04装置を閉じます。
    /// </summary>
    /// <returns>デバイスが開かれていて、閉じることに成功した場合はtrue。</returns>
    public bool Close()
    {
      if (_isOpen)
      {
        // If the handle is no longer reported as Connected, nothing is aborted, _isOpen stays true
        // and false is returned.
        if (CheckConnection() == ConnectionStatus.Connected)
        {
          _device.PipeAbort(PipeEPIn);
          _device.PipeAbort(PipeEPOut);
          _device.PipeAbort(PipeMonIn);
          _device.PipeAbort(PipeMonOut);
          _device.Close();
          _isOpen = false;
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// 装置とのデータ通信が可能な状態かを確認します。
    /// </summary>
    /// <returns>Connectedの場合はデバイスが接続ずみ、NoConnectedは未接続、Removedは接続解除中。</returns>
    public ConnectionStatus CheckConnection()
    {
      UUSBD.Status status;

      // With no handle yet, for example before a successful Open, the result is NoConnected
      // without calling Check.
      if (_device == null)
      {
        return ConnectionStatus.NoConnected;
      }
      status = _device.Check();

      switch (status)
      {
        case UUSBD.Status.OK:
          {
            return ConnectionStatus.Connected;
          }
        case UUSBD.Status.NotOpen:
          {
            return ConnectionStatus.NoConnected;
          }
        case UUSBD.Status.NoDevice:
          {
            return ConnectionStatus.Removed;
          }
        default:
          {
            // Any other UUSBD status maps to Undefined (-1).
            return ConnectionStatus.Undefined;
          }
      }
    }
    /// <summary>
    /// iMCs04装置からステータスを取得します。
    /// </summary>
    /// <param name="StatusPacket">装置から受信したステータスを格納するためのパケット</param>
    /// <exception cref="System.InvalidOperationException">
    /// 装置が未接続の場合に発生。
    /// </exception>
    /// <exception cref="System.IO.IOException">
    /// iMCs04装置からの受信に失敗した場合に発生。
    /// </exception>
    public void GetStatus(ref Status StatusPacket)
    {
      byte[] recPacket = new byte[64];

      if (!_isOpen)
      {
        throw new InvalidOperationException("デバイスが開いていません。");
      }

      try
      {
        // The 64-byte buffer is passed by ref to Read, and whatever it holds afterwards is decoded
        // into the caller's packet.
        if (!_device.Read(PipeEPIn, ref recPacket))
        {
          throw new IOException("ステータスの読み込みに失敗しました。");
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }

      // Locking on the caller's packet lets other code that locks the same object avoid reading it
      // half-filled.
      lock (StatusPacket)
      {
        StatusPacket.SetValueFromByteArray(recPacket);
      }

    }
    /// <summary>
    /// iMCs04装置へ目標デューティを設定します。
    /// </summary>
    /// <param name="SettingPacket">設定値の入った設定パケット</param>
    /// <exception cref="System.InvalidOperationException">
    /// 装置が未接続の場合に発生。
    /// </exception>
    /// <exception cref="System.IO.IOException">
    /// iMCs04装置へのデータ送信に失敗した場合に発生。
    /// </exception>
    public void SetDuty(DutySetting SettingPacket)
    {
      if (!_isOpen)
      {
        throw new InvalidOperationException("デバイスが開いていません");
      }

      try
      {
        // The lock is held across serialization and the write, so another thread that locks the
        // same packet cannot change it mid-send.
        lock (SettingPacket)
        {
          if (!_device.Write(PipeEPOut, SettingPacket.ToByteArray()))
          {
            throw new IOException("目標デューティの更新に失敗しました。");
          }
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    public bool ResetPipe()
    {
      // Pipes are reset in the order 2, 1, 3, 0, and the method returns false at the first
      // failure, leaving any later pipes unreset.
      if (!_device.PipeReset(PipeEPIn))
      {
        return false;
      }
      if (!_device.PipeReset(PipeEPOut))
      {
        return false;
      }
      if (!_device.PipeReset(PipeMonIn))
      {
        return false;
      }
      if (!_device.PipeReset(PipeMonOut))
      {
        return false;
      }
      return true;
    }
  }
}

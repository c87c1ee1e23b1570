/*
 * Decodes a 64-byte received packet into a timestamp, an identifier and four AD channel readings.
 * GetValueFromByteArray checks the length and builds a new instance, while SetValueFromByteArray
 * refills an existing one in place, as iMCs04Device.GetStatus does. iMCs04Device.Open compares
 * MagicNo with the requested ID to pick a device.
 */
using System;

namespace obriLor.iMCs04.Packet
{
  /// <summary>
  /// iMCs04装置のステータスデータを格納するパケット
  /// </summary>
  public class Status
  {
    // ++++++++++++++++++++++++++++++++++++++++++++++
    // フィールド
    // ++++++++++++++++++++++++++++++++++++++++++++++

    private byte[] _sendArray;
    /// <summary>
    /// Raw 16-bit words taken from bytes 4–11; the CN105–CN108 getters shift them before returning.
    /// </summary>
    private ushort[] _ad;
    private ushort _time;
    private ushort _magicNo;

    // ++++++++++++++++++++++++++++++++++++++++++++++
    // プロパティ
    // ++++++++++++++++++++++++++++++++++++++++++++++

    /// <summary>時刻データ
    /// </summary>
    public ushort Time { get { return _time; } }

    /// <summary>識別子MAGIC_ID
    /// </summary>
    public ushort MagicNo { get { return _magicNo; } }

    /// <summary>AD入力値(チャンネル0)
    /// </summary>
    public ushort CN105
    {
      get
      {
        // Shifting right by 5 keeps the top 11 bits, so raw 0xFFE0 (65504) reads as 2047 and raw
        // 32 as 1.
        return Convert.ToUInt16((_ad[0] >> 5));
      }
    }

    /// <summary>
    /// 意味はCN105と同じ。昔の名前を使いたい人は使って貰ってOK。
    /// </summary>
    public ushort ADValue_CH0
    {
      get
      {
        return CN105;
      }
    }

    /// <summary>AD入力値(チャンネル1)
    /// </summary>
    public ushort CN106
    {
      get
      {
        return Convert.ToUInt16((_ad[1] >> 5));
      }
    }

    /// <summary>
    /// 意味はCN106と同じ。昔の名前を使いたい人は使って貰ってOK。
    /// </summary>
    public ushort ADValue_CH1
    {
      get
      {
        return CN106;
      }
    }

    /// <summary>AD入力値(チャンネル2)
    /// </summary>
    public ushort CN107
    {
      get
      {
        return Convert.ToUInt16((_ad[2] >> 5));
      }
    }

    /// <summary>
    /// 意味はCN107と同じ。昔の名前を使いたい人は使って貰ってOK。
    /// </summary>
    public ushort ADValue_CH2
    {
      get
      {
        return CN107;
      }
    }

    /// <summary>AD入力値(チャンネル3)
    /// </summary>
    public ushort CN108
    {
      get
      {
        return Convert.ToUInt16((_ad[3] >> 5));
      }
    }

    /// <summary>
    /// 意味はCN108と同じ。昔の名前を使いたい人は使って貰ってOK。
    /// </summary>
    public ushort ADValue_CH3
    {
      get
      {
        return CN108;
      }
    }

    // ++++++++++++++++++++++++++++++++++++++++++++++
    // コンストラクタ
    // ++++++++++++++++++++++++++++++++++++++++++++++

    /// <summary>
    /// Statusクラスの新しいインスタンスを初期化します。
    /// </summary>
    public Status()
    {
      _sendArray = new byte[64];
      _ad = new ushort[4];
    }
    /// <summary>
    /// パケットの値をバイト配列から設定します。
    /// </summary>
    /// <param name="value">受信バイト配列</param>
    public void SetValueFromByteArray(byte[] value)
    {
      // Layout in platform byte order: Time at bytes 0–1, MagicNo at 2–3, AD channels 0–3 at 4–5,
      // 6–7, 8–9 and 10–11; an array shorter than 12 bytes makes BitConverter throw.
      _time = BitConverter.ToUInt16(value, 0);
      _magicNo = BitConverter.ToUInt16(value, 2);
      for (int i = 0; i < 4; i++)
      {
        _ad[i] = BitConverter.ToUInt16(value, i * 2 + 4);
      }
    }
    /// <summary>
    /// バイト配列からステータスパケットを取得します。
    /// </summary>
    /// <param name="value">入力値配列</param>
    /// <returns>statusパケット</returns>
    public static Status GetValueFromByteArray(byte[] value)
    {
      Status o;

      // Any length other than 64 yields null instead of an exception, so callers must check the
      // result.
      if (value.Length != 64)
      {
        return null;
      }
      else
      {
        o = new Status();
        o.SetValueFromByteArray(value);
        return o;
      }
    }
  }
}

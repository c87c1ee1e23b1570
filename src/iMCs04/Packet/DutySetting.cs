/*
 * Holds four 16-bit target duty values, one per output channel (CN101–CN104), and packs them into
 * a 64-byte send buffer. Each channel can be reached three ways: the raw ushort property, an alias
 * property that forwards to it, and a double property that scales the raw value by 500. Callers
 * set values through any of these and then call ToByteArray, whose result iMCs04Device.SetDuty
 * writes to the output pipe.
 */
using System;
using System.Text;

namespace obriLor.iMCs04.Packet
{
  /// <summary>
  /// 目標デューティ設定用のパケット
  /// </summary>
  public class DutySetting
  {
    // ++++++++++++++++++++++++++++++++++++++++++++++
    // フィールド
    // ++++++++++++++++++++++++++++++++++++++++++++++

    private byte[] _sendArray;
    /// <summary>
    /// Raw duty per channel, indexed 0–3 for CN101–CN104; every alias and scaled property reads and
    /// writes this array, and ToByteArray serializes it.
    /// </summary>
    private ushort[] _duty;

    // ++++++++++++++++++++++++++++++++++++++++++++++
    // プロパティ
    // ++++++++++++++++++++++++++++++++++++++++++++++

    /// <summary>
    /// チャンネル0:CN101に出力する目標デューティを設定
    /// 0～65535の範囲で設定します。
    ///
    /// 100% →65535
    ///  50% →32768
    ///  10% →6552
    /// </summary>
    public ushort CN101
    {
      get
      {
        // There is no range check here: any ushort from 0 to 65535 is stored as is.
        return _duty[0];
      }
      set
      {
        _duty[0] = value;
      }
    }

    /// <summary>
    /// 意味はCN101と同じ。昔の名前を使いたい人は使って貰ってOK。
    /// </summary>
    public ushort OutputValue_CH0
    {
      get
      {
        return CN101;
      }
      set
      {
        CN101 = value;
      }
    }
    /// <summary>
    /// チャンネル0:CN101に出力する目標デューティを設定(PWM換算値)
    /// 0.016～65.534の範囲で設定します。
    /// 単位は%です。
    /// 0%にしたくなったらCN101直接操作を使ってね！
    /// 
    /// 100.000% → 65.534
    ///   50.000% → 32.768
    ///   10.000% →  6.552
    /// 
    /// </summary>

    public double OutputPWM_CH0
    {
      get
      {
        // The scaled value is the raw value divided by 500, so raw 5000 reads back as 10.0 and raw
        // 65535 as 131.07.
        return CN101 / 500.0;
      }
      set
      {
       
        // Zero and negative values are rejected, so a raw 0 can only be set through CN101; the
        // upper bound 65.534 times 500 is 32767, the largest raw value this setter can produce.
        if ((value <= 0) || ( value > 65.534))
        {
          throw new InvalidOperationException("範囲外の数値です。PWM値は0%～65.534%までの値で指定してください。");
        }
        // Convert.ToUInt16 rounds the product to the nearest integer rather than truncating it;
        // 12.5 gives 6250.
        CN101 = Convert.ToUInt16(value * 500.0);
      }
    }

    /// <summary>
    /// チャンネル1:CN102に出力する目標デューティを設定
    /// 0～65535の範囲で設定します。
    ///
    /// 100% →65535
    ///  50% →32768
    ///  10% →6552
    /// </summary>
    public ushort CN102
    {
      get
      {
        return _duty[1];
      }
      set
      {
        _duty[1] = value;
      }
    }

    /// <summary>
    /// 意味はCN102と同じ。昔の名前を使いたい人は使って貰ってOK。
    /// </summary>
    public ushort OutputValue_CH1
    {
      get
      {
        return CN102;
      }
      set
      {
        CN102 = value;
      }
    }
    /// <summary>
    /// チャンネル1:CN102に出力する目標デューティを設定(PWM換算値)
    /// 0.016～65.534の範囲で設定します。
    /// 単位は%です。
    /// 0%にしたくなったらCN102直接操作を使ってね！
    /// 
    /// 100.000% → 65.534
    ///   50.000% → 32.768
    ///   10.000% →  6.552
    /// 
    /// </summary>

    public double OutputPWM_CH1
    {
      get
      {
        return CN102 / 500.0;
      }
      set
      {

        if ((value <= 0) || (value > 65.534))
        {
          throw new InvalidOperationException("範囲外の数値です。PWM値は0%～65.534%までの値で指定してください。");
        }
        // Same scaling as channel 0: the value times 500 lands in _duty[1], so 20.0 becomes 10000.
        CN102 = Convert.ToUInt16(value * 500.0);
      }
    }

    /// <summary>
    /// チャンネル2:CN103に出力する目標デューティを設定
    /// 0～65535の範囲で設定します。
    ///
    /// 100% →65535
    ///  50% →32768
    ///  10% →6552
    /// </summary>
    public ushort CN103
    {
      get
      {
        return _duty[2];
      }
      set
      {
        _duty[2] = value;
      }
    }

    /// <summary>
    /// 意味はCN103と同じ。昔の名前を使いたい人は使って貰ってOK。
    /// </summary>
    public ushort OutputValue_CH2
    {
      get
      {
        return CN103;
      }
      set
      {
        CN103 = value;
      }
    }
    /// <summary>
    /// チャンネル2:CN103に出力する目標デューティを設定(PWM換算値)
    /// 0.016～65.534の範囲で設定します。
    /// 単位は%です。
    /// 0%にしたくなったらCN103直接操作を使ってね！
    /// 
    /// 100.000% → 65.534
    ///   50.000% → 32.768
    ///   10.000% →  6.552
    /// 
    /// </summary>

    public double OutputPWM_CH2
    {
      get
      {
        return CN103 / 500.0;
      }
      set
      {

        if ((value <= 0) || (value > 65.534))
        {
          throw new InvalidOperationException("範囲外の数値です。PWM値は0%～65.534%までの値で指定してください。");
        }
        CN103 = Convert.ToUInt16(value * 500.0);
      }
    }

    /// <summary>
    /// チャンネル3:CN104に出力する目標デューティを設定
    /// 0～65535の範囲で設定します。
    ///
    /// 100% →65535
    ///  50% →32768
    ///  10% →6552
    /// </summary>
    public ushort CN104
    {
      get
      {
        return _duty[3];
      }
      set
      {
        _duty[3] = value;
      }
    }

    /// <summary>
    /// 意味はCN104と同じ。昔の名前を使いたい人は使って貰ってOK。
    /// </summary>
    public ushort OutputValue_CH3
    {
      get
      {
        return CN104;
      }
      set
      {
        CN104 = value;
      }
    }

    /// <summary>
    /// チャンネル3:CN104に出力する目標デューティを設定(PWM換算値)
    /// 0.016～65.534の範囲で設定します。
    /// 単位は%です。
    /// 0%にしたくなったらCN104直接操作を使ってね！
    /// 
    /// 100.000% → 65.534
    ///   50.000% → 32.768
    ///   10.000% →  6.552
    /// 
    /// </summary>
    public double OutputPWM_CH3
    {
      get
      {
        return CN104 / 500.0;
      }
      set
      {

        if ((value <= 0) || (value > 65.534))
        {
          throw new InvalidOperationException("範囲外の数値です。PWM値は0%～65.534%までの値で指定してください。");
        }
        CN104 = Convert.ToUInt16(value * 500.0);
      }
    }

    // ++++++++++++++++++++++++++++++++++++++++++++++
    // コンストラクタ
    // ++++++++++++++++++++++++++++++++++++++++++++++

    /// <summary>
    /// DutySettingクラスの新しいインスタンスを初期化します。
    /// </summary>
    public DutySetting()
    {
      // The 64-byte buffer is allocated once and reused; only its first 8 bytes are ever written,
      // so bytes 8–63 stay zero.
      _sendArray = new byte[64];
      _duty = new ushort[4];
    }
    /// <summary>
    /// パケットをバイト配列に変換します。
    /// </summary>
    /// <returns>変換結果のバイト配列</returns>
    public byte[] ToByteArray()
    {
      // Each channel becomes two bytes in BitConverter's platform byte order, low byte first on
      // little-endian machines, so CN101 = 5000 (0x1388) fills bytes 0–1 with 0x88, 0x13.
      Array.Copy(BitConverter.GetBytes(_duty[0]), 0, _sendArray, 0, 2);
      Array.Copy(BitConverter.GetBytes(_duty[1]), 0, _sendArray, 2, 2);
      Array.Copy(BitConverter.GetBytes(_duty[2]), 0, _sendArray, 4, 2);
      Array.Copy(BitConverter.GetBytes(_duty[3]), 0, _sendArray, 6, 2);
      // The same array instance is returned on every call, so a later call overwrites bytes that a
      // caller may still hold.
      return _sendArray;
    }
  }
}

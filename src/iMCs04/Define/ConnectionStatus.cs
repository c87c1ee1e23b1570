namespace obriLor.iMCs04.Define
{
  /// <summary>
  /// デバイスの接続状態を格納するためのデータ型
  /// </summary>
  public enum ConnectionStatus : short
  {
    /// <summary>未定義
    /// </summary>
    Undefined = -1,
    /// <summary>接続済み
    /// </summary>
    Connected = 0,
    /// <summary>未接続
    /// </summary>
    NoConnected = 1,
    /// <summary>接続解除済み
    /// </summary>
    Removed = 2
  }
}

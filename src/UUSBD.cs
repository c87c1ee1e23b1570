/*
 * Wraps a native USB driver library and kernel32 file I/O so a caller can open one device, open
 * numbered pipes on interface 0, and move fixed-size byte blocks through them. The object holds
 * one device handle plus parallel arrays of pipe handles and open flags, sized at construction,
 * and pipe numbers index those arrays directly. Callers open the device with Open or OpenMask,
 * then call PipeOpen for a pipe before Read or Write on it. Dispose aborts pipes marked open
 * before closing the device, and the finalizer runs the same path.
 */
using System;
using System.Runtime.InteropServices;

namespace obriLor
{
	public class UUSBD : IDisposable
	{
		#region 定数
		private const int INVALID_HANDLE_VALUE = -1;

		private const uint UU_MASK_VENDOR	= (1 << 2);
		private const uint UU_MASK_PRODUCT	= (1 << 3);

		/// <summary>
		/// Adding two distinct bits equals OR-ing them, so the flag asks the search to match on
		/// vendor and product ID; the class, subclass and release arguments are passed as zero.
		/// </summary>
		private const uint			USBOPEN_FLAG		= UU_MASK_VENDOR+UU_MASK_PRODUCT;	// 用途フラグ
		private const byte			USBOPEN_CLASS		= 0;	// デバイスクラスコード
		private const byte			USBOPEN_SUBCLASS	= 0;	// デバイスサブクラスコード
		private const ushort		USBOPEN_VENDOR_ID	= 0xff8;// ベンダーID
		private const ushort		USBOPEN_PRODUCT_ID03= 32;	// プロダクトID
		private const byte			USBOPEN_BCDDEVICE	= 0;	// リリース番号
		#endregion

		#region DLLインポート

		#region Kernel32
		// パイプからの読み込み
		[DllImport("kernel32", SetLastError = true)]
		unsafe static extern bool ReadFile(
				System.IntPtr	handle,						// デバイスハンドル
				void *			pBuffer,					// 保存するデータへのポインタ
				int				NumberOfBytesToRead,		// 読み込むデータ
				int *			pNumberOfBytesRead,				// 読み込んだバイト数
				int				Overlapped						// オーバーラップ構造体へのポインタ
			);

		// パイプへの書き込み
		[DllImport("kernel32", SetLastError = true)]
		unsafe static extern bool WriteFile(
				System.IntPtr	handle,						// デバイスハンドル
				void *			pBuffer,					// 書き込むデータへのポインタ
				int				NumberOfBytesToWrite,		// 書き込むデータ
				int *			pNumberOfBytesWritten,			// 書き込んだバイト数
				int				Overlapped						// オーバーラップ構造体へのポインタ
			);
		#endregion

		#region uusbd
		// ＵＵＳＢデバイスオープン
		[DllImport("uusbd", SetLastError = true)]
		static extern IntPtr Uusbd_Open();
		// ＵＵＳＢデバイスオープン
		[DllImport("uusbd", SetLastError = true)]
		static extern IntPtr Uusbd_Open_mask(
				uint	flag,			// デバイスの検索条件を指定(ORで複数指定可能)
				byte	Class,			// デバイスクラスコード
				byte	SubClass,		// デバイスサブクラスコード
				ushort	Vendor,			// ベンダーID
				ushort	Product,		// プロダクトID
				byte	bcdDevice		// リリース番号
			);
		// ＵＵＳＢデバイスをクローズ
		[DllImport("uusbd", SetLastError = true)]
		static extern void Uusbd_Close(
				IntPtr husb						// Uusbdハンドル
			);

		// ＵＵＳＢデバイスのチェック
		[DllImport("uusbd", SetLastError = true)]
		static extern uint Uusbd_Check(
				IntPtr husb						// Uusbdハンドル
			);

		// ＵＵＳＢデバイスのリセット
		[DllImport("uusbd", SetLastError = true)]
		static extern bool Uusbd_ResetDevice(
				IntPtr husb						// Uusbdハンドル
			);

		// ＵＵＳＢデバイスのパイプオープン
		[DllImport("uusbd", SetLastError = true)]
		static extern IntPtr Uusbd_OpenPipe(
				IntPtr husb,					// Uusbdハンドル
				byte interface_num,			// インターフェース番号
				byte pipe_num					// パイプ番号
			);

		// ＵＵＳＢデバイスのパイプ中断（クローズ）
		[DllImport("uusbd", SetLastError = true)]
		static extern bool Uusbd_AbortPipe(
				IntPtr handle					// デバイスハンドル
			);

		// ＵＵＳＢデバイスのパイプリセット
		[DllImport("uusbd", SetLastError = true)]
		static extern bool Uusbd_ResetPipe(
				IntPtr handle					// デバイスハンドル
			);

		// ＵＵＳＢデバイスのコンフィグレーションディスクリプタ読み込み
		[DllImport("uusbd", SetLastError = true)]
		static extern bool Uusbd_GetConfigrationDescripto(
				IntPtr handle,					// デバイスハンドル
				IntPtr buf,					// 保存バッファ
				uint size						// バッファサイズ
			);
		#endregion

		#endregion


		#region ステータス
			public enum Status:short
			{
				Undefined	= -1,
				OK = 0,
				NotOpen = 1,
				NoDevice = 2
			} 
		#endregion

		/// <summary>
		/// Starts at -1, the value every open and close check compares against to mean no device
		/// handle is held.
		/// </summary>
		private IntPtr UsbHandle = new IntPtr(INVALID_HANDLE_VALUE);
		private IntPtr[] PipeHandles;
		/// <summary>
		/// PipeStatus[i] true means PipeHandles[i] holds the handle from a successful PipeOpen;
		/// PipeReset, PipeAbort and Dispose act only on pipes flagged this way.
		/// </summary>
		private bool[] PipeStatus;

		/// <summary>
		/// in_numberOfPipe bounds the pipe numbers: with 3, pipes 0 to 2 are usable and pipe 3
		/// throws IndexOutOfRangeException on the array access.
		/// </summary>
		public UUSBD(int in_numberOfPipe)
		{
			PipeHandles = new IntPtr[in_numberOfPipe];
			PipeStatus = new bool[in_numberOfPipe];

			for(int lp=0;lp<PipeStatus.Length;lp++)
			{
				PipeStatus[lp] = false;
			}
		}

		~UUSBD()
		{
			Dispose();
		}

		public void Dispose()
		{
			// Pipes are aborted while UsbHandle is still set, because PipeAbort only aborts when
			// Check on that handle reports OK.
			for(int lp=0;lp<PipeStatus.Length;lp++)
			{
				if(PipeStatus[lp] == true)
					PipeAbort((byte)lp);
			}

			// Resetting to -1 after closing makes a second Dispose, such as the finalizer after an
			// explicit call, skip the native close.
			if (UsbHandle != new IntPtr(INVALID_HANDLE_VALUE))
			{
				Uusbd_Close(UsbHandle);
				UsbHandle = new IntPtr(INVALID_HANDLE_VALUE);
			}
		}
		
		public bool Open()
		{
			try
			{
				UsbHandle = Uusbd_Open();
				// UsbHandle is overwritten even on failure, so opening again without closing
				// replaces any handle held before.
				if (UsbHandle == new IntPtr(INVALID_HANDLE_VALUE))
					return false;
				return true;
			}
			catch(Exception e) 
			{
				throw e;
			}
		}

		public bool OpenMask()
		{
			try
			{
				UsbHandle = Uusbd_Open_mask(USBOPEN_FLAG, USBOPEN_CLASS, USBOPEN_SUBCLASS,
									USBOPEN_VENDOR_ID, USBOPEN_PRODUCT_ID03, USBOPEN_BCDDEVICE);
				if (UsbHandle == new IntPtr(INVALID_HANDLE_VALUE))
					return false;
				return true;
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		public bool Reset()
		{
			try
			{
				return Uusbd_ResetDevice(UsbHandle);
			}
			catch(Exception e)
			{
				throw e;
			}

		}

		public void Close()
		{
			// 接続は切れているか（接続OK:0、接続NG:2）
			try
			{
				// The handle is released only when the device reports OK; for NotOpen, NoDevice or
				// Undefined it stays set and Dispose closes it later.
				if(Check() == Status.OK)
				{
					Uusbd_Close(UsbHandle);
					if(UsbHandle != new IntPtr(INVALID_HANDLE_VALUE))
						UsbHandle = new IntPtr(INVALID_HANDLE_VALUE);

				}
			}
			catch(Exception e) 
			{
				throw e;
			}
		}

		public Status Check()
		{
			uint status = Uusbd_Check(UsbHandle);
			// Native codes 0, 1 and 2 map to the matching Status members; any other value becomes
			// Undefined.
			switch(status)
			{
				case 0:	// OK
					return Status.OK;
				case 1:	// NotOpen
					return Status.NotOpen;
				case 2:	// NoDevice
					return Status.NoDevice;
				default:
					return Status.Undefined;
			}
		}

		public bool PipeOpen(byte in_target)
		{
			try
			{
				// オープン
				IntPtr handle;
				// The interface number is fixed at 0, and in_target serves as both the native pipe
				// number and the array index.
				handle = Uusbd_OpenPipe(UsbHandle, 0, in_target);
				if(handle == new IntPtr(INVALID_HANDLE_VALUE))
				{
					PipeStatus[in_target] = false;
					return false;
				}

				PipeStatus[in_target] = true;
				PipeHandles[in_target] = handle;

				return true;
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		public bool PipeReset(byte in_target)
		{
			// A pipe that was never opened, or was already aborted, counts as reset successfully
			// without a native call.
			if(PipeStatus[in_target] == false)
				return true;
			else
				return Uusbd_ResetPipe(PipeHandles[in_target]);
		}

		public bool PipeAbort(byte in_target)
		{
			if(PipeStatus[in_target] == true)
			{
				// 接続は切れているか（接続OK:0、接続NG:2）
				if(Check() == Status.OK)
				{
					// The stored handle is cleared whether or not the abort succeeds, but only a
					// successful abort clears the open flag; when Check is not OK the pipe stays
					// flagged and false is returned.
					bool abRet = Uusbd_AbortPipe(PipeHandles[in_target]);
					PipeHandles[in_target] = new IntPtr(INVALID_HANDLE_VALUE);
					if(abRet == true)
						PipeStatus[in_target] = false;
					return abRet;
				}
				else
					return false;
			}
			else
				return true;
		}

		unsafe public bool Read(byte in_pipeNo, ref byte[] in_readData)
		{
			try
			{
				// fixed pins the array so its address stays valid for the synchronous native call,
				// which passes 0 for the overlapped argument.
				fixed(byte *pDat = in_readData)
				{
					int pReadSize = 0;
					// Succeeds only if ReadFile returns true and fills the whole buffer: a 64-byte
					// array with 60 bytes read returns false.
					return ReadFile(PipeHandles[in_pipeNo], pDat, in_readData.Length, &pReadSize, 0) && pReadSize == in_readData.Length;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		unsafe public bool Write(byte in_pipeNo, byte[] in_writeData)
		{
			try
			{
				fixed(byte *pDat = in_writeData)
				{
					int pWriteSize = 0;
					// Unlike Read, the count of bytes written is not checked, so any write that
					// WriteFile reports as successful returns true.
					return WriteFile(PipeHandles[in_pipeNo], pDat, in_writeData.Length, &pWriteSize, 0);
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}
	}
}

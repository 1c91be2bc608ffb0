/*
 * Binds managed code to the native USB communication library by declaring its C functions for
 * P/Invoke with the Cdecl calling convention, so each call goes straight into the native side. The
 * managed class holds no state of its own: any device connection, error counters, timeout and
 * registered callback are kept by the native library between calls. Most functions report status
 * as an int, where the doc comments give negative values as failure. The three bool results are
 * marshalled as one byte through MarshalAs(UnmanagedType.I1), not the default four-byte Win32
 * BOOL. A DataCallback passed to x2_set_data_callback becomes a native function pointer, so the
 * caller must keep that delegate referenced for as long as it stays registered, or the garbage
 * collector may free it while native code can still call it.
 */
using System;
using System.Runtime.InteropServices;

namespace EltaVex.Native
{
    /// <summary>
    /// USBCommunicator.dylib ネイティブライブラリへのP/Invoke インターフェース
    /// </summary>
    public static class X2NativeInterface
    {
        // ライブラリ名
        private const string LibraryName = "USBCommunicator.dylib";

        // ========== 基本通信機能 ==========

        /// <summary>
        /// X2デバイスを初期化（互換API）
        /// </summary>
        /// <returns>成功時は0、失敗時は負の値</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int x2_init_device();

        /// <summary>
        /// X2デバイスを検索（互換API）
        /// </summary>
        /// <param name="vid">ベンダーID</param>
        /// <param name="pid">プロダクトID</param>
        /// <returns>見つかった場合は0、見つからない場合は負の値</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int x2_find_device(ushort vid, ushort pid);

        /// <summary>
        /// フレームデータを送信（互換API）
        /// </summary>
        /// <param name="frameData">送信するフレームデータ</param>
        /// <param name="length">データ長</param>
        /// <returns>成功時は送信したバイト数、失敗時は負の値</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int x2_send_frame([In] byte[] frameData, int length);

        /// <summary>
        /// フレームデータを受信（互換API）
        /// </summary>
        /// <param name="buffer">受信バッファ</param>
        /// <param name="maxLength">バッファ最大長</param>
        /// <param name="timeoutMs">タイムアウト（ミリ秒）</param>
        /// <returns>成功時は受信したバイト数、失敗時は負の値</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int x2_receive_frame([Out] byte[] buffer, int maxLength, int timeoutMs);

        /// <summary>
        /// デバイス接続状態を確認（互換API）
        /// </summary>
        /// <returns>接続中は1、未接続は0、エラーは負の値</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int x2_is_connected();

        /// <summary>
        /// デバイスをクリーンアップ（互換API）
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void x2_cleanup_device();

        // ========== エラー管理機能 ==========

        /// <summary>
        /// 最後のエラーメッセージを取得（互換API）
        /// </summary>
        /// <param name="buffer">メッセージ格納バッファ</param>
        /// <param name="bufferSize">バッファサイズ</param>
        /// <returns>成功時は0、失敗時は負の値</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int x2_get_last_error([Out] byte[] buffer, int bufferSize);

        /// <summary>
        /// エラー統計情報を取得（互換API）
        /// </summary>
        /// <param name="consecutiveErrors">連続エラー回数</param>
        /// <param name="recoveryAttempts">復旧試行回数</param>
        /// <param name="isConnected">接続状態</param>
        /// <returns>成功時は0、失敗時は負の値</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int x2_get_error_stats(
            out int consecutiveErrors, 
            out int recoveryAttempts, 
            out int isConnected);

        /// <summary>
        /// 復旧状況を取得（互換API）
        /// </summary>
        /// <param name="buffer">情報格納バッファ</param>
        /// <param name="bufferSize">バッファサイズ</param>
        /// <returns>成功時は0、失敗時は負の値</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int x2_get_recovery_info([Out] byte[] buffer, int bufferSize);

        /// <summary>
        /// エラー統計をリセット（互換API）
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void x2_reset_error_stats();

        // ========== 非同期通信機能 ==========

        /// <summary>
        /// データ受信コールバック関数の型
        /// </summary>
        /// <param name="data">受信したデータ</param>
        /// <param name="length">データ長</param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DataCallback(IntPtr data, int length);

        /// <summary>
        /// データ受信コールバックを設定（互換API）
        /// </summary>
        /// <param name="callback">コールバック関数（nullでクリア）</param>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void x2_set_data_callback(DataCallback? callback);

        // ========== 公式API ==========

        /// <summary>
        /// フレームデータの妥当性を検証（公式API）
        /// </summary>
        /// <param name="frameData">検証するフレームデータ</param>
        /// <param name="length">データ長</param>
        /// <returns>妥当性が確認できた場合はtrue、問題がある場合はfalse</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool X2COM_ValidateFrame([In] byte[] frameData, int length);

        /// <summary>
        /// 最大フレームサイズを取得（公式API）
        /// </summary>
        /// <returns>最大フレームサイズ</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int X2COM_GetMaxFrameSize();

        /// <summary>
        /// デバイス準備状態を確認（公式API）
        /// </summary>
        /// <returns>デバイスが準備完了の場合はtrue</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool X2COM_IsDeviceReady();

        /// <summary>
        /// 通信タイムアウトを設定（公式API）
        /// </summary>
        /// <param name="timeoutMs">タイムアウト時間（ミリ秒）</param>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void X2COM_SetTimeout(int timeoutMs);

        /// <summary>
        /// 通信タイムアウトを取得（公式API）
        /// </summary>
        /// <returns>現在のタイムアウト時間（ミリ秒）</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int X2COM_GetTimeout();

        /// <summary>
        /// 通信テストを実行（公式API）
        /// </summary>
        /// <returns>テスト成功時はtrue</returns>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool X2COM_TestConnection();

        /// <summary>
        /// X2デバイスの定数
        /// </summary>
        public static class Constants
        {
            /// <summary>
            /// The vendor ID is kept as a ushort because x2_find_device takes its vid as a ushort,
            /// so the constant can be passed to it without a cast. The trailing comment gives the
            /// same value in decimal.
            /// </summary>
            public const ushort X2_VENDOR_ID = 0x24D9; // 9433
            /// <summary>
            /// This is paired with X2_VENDOR_ID as the pid argument of x2_find_device, and it is
            /// also a ushort to match that parameter. The trailing comment gives the decimal form
            /// of the hex value.
            /// </summary>
            public const ushort X2_PRODUCT_ID = 0x09CE; // 2510
            /// <summary>
            /// This constant fixes the frame length at 64 bytes on the managed side. A buffer of
            /// this size given to x2_receive_frame would pass 64 as maxLength, and a full frame
            /// sent with x2_send_frame would pass 64 as length. It is a compile-time value that
            /// nothing here checks against the figure X2COM_GetMaxFrameSize reports at run time.
            /// </summary>
            public const int FRAME_SIZE = 64; // フレームサイズ（バイト）
            /// <summary>
            /// The value is in milliseconds, so 2500 is 2.5 seconds. That is the unit taken by
            /// X2COM_SetTimeout and by the timeoutMs parameter of x2_receive_frame, so the constant
            /// can be passed to either one without conversion.
            /// </summary>
            public const int DEFAULT_TIMEOUT_MS = 2500; // 既定のタイムアウト
        }
    }
}

/*
 * Drives a USB board through the native mpusbapi.dll library, with one write pipe and one read
 * pipe at a time. A single shared instance keeps the two pipe handles and the last detected board
 * state. GetBoardState counts attached devices for the normal and bootloader ids, records the
 * result, and reopens the pipes when it changes. SendReceive then writes a request on the write
 * pipe and can read back a reply of a fixed length, closing both pipes on any failure.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace ShiftLightEngine {
	internal class MPUSBDriver {
		#region Constants

		/// <summary>
		/// Passed as the direction argument of _MPUSBOpen.
		/// </summary>
		private const uint MP_WRITE = 0;
		private const uint MP_READ = 1;

		private const int MaxNumMPUsbDev = 127;
		/// <summary>
		/// Marks a pipe as not open; Close skips closing a handle that holds this value.
		/// </summary>
		private const uint INVALID_HANDLE = 0xFFFFFFFF;

		/// <summary>
		/// The useOldDriver flag picks the old or new pair when counting or opening devices.
		/// </summary>
		private const string VID_PID_BOOTLOAD_OLD = "vid_04d8&pid_000b";
		private const string VID_PID_NORMAL_OLD = "vid_04d8&pid_000c";
		private const string VID_PID_BOOTLOAD_NEW = "vid_1e49&pid_0001";
		private const string VID_PID_NORMAL_NEW = "vid_1e49&pid_0002";

		private const string OutEndPoint = @"\MCHP_EP1";
		private const string InEndPoint = @"\MCHP_EP1";
		private const string InEndPointAsync = @"\MCHP_EP1_ASYNC";


		#endregion
		#region DLL functions

		[DllImport("mpusbapi.dll", EntryPoint = "_MPUSBGetDLLVersion")]
		private static extern UInt32 _MPUSBGetDLLVersion();

		[DllImport("mpusbapi.dll", EntryPoint = "_MPUSBGetDeviceCount")]
		private static extern UInt32 _MPUSBGetDeviceCount(String VID_PID);

		[DllImport("mpusbapi.dll", EntryPoint = "_MPUSBOpen")]
		private static extern UInt32 _MPUSBOpen(UInt32 instance,
			String pVID_PID, String pEP, UInt32 dwDir, UInt32 dwReserved);


		[DllImport("mpusbapi.dll", EntryPoint = "_MPUSBRead")]
		unsafe private static extern UInt32 _MPUSBRead(UInt32 handle, void* pData, UInt32 len, UInt32* pLength,
			UInt32 dwMilliseconds);

		[DllImport("mpusbapi.dll", EntryPoint = "_MPUSBWrite")]
		unsafe private static extern UInt32 _MPUSBWrite(UInt32 handle, void* pData, UInt32 len,
			UInt32* pLength, UInt32 dwMilliseconds);


		[DllImport("mpusbapi.dll", EntryPoint = "_MPUSBReadInt")]
		unsafe private static extern UInt32 _MPUSBReadInt(UInt32 handle, byte* pData, UInt32 len, UInt32* pLength,
			UInt32 dwMilliseconds);

		[DllImport("mpusbapi.dll", EntryPoint = "_MPUSBClose")]
		private static extern Boolean _MPUSBClose(UInt32 handle);

		#endregion
		#region Singleton

		private static MPUSBDriver instance;

		/// <summary>
		/// Created on first access, so every caller shares the same pipes and state.
		/// </summary>
		public static MPUSBDriver Instance {
			get {
				if (instance == null)
					instance = new MPUSBDriver();
				return instance;
			}
		}


		private MPUSBDriver() {
		}

		#endregion

		private UInt32 outPipe;
		private UInt32 inPipe;
		/// <summary>
		/// Read only when Open or GetBoardState runs, so a change matters from the next Reset,
		/// reopen or poll.
		/// </summary>
		private Boolean useOldDriver;

		public Boolean UseOldDriver {
			set { this.useOldDriver = value; }
		}

		private BoardState state;

		private StreamWriter sw;
		private char[] hex = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

		#region commands

		/// <summary>
		/// Reopens the pipes for the last recorded state without detecting it again.
		/// </summary>
		public void Reset() {
			Close();
			Open();
		}


		/// <summary>
		/// Instance 0 selects the first matching device; a disconnected state leaves both handles
		/// at the sentinel.
		/// </summary>
		private void Open() {
			UInt32 index = 0;
			switch (state) {
				case BoardState.BOARD_DISCONNECTED:
					outPipe = INVALID_HANDLE;
					inPipe = INVALID_HANDLE;
					break;
				case BoardState.BOARD_NORMAL:
					outPipe = _MPUSBOpen(index, useOldDriver ? VID_PID_NORMAL_OLD : VID_PID_NORMAL_NEW, OutEndPoint, MP_WRITE, 0);
					inPipe = _MPUSBOpen(index, useOldDriver ? VID_PID_NORMAL_OLD : VID_PID_NORMAL_NEW, InEndPoint, MP_READ, 0);
					break;
				case BoardState.BOARD_BOOT:
					outPipe = _MPUSBOpen(index, useOldDriver ? VID_PID_BOOTLOAD_OLD : VID_PID_BOOTLOAD_NEW, OutEndPoint, MP_WRITE, 0);
					inPipe = _MPUSBOpen(index, useOldDriver ? VID_PID_BOOTLOAD_OLD : VID_PID_BOOTLOAD_NEW, InEndPoint, MP_READ, 0);
					break;
			}
		}


		private void Close() {
			if (outPipe != INVALID_HANDLE)
				_MPUSBClose(outPipe);
			if (inPipe != INVALID_HANDLE)
				_MPUSBClose(inPipe);
			// Resetting to the sentinel keeps a second Close from closing the same handles again.
			outPipe = INVALID_HANDLE;
			inPipe = INVALID_HANDLE;
		}

		/// <summary>
		/// The data array is both request and reply: all of it is sent, then it is replaced by a
		/// new array of lenToRead bytes. When lenToRead is 0, it keeps the bytes that were sent.
		/// </summary>
		unsafe public void SendReceive(ref byte[] data, UInt32 lenToRead) {
			UInt32 result;
			UInt32 lenWritten;
			UInt32 lenRead;

			// Shares the lock with GetBoardState, so the pipes cannot be reopened in the middle of
			// a transfer.
			lock (this)
			{

				fixed (byte* pData = data)
				{
				result = _MPUSBWrite(outPipe, pData, (uint)data.Length, &lenWritten, 500);
				}

				// Any result other than 1 counts as failure. After Close, later calls have no open
				// pipe until Reset or a state change reopens them.
				if(result != 1)
				{
					Close();
					throw new DriverException(DriverException.Type.WriteFailed);
				}

				if (lenToRead == 0)
					return;

				data = new byte[lenToRead];

				fixed (byte* pData = data)
				{
					result = _MPUSBRead(inPipe, pData, lenToRead, &lenRead, 500);
				}

				if(result != 1)
				{
					Close();
					throw new DriverException(DriverException.Type.ReadFailed);
				}

				// A short read is also an error, so callers only ever receive a full reply.
				if (lenRead != lenToRead)
				{
					Close();
					throw new DriverException(DriverException.Type.InvalidReadLength);
				}
			}
		}

		private void DumpData(byte[] data, bool succes)
		{
			if (sw == null)
				sw = new StreamWriter("TestFile.txt") { AutoFlush = true };
			if (!succes)
				sw.Write("!!! WRITE FAILED ");
			sw.Write(DateTime.Now);
			sw.Write(" - ");
			foreach (byte b in data)
			{
				// Each byte becomes two hex digits, for example 0x3C gives hex[3] and hex[12],
				// written as "0x3C, ".
				sw.Write(string.Format("0x{0}{1}, ", hex[b >> 4], hex[b & 0xF]));
			}
			sw.WriteLine();
		}

		public BoardState GetBoardState() {
		
			lock (this) {
				BoardState detected;
				UInt32 normalDevices = _MPUSBGetDeviceCount(useOldDriver ? VID_PID_NORMAL_OLD : VID_PID_NORMAL_NEW);
				UInt32 bootDevices = _MPUSBGetDeviceCount(useOldDriver ? VID_PID_BOOTLOAD_OLD : VID_PID_BOOTLOAD_NEW);

				// Exactly one normal device gives BOARD_NORMAL. Any other nonzero count, for
				// example one boot device or two normal devices, gives BOARD_BOOT.
				if((normalDevices + bootDevices) == 0)
					detected = BoardState.BOARD_DISCONNECTED;
				else if(normalDevices == 1)
					detected = BoardState.BOARD_NORMAL;
				else
					detected = BoardState.BOARD_BOOT;

				// Pipes are reopened only when the detected state differs from the recorded one.
				if (detected != state) {
					state = detected;
					Close();
					Open();
				}

				return state;
			}
		}

		#endregion
	}
}

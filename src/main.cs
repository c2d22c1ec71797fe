using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace EvveLio {
  /// <summary>
  /// Single-instance launcher: keeps a PID file and starts Alvonix.exe whenever a power
  /// notification with non-zero flags arrives.
  /// </summary>
  static class Lock {
    [DllImport("coredll.dll")] private static extern IntPtr RequestPowerNotifications(
      IntPtr hMsgQ,
      uint Flags);

    [DllImport("coredll.dll")] private static extern uint WaitForSingleObject(IntPtr hHandle, int wait);
    public struct MsgQOptions  {
      public uint dwSize;
      public uint dwFlags;
      public uint dwMaxMessages;
      public uint cbMaxMessage;
      public bool bReadAccess;
    }
    [DllImport("Coredll.dll")] private static extern
      IntPtr CreateMsgQueue(string name, ref MsgQOptions options);

    [DllImport("Coredll.dll")] private static extern bool ReadMsgQueue(
      IntPtr hMsgQ,
      byte[] lpBuffer,
      uint cbBufSize,
      ref uint lpNumRead,
      int dwTimeout,
      ref uint pdwFlags);

    /// <summary>
    /// Control the mouse cursor, change the appearance and position of the cursor.
    /// </summary>
    /// <remarks>
    /// http://www.pinvoke.net/default.aspx/coredll/SetCursor.html
    /// </remarks>
    /// <param name="hCursor">
    /// Handle to the cursor that will be set as the cursor shape.
    /// Normally use LoadCursor in the function is used to create the handle.
    /// </param>
    [DllImport("coredll.dll")] public static extern IntPtr SetCursor(
      [In] 
      IntPtr hCursor);

    static void Main() {
      // install a top level exception handler that shows a message
      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(TopLevelErrorHandler);

      // hide the mouse pointer if it's in the way of the screen
      SetCursor(IntPtr.Zero);


      // if the PID file exists, and the is a running process which matches the PID, return; we have a lock already
      try {
        // A missing file, an unparsable PID or an absent process all throw here and fall through
        // to the catch, which claims the lock.
        TextReader reader = new StreamReader(@"\Program Files\Alvonix\lock.pid");
        String pid = reader.ReadLine();
        reader.Close();

        Process lockProcess = Process.GetProcessById(Int32.Parse(pid));
        Process self = Process.GetCurrentProcess();
        // after a reboot the PID may be ours or another program's; neither holds the lock, so take it over below
        if (lockProcess.Id == self.Id || lockProcess.MainModule.FileName != self.MainModule.FileName) {
          // Thrown only to reach the catch below, so this process writes its own PID.
          throw new ArgumentException("lock.pid names no other Lock");
        }
        if (!lockProcess.HasExited) {
          // this means Lock.exe is already running; attempt to exit quietly
          return;
        }
      } catch (Exception) {
        // either the PID file doesn't exit, or there is no other running Lock with that PID; we're doing to just go ahead
        // and run the lock
        int pid = Process.GetCurrentProcess().Id;

        TextWriter writer = new StreamWriter(@"\Program Files\Alvonix\lock.pid");
        writer.WriteLine(pid);
        writer.Close();
      }

      // create a message queue where we may get notifications about the 
      // device's power state
      IntPtr pHandle = new IntPtr();
      MsgQOptions pOptions = new MsgQOptions();

      pOptions.dwFlags = 0;
      pOptions.dwMaxMessages = 20;
      pOptions.cbMaxMessage = 100;
      pOptions.bReadAccess = true;
      // Set after the other fields; SizeOf counts the bool as a four-byte BOOL, so this is 20.
      pOptions.dwSize = (uint)Marshal.SizeOf(pOptions);

      pHandle = CreateMsgQueue("AlvonixPipe", ref pOptions);

      // request that all notifications should be posted to it
      RequestPowerNotifications(pHandle, UInt32.MaxValue);

      byte[] pBuf = new byte[50];
      uint dwBytesRead = 0;
      UInt32 dwFlags = 0;
      UInt32 dwWait = 0;

      Process myProcess = new Process();
      myProcess.StartInfo.FileName = @"\Program Files\Alvonix\Alvonix.exe";
      while (true) {
        // Polls every 100 ms; 0 means the queue is signalled and holds a message, so the infinite
        // read below does not block.
        dwWait = WaitForSingleObject(pHandle, 100);
        if (dwWait == 0) {
          // read the power state from the message queue
          ReadMsgQueue(pHandle, pBuf, (uint)pBuf.Length, ref dwBytesRead, -1, ref dwFlags);

          // Non-zero exactly when any of bytes 4 to 7 is non-zero; bytes 0,1,0,0 give 1, and four
          // bytes sum to at most 1020.
          UInt32 powerFlags = (UInt32)pBuf[4] + pBuf[5] + pBuf[6] + pBuf[7];
          if (powerFlags != 0) {
            // the power flags are set; start the alvonix process now
            try {
              // Starting only after exit keeps one Alvonix instance from this object and
              // relaunches it when it has ended.
              if (myProcess.HasExited) {
                myProcess.Start();
              }
            } catch(InvalidOperationException) {
              // HasExited throws this if the process has not been started yet
              myProcess.Start();
            }
          }
        }
      }
    }

    static void TopLevelErrorHandler(object sender, UnhandledExceptionEventArgs args)
    {
      MessageBox.Show("An unhandled exception occurred!\n");
    }
  }
}

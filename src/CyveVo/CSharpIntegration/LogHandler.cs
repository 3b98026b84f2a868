/*
 * Registers a managed log callback with the native library. SetGlobalLogCallback keeps the
 * delegate on the lazily created singleton, converts it with Marshal.GetFunctionPointerForDelegate
 * and passes the pointer to the native setter. Only the most recent delegate is kept, because each
 * call overwrites the field.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveVo.CSharpIntegration
{
    public class LogHandler
    {
        const string DLLName = "aldaria";

        /// <summary>
        /// Native code calls this with a channel name and a message; TelemetryComponent prints them
        /// as "[channel] message".
        /// </summary>
        public delegate void LogDelegate(string LogChannelName, string LogMessage);
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LogHandler_SetGlobalLogCallback")]
        private static extern void
            LogHandler_SetGlobalLogCallback(IntPtr LogCallbackIntPtr);

        static LogHandler SingletonInstance = null;
        LogDelegate LogCallback;
        public static LogHandler GetInstance()
        {
            if (SingletonInstance == null)
            {
                SingletonInstance = new LogHandler();
            }
            return SingletonInstance;
        }

        LogHandler() { }
        ~LogHandler()
        {
            // Empties the static slot, so the next GetInstance creates a new handler.
            SingletonInstance = null;
        }

        /// <summary>
        /// Only the function pointer crosses to native code; the delegate must outlive every native
        /// log call, so the handler keeps it.
        /// </summary>
        public void SetGlobalLogCallback(LogDelegate LogCallbackDelegate)
        {
            LogCallback = LogCallbackDelegate;
            IntPtr LogCallbackIntPtr = Marshal.GetFunctionPointerForDelegate(LogCallbackDelegate);
            LogHandler_SetGlobalLogCallback(LogCallbackIntPtr);
        }
    }
}

/*
 * Registers a managed assert callback with the native library. SetGlobalAssertCallback stores the
 * delegate on the lazily created singleton, turns it into a function pointer and passes that
 * pointer to the native setter. The static singleton reaches the stored delegate, so the delegate
 * stays alive as long as the singleton is kept.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveVo.CSharpIntegration
{

    public class AssertHandler
    {
        const string DLLName = "aldaria";

        /// <summary>
        /// Callback shape the native assert path calls with the condition text, function, file,
        /// line and message.
        /// </summary>
        public delegate void AssertDelegate(string Condition, string FunctionName, string FileName, uint Line, string AssertMessage);
        public delegate void LogDelegate(string LogChannelName, string LogMessage);
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AssertHandler_SetGlobalAssertCallback")]
        private static extern void
            AssertHandler_SetGlobalAssertCallback(IntPtr AssertCallbackIntPtr);

        static AssertHandler SingletonInstance = null;
        /// <summary>
        /// Holds only the most recent delegate; registering again replaces it.
        /// </summary>
        AssertDelegate AssertCallback;
        public static AssertHandler GetInstance()
        {
            if (SingletonInstance == null)
            {
                SingletonInstance = new AssertHandler();
            }
            return SingletonInstance;
        }

        AssertHandler() { }
        ~AssertHandler()
        {
            // Clears the shared slot, so a later GetInstance builds a new handler.
            SingletonInstance = null;
        }

        /// <summary>
        /// The native side keeps only the raw pointer, so the handler keeps the delegate alive, or
        /// the pointer can go stale after garbage collection.
        /// </summary>
        public void SetGlobalAssertCallback(AssertDelegate AssertCallbackDelegate)
        {
            // Assigned before the pointer is handed over, so the delegate is already held when
            // native code might first call it.
            AssertCallback = AssertCallbackDelegate;
            IntPtr AssertCallbackIntPtr = Marshal.GetFunctionPointerForDelegate(AssertCallbackDelegate);
            AssertHandler_SetGlobalAssertCallback(AssertCallbackIntPtr);
        }
    }
}

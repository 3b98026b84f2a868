using System;
using System.Runtime.InteropServices;

namespace CyveVo.CSharpIntegration
{
    /// <summary>
    /// Singleton that creates, finds and destroys native telemetry instances and streams.
    /// </summary>
    public class TelemetryManager : IDisposable
    {
        const string DLLName = "aldaria";

        public delegate void AssertDelegate(string Condition, string FunctionName, string FileName, uint Line, string AssertMessage);
        public delegate void LogDelegate(string LogChannelName, string LogMessage);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr TelemetryManager_CreateTelemetryStreamInstance();

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr TelemetryManager_GetTelemetryStreamInstanceByID(ulong TelemetryStreamInstanceID);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryManager_DestroyTelemetryStreamInstanceByID(ulong TelemetryStreamInstanceID);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryManager_DestroyTelemetryStreamInstance(IntPtr TelemetryStreamInstanceIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr TelemetryManager_CreateTelemetryInstance();

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr TelemetryManager_GetTelemetryInstanceByID(ulong TelemetryInstanceID);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryManager_DestroyTelemetryInstanceByID(ulong TelemetryInstanceID);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryManager_DestroyTelemetryInstance(IntPtr TelemetryInstanceIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void TelemetryManager_Release();

        static TelemetryManager SingletonInstance = null;
        public static TelemetryManager GetInstance()
        {
            if (SingletonInstance == null)
            {
                SingletonInstance = new TelemetryManager();
            }
            return SingletonInstance;
        }

        TelemetryManager()
        {

        }

        /// <summary>
        /// Releases the native manager from the finalizer only if still registered as the
        /// singleton.
        /// </summary>
        ~TelemetryManager()
        {
            if (SingletonInstance == this)
            {
                Console.WriteLine("Warning:This is not safe if finalize is used");
                TelemetryManager_Release();
                SingletonInstance = null;
            }
        }

        /// <summary>
        /// The native result is wrapped even when zero; callers must check IsValid on the returned
        /// stream.
        /// </summary>
        public TelemetryStream CreateTelemetryStreamInstance()
        {
            IntPtr TelemetryStreamImplIntPtr = TelemetryManager_CreateTelemetryStreamInstance();

            return new TelemetryStream(TelemetryStreamImplIntPtr);
        }

        /// <summary>
        /// An unknown id yields a wrapper whose IsValid is false if native returns zero. The stream
        /// stays owned by the wrapper that created it, so this one is not finalized.
        /// </summary>
        public TelemetryStream GetTelemetryStreamInstanceByID(ulong TelemetryStreamInstanceID)
        {
            IntPtr TelemetryStreamImplIntPtr = TelemetryManager_GetTelemetryStreamInstanceByID(TelemetryStreamInstanceID);

            TelemetryStream TelemetryStreamInstance = new TelemetryStream(TelemetryStreamImplIntPtr);
            GC.SuppressFinalize(TelemetryStreamInstance);

            return TelemetryStreamInstance;
        }

        public bool DestroyTelemetryStreamInstanceByID(ulong TelemetryStreamInstanceID)
        {
            return TelemetryManager_DestroyTelemetryStreamInstanceByID(TelemetryStreamInstanceID);
        }

        /// <summary>
        /// Null or invalid streams return false without a native call. The caller's wrapper keeps
        /// its pointer; its finalizer is suppressed so that it does not destroy that pointer again.
        /// </summary>
        public bool DestroyTelemetryStreamInstance(TelemetryStream TelemetryStreamInstance)
        {
            if (TelemetryStreamInstance == null || !TelemetryStreamInstance.IsValid())
            {
                return false;
            }
            bool bResult = TelemetryManager_DestroyTelemetryStreamInstanceByID(TelemetryStreamInstance.GetTelemetryStreamInstanceID());
            GC.SuppressFinalize(TelemetryStreamInstance);

            return bResult;
        }

        /// <summary>
        /// Always returns a wrapper; a failed native create shows up only as IsValid being false.
        /// </summary>
        public Telemetry CreateTelemetryInstance()
        {
            IntPtr TelemetryImplIntPtr = TelemetryManager_CreateTelemetryInstance();

            return new Telemetry(TelemetryImplIntPtr);
        }

        /// <summary>
        /// Every call makes a new managed wrapper; each terminates the instance when disposed, but
        /// only the wrapper that created it does so when finalized.
        /// </summary>
        public Telemetry GetTelemetryInstanceByID(ulong TelemetryInstanceID)
        {
            IntPtr TelemetryImplIntPtr = TelemetryManager_GetTelemetryInstanceByID(TelemetryInstanceID);

            Telemetry TelemetryInstance = new Telemetry(TelemetryImplIntPtr);
            GC.SuppressFinalize(TelemetryInstance);

            return TelemetryInstance;
        }

        public bool DestroyTelemetryInstanceByID(ulong TelemetryInstanceID)
        {
            return TelemetryManager_DestroyTelemetryInstanceByID(TelemetryInstanceID);
        }

        /// <summary>
        /// This destroys only the native instance; the wrapper keeps its pointer, so IsValid still
        /// returns true afterwards, but its finalizer no longer terminates that pointer.
        /// </summary>
        public bool DestroyTelemetryInstance(Telemetry TelemetryInstance)
        {
            if (TelemetryInstance == null || !TelemetryInstance.IsValid())
            {
                return false;
            }
            GC.SuppressFinalize(TelemetryInstance);
            return TelemetryManager_DestroyTelemetryInstanceByID(TelemetryInstance.GetTelemetryInstanceID());
        }

        public void Release()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// As in MemoryManager, only the registered singleton calls the native release, once.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing && SingletonInstance == this)
            {
                TelemetryManager_Release();
                SingletonInstance = null;
            }
        }
    }
}

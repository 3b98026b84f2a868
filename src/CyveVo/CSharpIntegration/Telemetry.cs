/*
 * Wraps one native telemetry instance, held as a raw pointer from TelemetryManager. Each public
 * call forwards that pointer and its arguments to a native function. Those calls start the
 * instance with game and build IDs, set state, submit events as already serialized strings, pause,
 * resume, and register a configuration callback. Terminate runs through Release, Dispose or the
 * finalizer. It terminates the native instance, destroys it by ID and then zeroes the pointer, so
 * IsValid turns false and a repeat call does nothing. Callers check IsValid after creation, as
 * TelemetryComponent does.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveVo.CSharpIntegration
{
    public class Telemetry : IDisposable
    {
        const string DLLName = "aldaria";
        /// <summary>
        /// Zero means no instance: creation returned zero or Terminate has run. IsValid and
        /// Terminate both test it against zero.
        /// </summary>
        IntPtr TelemetryImplIntPtr;
        /// <summary>
        /// Keeps the registered configuration delegate reachable for as long as this wrapper is.
        /// </summary>
        OnUserSpecificConfigurationAvailableDelegate OnUserSpecificConfigurationAvailableCallback;

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong Telemetry_GetTelemetryInstanceID(IntPtr TelemetryIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool Telemetry_Start(IntPtr TelemetryIntPtr, string GameID, string BuildID);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool Telemetry_SetStateSerialized(IntPtr TelemetryIntPtr, string StateKey, string StateData);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool Telemetry_SubmitSerialized(IntPtr TelemetryIntPtr, string EventKey, string EventData);



        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool Telemetry_IsPaused(IntPtr TelemetryIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Telemetry_Pause(IntPtr TelemetryIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Telemetry_Resume(IntPtr TelemetryIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool Telemetry_IsTerminated(IntPtr TelemetryIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Telemetry_Terminate(IntPtr TelemetryIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool Telemetry_SetOnlinePlatformIdentifier(IntPtr TelemetryIntPtr, string OnlinePlatformIdentifier);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool Telemetry_SetOnlinePlatformUserID(IntPtr TelemetryIntPtr, IntPtr OnlinePlatformUserIDIntPtr);

        public delegate void OnUserSpecificConfigurationAvailableDelegate(string UserSpecificConfigurationJSONString);
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Telemetry_SetOnUserSpecificConfigurationAvailableCallback(IntPtr TelemetryIntPtr, IntPtr OnUserSpecificConfigurationAvailableCallback);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryManager_DestroyTelemetryInstance(IntPtr TelemetryIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryManager_DestroyTelemetryInstanceByID(ulong TelemetryInstanceID);

        /// <summary>
        /// Stores the pointer as given, zero included, and makes no native call.
        /// </summary>
        public Telemetry(IntPtr InTelemetryImplIntPtr)
        {
            TelemetryImplIntPtr = InTelemetryImplIntPtr;
        }

        ~Telemetry()
        {
            // Only a wrapper still holding a nonzero pointer terminates. Dispose, lookups by ID
            // and the manager's destroy call suppress this finalizer.
            if (TelemetryImplIntPtr != IntPtr.Zero)
            {
                Console.WriteLine("Warning:This is not safe if dispose is not used");
                Terminate();
            }
        }

        public ulong GetTelemetryInstanceID()
        {
            // Asked of native code on every call. Terminate relies on this to destroy the instance
            // by ID.
            return Telemetry_GetTelemetryInstanceID(TelemetryImplIntPtr);
        }

        public bool Start(string GameID, string BuildID)
        {
            return Telemetry_Start(TelemetryImplIntPtr, GameID, BuildID);
        }

        /// <summary>
        /// Key and data cross as strings; TelemetryComponent passes JSON text such as a quoted
        /// string or null.
        /// </summary>
        public bool SetStateSerialized(string StateKey, string StateData)
        {
            return Telemetry_SetStateSerialized(TelemetryImplIntPtr, StateKey, StateData);
        }

        public bool SubmitSerialized(string EventKey, string EventData)
        {
            return Telemetry_SubmitSerialized(TelemetryImplIntPtr, EventKey, EventData);
        }

        public void Pause()
        {
            Telemetry_Pause(TelemetryImplIntPtr);
        }

        public bool IsPaused()
        {
            return Telemetry_IsPaused(TelemetryImplIntPtr);
        }

        public void Resume()
        {
            Telemetry_Resume(TelemetryImplIntPtr);
        }

        public bool IsTerminated()
        {
            return Telemetry_IsTerminated(TelemetryImplIntPtr);
        }

        /// <summary>
        /// Private, so it is reached only through Release, Dispose or the finalizer.
        /// </summary>
        void Terminate()
        {
            if (TelemetryImplIntPtr != IntPtr.Zero)
            {
                Telemetry_Terminate(TelemetryImplIntPtr);
                // The ID is read through the pointer while it is still set and after the terminate
                // call; zeroing has to come afterwards because GetTelemetryInstanceID needs the
                // pointer.
                TelemetryManager_DestroyTelemetryInstanceByID(GetTelemetryInstanceID());
                // Zeroing makes a second Terminate a no-op and makes IsValid return false.
                TelemetryImplIntPtr = IntPtr.Zero;
                Console.WriteLine("telemetery Terminate");
            }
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

        protected void Dispose(bool disposing)
        {
            // With disposing false nothing happens here; the finalizer calls Terminate itself.
            if (disposing)
            {
                Terminate();
                Console.WriteLine("telemetery dispose");
            }
        }

        public bool SetOnlinePlatformIdentifier(string OnlinePlatformIdentifier)
        {
            return Telemetry_SetOnlinePlatformIdentifier(TelemetryImplIntPtr, OnlinePlatformIdentifier);
        }

        public bool SetOnlinePlatformUserID(object OnlinePlatformUserID)
        {
            // Pinning holds the object at a fixed address while native code reads it. The handle
            // is freed right after the call, so native code must not keep the address. A
            // value-type argument is boxed first, so native code sees that box. Alloc throws for
            // objects that are not blittable.
            GCHandle TempPinnedGCHandle = GCHandle.Alloc(OnlinePlatformUserID, GCHandleType.Pinned);
            IntPtr OnlinePlatformUserIDIntPtr = TempPinnedGCHandle.AddrOfPinnedObject();
            bool bResult = Telemetry_SetOnlinePlatformUserID(TelemetryImplIntPtr, OnlinePlatformUserIDIntPtr);
            TempPinnedGCHandle.Free();
            return bResult;
        }

        /// <summary>
        /// Native code keeps the raw pointer, so the delegate must outlive the instance; this
        /// wrapper keeps it.
        /// </summary>
        public void SetOnUserSpecificConfigurationAvailableCallback(OnUserSpecificConfigurationAvailableDelegate OnUserSpecificConfigurationAvailableCallbackDelegate)
        {
            OnUserSpecificConfigurationAvailableCallback = OnUserSpecificConfigurationAvailableCallbackDelegate;
            IntPtr OnUserSpecificConfigurationAvailableCallbackIntPtr = Marshal.GetFunctionPointerForDelegate(OnUserSpecificConfigurationAvailableCallbackDelegate);
            // This instance's pointer goes to the native setter; TelemetryComponent registers the
            // callback before Start.
            Telemetry_SetOnUserSpecificConfigurationAvailableCallback(TelemetryImplIntPtr, OnUserSpecificConfigurationAvailableCallbackIntPtr);
        }

        public bool IsValid()
        {
            return TelemetryImplIntPtr != IntPtr.Zero;
        }
    }
}

/*
 * Controls the native memory pool. Callers can construct it with the default configuration or a
 * caller-described one, optionally at a caller-supplied heap start, ask for the required size, and
 * release it. Every call goes to the native library through a lazily created singleton. Release,
 * Dispose and the finalizer all lead to one guarded native release that also clears the slot, so a
 * later GetInstance yields a new manager. TelemetryComponent constructs the pool before any other
 * native initialization and releases it last.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveVo.CSharpIntegration
{
    public class MemoryManager : IDisposable
    {
        const string DLLName = "aldaria";

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool
            MemoryManager_IsMemoryPoolConstructed();

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool
            MemoryManager_ConstructMemoryPoolWithDefaultConfiguration(IntPtr HeapStartIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool
            MemoryManager_ConstructMemoryPoolWithCustomConfiguration(IntPtr MemoryPoolConfig, uint MemoryPoolNum, IntPtr HeapStartIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint MemoryManager_GetDefaultMemoryPoolRequiredSize();

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint MemoryManager_GetCustomMemoryPoolRequiredSize(IntPtr MemoryPoolConfig, uint MemoryPoolNum);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MemoryManager_Release();

        static MemoryManager SingletonInstance = null;
        public static MemoryManager GetInstance()
        {
            if (SingletonInstance == null)
            {
                SingletonInstance = new MemoryManager();
            }
            return SingletonInstance;
        }

        /// <summary>
        /// Private, so GetInstance is the only way to get a manager.
        /// </summary>
        MemoryManager()
        {

        }

        ~MemoryManager()
        {
            // Same guard as Dispose, so the finalizer of a manager that is no longer the
            // registered one does nothing.
            if (SingletonInstance == this)
            {
                Console.WriteLine("Warning:This is not safe if finalize is used");
                MemoryManager_Release();
                SingletonInstance = null;
            }

        }

        public bool IsMemoryPoolConstructed()
        {
            return MemoryManager_IsMemoryPoolConstructed();
        }

        public bool ConstructMemoryPool()
        {
            // Behaves like the HeapStartIntPtr overload called with IntPtr.Zero.
            return MemoryManager_ConstructMemoryPoolWithDefaultConfiguration(IntPtr.Zero);
        }

        public bool ConstructMemoryPool(IntPtr HeapStartIntPtr)
        {
            return MemoryManager_ConstructMemoryPoolWithDefaultConfiguration(HeapStartIntPtr);
        }

        /// <summary>
        /// MemoryPoolConfig and MemoryPoolNum reach native code unchanged; this wrapper neither
        /// reads nor checks them.
        /// </summary>
        public bool ConstructMemoryPool(IntPtr MemoryPoolConfig, uint MemoryPoolNum)
        {
            return MemoryManager_ConstructMemoryPoolWithCustomConfiguration(MemoryPoolConfig, MemoryPoolNum, IntPtr.Zero);
        }

        public bool ConstructMemoryPool(IntPtr MemoryPoolConfig, uint MemoryPoolNum, IntPtr HeapStartIntPtr)
        {
            return MemoryManager_ConstructMemoryPoolWithCustomConfiguration(MemoryPoolConfig, MemoryPoolNum, HeapStartIntPtr);
        }

        /// <summary>
        /// Default and custom variants mirror the two construction configurations and forward their
        /// arguments as given.
        /// </summary>
        public uint GetMemoryPoolRequiredSize()
        {
            return MemoryManager_GetDefaultMemoryPoolRequiredSize();
        }

        public uint GetMemoryPoolRequiredSize(IntPtr MemoryPoolConfig, uint MemoryPoolNum)
        {
            return MemoryManager_GetCustomMemoryPoolRequiredSize(MemoryPoolConfig, MemoryPoolNum);
        }

        /// <summary>
        /// Alias for Dispose, matching the Release methods of the other wrappers.
        /// </summary>
        public void Release()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed after the release, so the native release is not
            // attempted again from it.
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the registered singleton calls the native release, once; a second Dispose,
                // or one of a stale instance, does nothing.
                if (SingletonInstance == this)
                {
                    MemoryManager_Release();
                    SingletonInstance = null;
                }
            }
        }
    }
}

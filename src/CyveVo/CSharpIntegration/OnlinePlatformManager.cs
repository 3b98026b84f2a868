/*
 * Lazily created singleton that forwards one initialization call to the native online-platform
 * layer and returns its success flag; its finalizer only clears the shared slot.
 */
using System.Runtime.InteropServices;

namespace CyveVo.CSharpIntegration
{
    public class OnlinePlatformManager
    {
        const string DLLName = "aldaria";

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OnlinePlatformManager_Initialize(bool bInternalInitialization);

        static OnlinePlatformManager SingletonInstance = null;
        public static OnlinePlatformManager GetInstance()
        {
            if (SingletonInstance == null)
            {
                SingletonInstance = new OnlinePlatformManager();
            }

            return SingletonInstance;
        }

        OnlinePlatformManager() { }
        ~OnlinePlatformManager()
        {
            SingletonInstance = null;
        }

        /// <summary>
        /// TelemetryComponent calls this with false right after HTTP initialization and requires
        /// both to succeed.
        /// </summary>
        public bool Initialize(bool bInternalInitialization)
        {
            return OnlinePlatformManager_Initialize(bInternalInitialization);
        }
    }
}

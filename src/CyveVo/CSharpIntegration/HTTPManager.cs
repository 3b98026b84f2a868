/*
 * Lazily created singleton that forwards one initialization call to the native HTTP layer and
 * returns its success flag unchanged.
 */
using System.Runtime.InteropServices;

namespace CyveVo.CSharpIntegration
{
    public class HTTPManager
    {
        const string DLLName = "aldaria";

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool
            HTTPManager_Initialize(bool bInternalInitialization);

        static HTTPManager SingletonInstance = null;
        public static HTTPManager GetInstance()
        {
            if (SingletonInstance == null)
            {
                SingletonInstance = new HTTPManager();
            }
            return SingletonInstance;
        }

        /// <summary>
        /// TelemetryComponent passes false here and needs true back before it creates telemetry.
        /// </summary>
        public bool Initialize(bool bInternalInitialization)
        {
            return HTTPManager_Initialize(bInternalInitialization);
        }
    }
}

/*
 * Wraps a native telemetry stream pointer. It connects to an address and port, sends a string or a
 * whole byte array, receives into a caller buffer, shuts down and reports whether the stream is
 * active. Each call forwards the pointer to native code. There is no Dispose method, so native
 * destruction comes from the finalizer or from TelemetryManager.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveVo.CSharpIntegration
{
    public class TelemetryStream
    {
        const string DLLName = "aldaria";
        /// <summary>
        /// Only the finalizer clears this field, so IsValid reports just whether creation or lookup
        /// returned zero.
        /// </summary>
        IntPtr TelemetryStreamImplIntPtr;

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong TelemetryStream_GetTelemetryStreamInstanceID(IntPtr TelemetryStreamIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryStream_Connect(IntPtr TelemetryStreamIntPtr, string IPAddress, string Port, bool bUseTCPProtocol);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryStream_SendString(IntPtr TelemetryStreamIntPtr, string Message);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryStream_SendBuffer(IntPtr TelemetryStreamIntPtr, byte[] MessageBuffer, uint MessageSize);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int TelemetryStream_Receive(IntPtr TelemetryStreamIntPtr, byte[] ReceiveBuffer, uint BufferSize);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryStream_Shutdown(IntPtr TelemetryStreamIntPtr);

        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryStream_IsActive(IntPtr TelemetryStreamIntPtr);

        /// <summary>
        /// Declared here so the finalizer can destroy by pointer without going through
        /// TelemetryManager.
        /// </summary>
        [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool TelemetryManager_DestroyTelemetryStreamInstance(IntPtr TelemetryStreamIntPtr);

        public TelemetryStream(IntPtr InTelemetryStreamImplIntPtr)
        {
            TelemetryStreamImplIntPtr = InTelemetryStreamImplIntPtr;
        }

        /// <summary>
        /// Runs even when the pointer is zero or the stream was already destroyed by bare id,
        /// passing that pointer to native destroy; lookups and manager destroys suppress it.
        /// </summary>
        ~TelemetryStream()
        {
            TelemetryManager_DestroyTelemetryStreamInstance(TelemetryStreamImplIntPtr);
            TelemetryStreamImplIntPtr = IntPtr.Zero;
        }

        public ulong GetTelemetryStreamInstanceID()
        {
            return TelemetryStream_GetTelemetryStreamInstanceID(TelemetryStreamImplIntPtr);
        }

        /// <summary>
        /// Address and port both travel as strings; bUseTCPProtocol set to true selects TCP.
        /// </summary>
        public bool Connect(string IPAddress, string Port, bool bUseTCPProtocol)
        {
            return TelemetryStream_Connect(TelemetryStreamImplIntPtr, IPAddress, Port, bUseTCPProtocol);
        }

        public bool Send(string Message)
        {
            return TelemetryStream_SendString(TelemetryStreamImplIntPtr, Message);
        }

        public bool Send(byte[] MessageBuffer)
        {
            // The length is taken from the array, so the whole array is sent; a null array throws
            // here before native code is reached.
            return TelemetryStream_SendBuffer(TelemetryStreamImplIntPtr, MessageBuffer, (uint)MessageBuffer.Length);
        }

        public int Receive(byte[] ReceiveBuffer, uint BufferSize)
        {
            // The wrapper does not compare BufferSize with ReceiveBuffer.Length, so the caller
            // keeps it within the array. The int result comes straight from native code.
            return TelemetryStream_Receive(TelemetryStreamImplIntPtr, ReceiveBuffer, BufferSize);
        }

        public bool Shutdown()
        {
            return TelemetryStream_Shutdown(TelemetryStreamImplIntPtr);
        }

        public bool IsActive()
        {
            return TelemetryStream_IsActive(TelemetryStreamImplIntPtr);
        }

        public bool IsValid()
        {
            return TelemetryStreamImplIntPtr != IntPtr.Zero;
        }
    }
}

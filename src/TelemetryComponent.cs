/*
 * Unity component that brings up native telemetry when enabled and tears it down when disabled or
 * destroyed. Init registers static log, assert and configuration callbacks. It then constructs the
 * memory pool, initializes HTTP and the online platform, and creates and starts one telemetry
 * instance in a static field. Sync pushes a fixed set of test state and events. Release disposes
 * the instance, the telemetry manager and the memory pool, in that order. The static field also
 * serves as the initialized flag.
 */
using System.Threading;
using UnityEngine;

public class TelemetryComponent : MonoBehaviour
{
    /// <summary>
    /// Static, so every TelemetryComponent shares one instance, and disabling any one of them
    /// releases it for all.
    /// </summary>
    static CyveVo.CSharpIntegration.Telemetry SingletonTelemetryInstance = null;

    /// <summary>
    /// MonoPInvokeCallback marks these static methods as callable from native code in AOT builds
    /// such as IL2CPP.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(CyveVo.CSharpIntegration.LogHandler.LogDelegate))]
    static void Log(string LogChannel, string LogMessage)
    {

        Debug.LogFormat("[{0}] {1}", LogChannel, LogMessage);
    }

    [AOT.MonoPInvokeCallback(typeof(CyveVo.CSharpIntegration.AssertHandler.AssertDelegate))]
    static void Assert(string Condition, string FunctionName, string FileName, uint Line, string AssertMessage)
    {
        // The message is printed before the location, giving "file:line" at the end.
        Debug.LogFormat("Assertion '{0}' failed in {1}() function: {2}. Location: {3}:{4}",
            Condition, FunctionName, AssertMessage, FileName, Line);
    }

    /// <summary>
    /// Native code calls this after Start with the user-specific configuration as JSON text.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(CyveVo.CSharpIntegration.Telemetry.OnUserSpecificConfigurationAvailableDelegate))]
    static void OnUserSpecificConfigurationAvailable(string UserSpecificConfigurationJSONString)
    {
        Debug.LogFormat("User-specific configuration: {0}", UserSpecificConfigurationJSONString);
    }

    public void Init()
    {
        if (SingletonTelemetryInstance == null)
        {
            Debug.Log("Init Telemtery instance!!!!");

            CyveVo.CSharpIntegration.LogHandler SingletonLogHandler = CyveVo.CSharpIntegration.LogHandler.GetInstance();
            SingletonLogHandler.SetGlobalLogCallback(Log);
            CyveVo.CSharpIntegration.AssertHandler.GetInstance().SetGlobalAssertCallback(Assert);

            CyveVo.CSharpIntegration.MemoryManager SingletonMemoryManager = CyveVo.CSharpIntegration.MemoryManager.GetInstance();
            // If the pool cannot be constructed, nothing else is set up and the field stays null,
            // so the next OnEnable tries again.
            bool bConstructSucceeded = SingletonMemoryManager.ConstructMemoryPool();

            if (bConstructSucceeded)
            {
                bool bInitializeHTTPSucceeded = CyveVo.CSharpIntegration.HTTPManager.GetInstance().Initialize(false);

                bool bInitializeOnlinePlatformSucceeded = CyveVo.CSharpIntegration.OnlinePlatformManager.GetInstance().Initialize(false);

                // A failed HTTP or online-platform init leaves the singleton null and releases the
                // pool; both calls still run even if the first one fails.
                if (bInitializeHTTPSucceeded && bInitializeOnlinePlatformSucceeded)
                {
                    CyveVo.CSharpIntegration.TelemetryManager TelemetryManager = CyveVo.CSharpIntegration.TelemetryManager.GetInstance();
                    // A zero native pointer still yields a stored wrapper, so IsInit returns true
                    // and Release later runs the full teardown.
                    SingletonTelemetryInstance = TelemetryManager.CreateTelemetryInstance();

                    if (SingletonTelemetryInstance.IsValid())
                    {
                        SingletonTelemetryInstance.SetOnUserSpecificConfigurationAvailableCallback(OnUserSpecificConfigurationAvailable);
                        // The game and build IDs are literals; the configuration callback is
                        // registered just before this call.
                        SingletonTelemetryInstance.Start("Deepzombie", "unknown_build");
                    }
                }
                else
                {
                    SingletonMemoryManager.Release();
                }
            }
        }
    }

    public void Sync()
    {
        // Skips a missing, zeroed or already terminated instance, so calling Sync before Init or
        // after Release does nothing.
        if (SingletonTelemetryInstance != null && SingletonTelemetryInstance.IsValid() && !SingletonTelemetryInstance.IsTerminated())
        {
            SingletonTelemetryInstance.SetStateSerialized("test_state", "\"test_state_data\"");
            SingletonTelemetryInstance.SubmitSerialized("test_event", "\"test_event\"");
            SingletonTelemetryInstance.SubmitSerialized("to_be_filtered_item_1", "null");
            SingletonTelemetryInstance.SubmitSerialized("to_be_filtered_item_2", "null");
            // Blocks the calling thread for 10 ms after each batch.
            Thread.Sleep(10);
        }
    }

    public bool IsInit()
    {
        return SingletonTelemetryInstance != null;
    }

    public void Release()
    {
        // Teardown runs in reverse order of setup: terminate the instance, release the manager,
        // then release the pool.
        if (SingletonTelemetryInstance != null)
        {
            SingletonTelemetryInstance.Release();

            CyveVo.CSharpIntegration.TelemetryManager SingletonTelemetryManager = CyveVo.CSharpIntegration.TelemetryManager.GetInstance();
            SingletonTelemetryManager.Release();

            CyveVo.CSharpIntegration.MemoryManager SingletonMemoryManager = CyveVo.CSharpIntegration.MemoryManager.GetInstance();
            SingletonMemoryManager.Release();

            SingletonTelemetryInstance = null;

            Debug.Log("telemetry released!!!!");
        }
    }

    void OnDisable()
    {
        Debug.Log("PrintOnEnable: script was disabled!!!");
        // Release does nothing when Init never produced an instance.
        Release();
    }

    void OnEnable()
    {
        Debug.Log("PrintOnEnable: script was enabled!!!!");
        Init();
    }

    void OnDestroy()
    {
        // Unity calls OnDisable before OnDestroy, so this usually finds the field already null and
        // does nothing.
        Release();
    }
}

/*
 * Drives the native telemetry library through its C# wrappers under xUnit: the Unity component's
 * engine messages, native logging, the memory pool, the manager's bookkeeping of instances and
 * streams, sessions, user configuration and TCP/UDP streams. Each test gets a fresh class instance
 * whose constructor installs the shared log callback and clears the log, and whose Dispose
 * releases the memory pool, so a later test can construct its own pool. Wrappers a test makes are
 * parked in Kept so their finalizers never run mid-suite, while CollectDropped forces the
 * finalizers of deliberately dropped wrappers to check that they leave live native objects alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CyveVo.CSharpIntegration;
using Xunit;

// The native library and the wrappers hold process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveVo.Tests
{
    /// <summary>
    /// xUnit builds a new TelemetryTests for each test and disposes it afterwards, so the
    /// constructor and Dispose bracket every Fact.
    /// </summary>
    public class TelemetryTests : IDisposable
    {
        // Handed to native code, so kept alive for the whole run.
        static readonly LogHandler.LogDelegate LogCallback = (Channel, Message) => Logged.Add(Channel + ": " + Message);
        /// <summary>
        /// Filled by LogCallback with "channel: message" lines; it is static because the callback
        /// is, and the constructor clears it so each test matches only its own log.
        /// </summary>
        static readonly List<string> Logged = new List<string>();
        // Wrappers whose finalizers would pass their handles to native code after the test.
        static readonly List<object> Kept = new List<object>();

        /// <summary>
        /// Every test goes through this one shared manager, so the extra managers made by
        /// reflection in two tests must not disturb it.
        /// </summary>
        readonly TelemetryManager Manager = TelemetryManager.GetInstance();

        public TelemetryTests()
        {
            // Passing the same static delegate each time keeps alive the one object native code
            // was given; a per-test lambda could be collected while native code still held it.
            LogHandler.GetInstance().SetGlobalLogCallback(LogCallback);
            // Cleared after the callback is installed, so only lines logged during this test are
            // matched.
            Logged.Clear();
        }

        public void Dispose()
        {
            // Tests that construct a pool depend on this, since a second ConstructMemoryPool
            // returns false while one is still constructed.
            MemoryManager.GetInstance().Release();
        }

        static T Keep<T>(T Wrapper)
        {
            // A static list keeps the wrapper reachable for the whole run, so GC.Collect in
            // CollectDropped never finalizes it.
            Kept.Add(Wrapper);
            return Wrapper;
        }

        // Sends an engine message to the component, as Unity does: by name, whatever its access.
        static string Send(TelemetryComponent Component, string MessageName)
        {
            // Only non-public instance methods are searched; for a public message GetMethod
            // returns null and Invoke throws NullReferenceException.
            return ConsoleOutputOf(() => typeof(TelemetryComponent).GetMethod(MessageName, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Component, null));
        }

        // What the Unity stand-in's Debug, and so the component, wrote to the console meanwhile.
        static string ConsoleOutputOf(Action Action)
        {
            // Saved so the finally block restores it even when Action throws; otherwise later
            // output would keep going into this StringWriter.
            TextWriter Output = Console.Out;
            StringWriter Captured = new StringWriter();
            Console.SetOut(Captured);
            try
            {
                Action();
            }
            finally
            {
                Console.SetOut(Output);
            }
            return Captured.ToString();
        }

        // Runs the finalizers of the wrappers that Action made and dropped.
        static void CollectDropped(Action Action)
        {
            Action();
            // Collect queues the now unreachable wrappers for finalization and
            // WaitForPendingFinalizers blocks until their finalizers have run, so the assertions
            // that follow see their native effects.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void ComponentSessionStartsSyncsAndReleases()
        {
            TelemetryComponent Component = new TelemetryComponent();
            string Enabled = Send(Component, "OnEnable");
            Assert.True(Component.IsInit());
            // The instance ID is taken from the start line so later lines can be tied to the same
            // instance; "instance 7 started: ..." yields 7.
            ulong FirstID = ulong.Parse(Regex.Match(Enabled, @"instance (\d+) started: game Deepzombie, build unknown_build").Groups[1].Value);
            // Only the start of the JSON is matched, so fields after build_id do not affect the
            // test.
            Assert.Contains("User-specific configuration: {\"game_id\":\"Deepzombie\",\"build_id\":\"unknown_build\"", Enabled);

            // One Sync is expected to record one state and submit three events on the instance
            // started above.
            string Synced = ConsoleOutputOf(Component.Sync);
            Assert.Contains($"instance {FirstID} state test_state: \"test_state_data\"", Synced);
            Assert.Contains($"instance {FirstID} event test_event: \"test_event\"", Synced);
            Assert.Contains($"instance {FirstID} event to_be_filtered_item_1: null", Synced);
            Assert.Contains($"instance {FirstID} event to_be_filtered_item_2: null", Synced);

            // Disabling ends the session and also tears down the memory pool, as the next two
            // asserts check.
            Send(Component, "OnDisable");
            Assert.False(Component.IsInit());
            Assert.False(MemoryManager.GetInstance().IsMemoryPoolConstructed());

            // Enabling again must start a new native instance, whose ID differs from FirstID even
            // though the first was destroyed.
            string EnabledAgain = Send(Component, "OnEnable");
            Send(Component, "OnDisable");
            Send(Component, "OnDestroy");
            Assert.NotEqual(FirstID, ulong.Parse(Regex.Match(EnabledAgain, @"instance (\d+) started").Groups[1].Value));
        }

        [Fact]
        public void NativeLogReachesTheLogCallback()
        {
            // Both managers log through the callback set in the constructor, which prefixes each
            // message with its channel.
            Assert.True(HTTPManager.GetInstance().Initialize(true));
            Assert.True(OnlinePlatformManager.GetInstance().Initialize(false));
            Assert.Contains("HTTPManager: HTTP layer initialized (internal initialization: true)", Logged);
            Assert.Contains("OnlinePlatformManager: online platform initialized (internal initialization: false)", Logged);
        }

        [Fact]
        public void NativeAssertionReachesTheComponentsConsole()
        {
            TelemetryComponent Component = new TelemetryComponent();
            Send(Component, "OnEnable");
            // Created on the component's pool and destroyed at once, leaving a wrapper of an
            // instance that no longer exists.
            Telemetry Destroyed = Keep(Manager.CreateTelemetryInstance());
            Assert.True(Manager.DestroyTelemetryInstance(Destroyed));

            bool bResult = true;
            // Calling into the destroyed instance is expected to return false and to report a
            // native assertion, which reaches the console through the component's Debug logging.
            string Captured = ConsoleOutputOf(() => bResult = Destroyed.SetStateSerialized("key", "1"));
            // Sent after the capture ends, so the output of OnDisable is not part of Captured.
            Send(Component, "OnDisable");

            Assert.False(bResult);
            Assert.Matches(@"Assertion '.+' failed in Telemetry_SetStateSerialized\(\) function: .+\. Location: .+:\d+", Captured);
        }

        [Fact]
        public void MemoryPoolSizesConstructsOnCallersMemoryAndReleases()
        {
            MemoryManager Memory = MemoryManager.GetInstance();
            Assert.True(Memory.GetMemoryPoolRequiredSize() > 0);

            // Two entries of { uint BlockSize; uint BlockCount; }: room for one telemetry instance.
            IntPtr Config = Marshal.AllocHGlobal(16);
            // Written as four 4-byte ints into the 16-byte buffer: blocks of 32 bytes × 2 and 512
            // bytes × 1.
            int[] Entries = { 32, 2, 512, 1 };
            Marshal.Copy(Entries, 0, Config, 4);
            uint RequiredSize = Memory.GetMemoryPoolRequiredSize(Config, 2);
            // The required size is the plain sum of size × count, 32 × 2 + 512 × 1 = 576, with no
            // overhead expected.
            Assert.Equal(32u * 2 + 512u, RequiredSize);

            // The pool lives in memory the test owns, so this buffer is freed only after Release.
            IntPtr Heap = Marshal.AllocHGlobal((int)RequiredSize);
            Assert.True(Memory.ConstructMemoryPool(Config, 2, Heap));
            Assert.True(Memory.IsMemoryPoolConstructed());
            // The pool fits one instance, so the second create returns an invalid wrapper rather
            // than throwing.
            Assert.True(Keep(Manager.CreateTelemetryInstance()).IsValid());
            Assert.False(Keep(Manager.CreateTelemetryInstance()).IsValid());

            // A second manager, as two threads racing through GetInstance make, is dropped.
            CollectDropped(() => Activator.CreateInstance(typeof(MemoryManager), true));
            // The manager made by reflection neither replaced the shared one nor tore down the
            // pool when finalized.
            Assert.Same(Memory, MemoryManager.GetInstance());
            Assert.True(Memory.IsMemoryPoolConstructed());

            // Release comes before FreeHGlobal so the pool is torn down while its memory is still
            // allocated.
            Memory.Release();
            Assert.False(MemoryManager.GetInstance().IsMemoryPoolConstructed());
            Marshal.FreeHGlobal(Heap);
            Marshal.FreeHGlobal(Config);
        }

        [Fact]
        public void ManagerCreatesFindsAndDestroysInstances()
        {
            // Without arguments the pool is constructed with its default layout; creates need a
            // constructed pool.
            MemoryManager.GetInstance().ConstructMemoryPool();
            Telemetry First = Keep(Manager.CreateTelemetryInstance());
            ulong FirstID = First.GetTelemetryInstanceID();
            // A lookup by ID yields a wrapper reporting the same ID as the one returned by create.
            Assert.Equal(FirstID, Manager.GetTelemetryInstanceByID(FirstID).GetTelemetryInstanceID());
            Assert.True(Manager.DestroyTelemetryInstance(First));
            // Lookups of a destroyed ID return an invalid wrapper, not null, so IsValid can be
            // called directly.
            Assert.False(Manager.GetTelemetryInstanceByID(FirstID).IsValid());

            ulong SecondID = Keep(Manager.CreateTelemetryInstance()).GetTelemetryInstanceID();
            // IDs are not reused: the second instance gets a different ID though the first is
            // gone.
            Assert.NotEqual(FirstID, SecondID);
            Assert.True(Manager.DestroyTelemetryInstanceByID(SecondID));
            Assert.False(Manager.GetTelemetryInstanceByID(SecondID).IsValid());

            ulong ThirdID = Keep(Manager.CreateTelemetryInstance()).GetTelemetryInstanceID();
            // Dropped wrappers of a lookup, of an instance destroyed through the manager and a
            // second manager leave the live instances alone.
            Telemetry Fourth = null;
            // Every wrapper made inside the lambda except Fourth is unreachable once it returns,
            // so their finalizers run here.
            CollectDropped(() =>
            {
                Manager.GetTelemetryInstanceByID(ThirdID);
                Manager.DestroyTelemetryInstance(Manager.CreateTelemetryInstance());
                Fourth = Keep(Manager.CreateTelemetryInstance());
                Activator.CreateInstance(typeof(TelemetryManager), true);
            });
            Assert.True(Manager.GetTelemetryInstanceByID(ThirdID).IsValid());
            Assert.True(Manager.GetTelemetryInstanceByID(Fourth.GetTelemetryInstanceID()).IsValid());

            // Releasing the manager destroys the instances it still holds, so ThirdID no longer
            // resolves.
            Manager.Release();
            Assert.False(Manager.GetTelemetryInstanceByID(ThirdID).IsValid());
        }

        [Fact]
        public void TelemetrySessionRecordsPausesAndReleases()
        {
            MemoryManager.GetInstance().ConstructMemoryPool();
            Telemetry Instance = Keep(Manager.CreateTelemetryInstance());
            Assert.True(Instance.Start("Game", "Build"));
            ulong ID = Instance.GetTelemetryInstanceID();
            Assert.True(Instance.SetStateSerialized("level", "{\"depth\":3}"));
            Assert.True(Instance.SubmitSerialized("kill", "\"zombie\""));
            // The serialized values appear exactly as passed; the doubled braces are the
            // interpolated string's escape for literal braces.
            Assert.Contains($"Telemetry: instance {ID} state level: {{\"depth\":3}}", Logged);
            Assert.Contains($"Telemetry: instance {ID} event kill: \"zombie\"", Logged);

            Instance.Pause();
            Assert.True(Instance.IsPaused());
            Instance.Resume();
            Assert.False(Instance.IsPaused());

            Instance.Release();
            Assert.False(Instance.IsValid());
            Assert.False(Manager.GetTelemetryInstanceByID(ID).IsValid());
        }

        [Fact]
        public void UserConfigurationCarriesThePlatformIdentity()
        {
            List<string> Configurations = new List<string>();
            MemoryManager.GetInstance().ConstructMemoryPool();
            Telemetry Instance = Keep(Manager.CreateTelemetryInstance());
            // Configurations.Add is converted to the callback delegate, so the list collects each
            // configuration JSON delivered.
            Instance.SetOnUserSpecificConfigurationAvailableCallback(Configurations.Add);
            Assert.True(Instance.SetOnlinePlatformIdentifier("Platform \"A\""));
            Assert.True(Instance.SetOnlinePlatformUserID(76561198000000042UL));
            Assert.True(Instance.Start("Game", "Build"));
            // Exactly one configuration is delivered, on Start; the identity set beforehand
            // appears in it, with the quotes in the platform name escaped and the user ID written
            // as an unquoted number.
            Assert.Equal(new[] { "{\"game_id\":\"Game\",\"build_id\":\"Build\",\"online_platform\":\"Platform \\\"A\\\"\",\"user_id\":76561198000000042}" },
                Configurations);
        }

        [Fact]
        public void ManagerCreatesFindsAndDestroysStreams()
        {
            MemoryManager.GetInstance().ConstructMemoryPool();
            TelemetryStream First = Keep(Manager.CreateTelemetryStreamInstance());
            ulong FirstID = First.GetTelemetryStreamInstanceID();
            Assert.Equal(FirstID, Manager.GetTelemetryStreamInstanceByID(FirstID).GetTelemetryStreamInstanceID());
            Assert.True(Manager.DestroyTelemetryStreamInstance(First));
            Assert.False(Manager.GetTelemetryStreamInstanceByID(FirstID).IsValid());

            ulong SecondID = Keep(Manager.CreateTelemetryStreamInstance()).GetTelemetryStreamInstanceID();
            Assert.True(Manager.DestroyTelemetryStreamInstanceByID(SecondID));
            Assert.False(Manager.GetTelemetryStreamInstanceByID(SecondID).IsValid());

            // Dropped wrappers of a lookup and of a stream destroyed through the manager leave the
            // live streams alone.
            ulong ThirdID = Keep(Manager.CreateTelemetryStreamInstance()).GetTelemetryStreamInstanceID();
            TelemetryStream Fourth = null;
            // As with instances, the finalizers of the dropped lookup and destroyed-stream
            // wrappers must not affect streams still alive.
            CollectDropped(() =>
            {
                Manager.GetTelemetryStreamInstanceByID(ThirdID);
                Manager.DestroyTelemetryStreamInstance(Manager.CreateTelemetryStreamInstance());
                Fourth = Keep(Manager.CreateTelemetryStreamInstance());
            });
            Assert.True(Manager.GetTelemetryStreamInstanceByID(ThirdID).IsValid());
            Assert.True(Manager.GetTelemetryStreamInstanceByID(Fourth.GetTelemetryStreamInstanceID()).IsValid());
        }

        [Fact]
        public void StreamsCarryTcpAndUdpTraffic()
        {
            MemoryManager.GetInstance().ConstructMemoryPool();
            // Port 0 lets the OS pick a free port, read back from LocalEndpoint.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            TelemetryStream Tcp = Keep(Manager.CreateTelemetryStreamInstance());
            // The last argument true selects TCP; the UDP connect below passes false.
            Assert.True(Tcp.Connect("127.0.0.1", ((IPEndPoint)Listener.LocalEndpoint).Port.ToString(), true));
            Assert.True(Tcp.IsActive());
            using (TcpClient Peer = Listener.AcceptTcpClient())
            {
                Assert.True(Tcp.Send("hello "));
                Assert.True(Tcp.Send(new byte[] { 1, 2, 3 }));
                byte[] Received = new byte[9];
                // Read may return fewer bytes than asked, so it loops until all 9 bytes, 6 of text
                // and 3 raw, have arrived in order.
                for (int Count = 0; Count < Received.Length;)
                {
                    Count += Peer.GetStream().Read(Received, Count, Received.Length - Count);
                }
                Assert.Equal(Encoding.ASCII.GetBytes("hello ").Concat(new byte[] { 1, 2, 3 }), Received);

                Peer.GetStream().Write(Encoding.ASCII.GetBytes("reply"));
                byte[] Reply = new byte[16];
                // Receive returns the number of bytes written into Reply, at most the 16 given.
                int ReplySize = Tcp.Receive(Reply, 16);
                Assert.Equal("reply", Encoding.ASCII.GetString(Reply, 0, ReplySize));
            }
            Listener.Stop();
            Assert.True(Tcp.Shutdown());
            Assert.False(Tcp.IsActive());

            using UdpClient UdpPeer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // With the timeout, a lost datagram makes Receive throw after five seconds instead of
            // blocking the test.
            UdpPeer.Client.ReceiveTimeout = 5000;
            TelemetryStream Udp = Keep(Manager.CreateTelemetryStreamInstance());
            Assert.True(Udp.Connect("127.0.0.1", ((IPEndPoint)UdpPeer.Client.LocalEndPoint).Port.ToString(), false));
            Assert.True(Udp.Send("datagram"));
            IPEndPoint Sender = null;
            Assert.Equal("datagram", Encoding.ASCII.GetString(UdpPeer.Receive(ref Sender)));
        }

        [Fact]
        public void StateAndEventsAreRefusedUnlessStartedAndRunning()
        {
            MemoryManager.GetInstance().ConstructMemoryPool();
            Telemetry Instance = Keep(Manager.CreateTelemetryInstance());
            // Before Start, both state and events are refused.
            Assert.False(Instance.SetStateSerialized("state", "1"));
            Assert.False(Instance.SubmitSerialized("event", "1"));

            Assert.True(Instance.Start("Game", "Build"));
            Instance.Pause();
            Assert.False(Instance.SetStateSerialized("state", "1"));
            Assert.False(Instance.SubmitSerialized("event", "1"));
            Instance.Resume();
            Assert.True(Instance.SubmitSerialized("event", "1"));

            // Releasing another wrapper of the same instance terminates and destroys it.
            Manager.GetTelemetryInstanceByID(Instance.GetTelemetryInstanceID()).Release();
            Assert.False(Instance.SetStateSerialized("state", "1"));
            Assert.False(Instance.SubmitSerialized("event", "1"));
            // Once the instance is destroyed, even Start on the old wrapper is refused.
            Assert.False(Instance.Start("Game", "Build"));
        }

        [Fact]
        public void PoolRulesRefuseASecondConstructAndCreatesWithoutAPool()
        {
            // Without a pool, creates return invalid wrappers; Keep still holds them so their
            // finalizers never run during the suite.
            Assert.False(Keep(Manager.CreateTelemetryInstance()).IsValid());
            Assert.False(Keep(Manager.CreateTelemetryStreamInstance()).IsValid());

            Assert.True(MemoryManager.GetInstance().ConstructMemoryPool());
            // A second construct is refused while the first pool is still in place.
            Assert.False(MemoryManager.GetInstance().ConstructMemoryPool());
        }

        [Fact]
        public void UnknownIdsAndHandlesAreRefused()
        {
            MemoryManager.GetInstance().ConstructMemoryPool();
            Assert.False(Manager.GetTelemetryInstanceByID(999999).IsValid());
            Assert.False(Manager.DestroyTelemetryInstanceByID(999999));
            Assert.False(Manager.GetTelemetryStreamInstanceByID(999999).IsValid());
            Assert.False(Manager.DestroyTelemetryStreamInstanceByID(999999));
            // A null stream is refused with false rather than an exception.
            Assert.False(Manager.DestroyTelemetryStreamInstance(null));
        }

        [Fact]
        public void ConnectFailsWhereNothingListens()
        {
            MemoryManager.GetInstance().ConstructMemoryPool();
            // Binding and then stopping a listener yields a port that was just free and now has
            // nothing listening on it.
            TcpListener Closed = new TcpListener(IPAddress.Loopback, 0);
            Closed.Start();
            string Port = ((IPEndPoint)Closed.LocalEndpoint).Port.ToString();
            Closed.Stop();

            TelemetryStream Stream = Keep(Manager.CreateTelemetryStreamInstance());
            Assert.True(Stream.IsValid());
            Assert.False(Stream.Connect("127.0.0.1", Port, true));
            Assert.False(Stream.IsActive());
        }
    }
}

// Example host that does the Unity engine's part for TelemetryComponent, which the engine can't be
// had here to do: it creates the component, sends it OnEnable, calls Sync once a frame while IsInit
// is true, then destroys it with OnDisable and OnDestroy. The frame count may be given as the
// argument.
using System.Reflection;

int FrameCount = args.Length > 0 ? int.Parse(args[0]) : 3;

TelemetryComponent Component = new TelemetryComponent();
SendMessage(Component, "OnEnable");

for (int Frame = 0; Frame < FrameCount && Component.IsInit(); Frame++)
{
    Component.Sync();
}

SendMessage(Component, "OnDisable");
SendMessage(Component, "OnDestroy");

// The engine calls its messages by name, whatever their access.
static void SendMessage(object Target, string MessageName)
{
    Target.GetType().GetMethod(MessageName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Target, null);
}

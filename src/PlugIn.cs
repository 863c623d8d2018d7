using Rhino.PlugIns;

namespace NorraVia.Bridge;

/// <summary>The class Rhino loads: it starts the bridge at start-up and stops it at shutdown.</summary>
public sealed class VelrinexPlugIn : PlugIn
{
  public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

  protected override LoadReturnCode OnLoad(ref string errorMessage)
  {
    Host.Start();
    return LoadReturnCode.Success;
  }

  protected override void OnShutdown() => Host.Stop();
}

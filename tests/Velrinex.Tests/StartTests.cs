/*
 * Startup checks on the running host. The status endpoint must report the version, a port inside
 * the host's range and the open document. The token file and the log directory must exist under
 * the data directory, and a write sent without the token is refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using NorraVia.Bridge;
using Xunit;

namespace Velrinex.Tests;

[Collection("bridge")]
public class StartTests(Bridge bridge)
{
  [Fact]
  public void StatusAnswersWithVersionPortAndTheDocument()
  {
    var status = bridge.Ok("status");
    Assert.Equal(Host.Version, status["version"]);
    Assert.Equal((double)Host.Port, status["port"]);
    Assert.InRange(Host.Port, Host.FirstPort, Host.LastPort);
    var documents = (List<object>)status["documents"];
    Assert.Contains(documents, d => (double)((Dictionary<string, object>)d)["serial"] == bridge.Doc.RuntimeSerialNumber);
    // The token file holds exactly 32 lowercase hex characters.
    Assert.Matches(new Regex("^[0-9a-f]{32}$"), File.ReadAllText(Path.Combine(bridge.DataDir, "Velrinex", "rhino", "token")));
    Assert.NotEmpty(Directory.GetFiles(Path.Combine(bridge.DataDir, "Velrinex", "rhino", "logs")));
  }

  [Fact]
  public void WritesWithoutTheTokenAreRefused()
  {
    var (status, body) = bridge.Call("select", new Dictionary<string, object>(), token: false);
    Assert.Equal(401, status);
    // The 401 message includes the token file's path under Host.Dir.
    Assert.Contains(Path.Combine(Host.Dir, "token"), (string)body["message"]);
  }
}

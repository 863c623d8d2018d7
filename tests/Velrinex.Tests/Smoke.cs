namespace NorraVia.Core.Tests; public class Smoke { [Xunit.Fact] public void Runs() { } }

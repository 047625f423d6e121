using Xunit;

namespace AlvoZo.Tests
{
  public class StartTests
  {
    [Fact]
    public void DevOnAndDevOffSwitchTheWebAppAddress()
    {
      string output = Host.Run(null, "emDevON", "emDevOFF");
      Assert.Contains("開発用URLに変更しました。", output);
      Assert.Contains("emDevOFF: Success", output);
      Assert.DoesNotContain("Key not found", output);
    }

    [Fact]
    public void StatusAndLogoutWhenNobodyIsSignedIn()
    {
      string output = Host.Run(null, "emOAuthStatus", "emLogout");
      Assert.Contains("emOAuthStatus: Success", output);
      Assert.Contains("emLogout", output);
    }

    [Fact]
    public void UnknownCommandIsReported()
    {
      Assert.Contains("Unknown command: emNoSuchThing", Host.Run(null, "emNoSuchThing"));
    }
  }
}

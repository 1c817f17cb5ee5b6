using VRShooter.Core;
using Xunit;

namespace VRShooter.Tests
{
    /// <summary>The main menu's jobs, through the host's MainMenu scene and typed commands.</summary>
    public class MainMenuTests
    {
        [Fact]
        public void MenuShowsTitleDemoBadgeAndMultiplayer()
        {
            using var host = new TestHost();
            string screen = host.Screen();
            Assert.Contains(GameFlavor.ProductName, screen);
            Assert.Contains("DEMO", screen);
            Assert.Contains("[MULTIPLAYER]", screen);
            Assert.Contains("[START]", screen);
        }

        [Fact]
        public void DifficultyCyclesAndSurvivesARestart()
        {
            using var host = new TestHost();
            Assert.Contains("[DIFFICULTY:  HARD]", host.Run("click DIFFICULTY:  MEDIUM", "screen"));
            Assert.Contains("[DIFFICULTY:  EASY]", host.Run("click DIFFICULTY:  HARD", "screen"));
            using var again = host.Restart();
            Assert.Contains("[DIFFICULTY:  EASY]", again.Screen());
        }
    }
}

using Xunit;

namespace ElementsCombat.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void BootBuildsTheAppOnTheMainMenu()
        {
            Boot();
            Assert.Equal(ScreenId.Main, app.screen);
            Assert.Equal("Nara", app.profiles.Book.slots[0].name);
            Assert.NotNull(app.network);
        }
    }
}

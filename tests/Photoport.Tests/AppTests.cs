/*
 * Drives the program that AppFixture starts once, through text commands, and checks the screen
 * text those commands return: the rail and empty library at start, switching sections by tap and
 * by keyboard, the rail in a narrow window, and each language's plural categories. All tests share
 * one window, so its section and size carry over from test to test, and each test first sets what
 * it checks.
 */
namespace Photoport.Tests;

/// <summary>The start, the rail and the section keys, through the program as the README starts it.</summary>
[Collection("app")]
public sealed class AppTests(AppFixture app)
{
    [Fact]
    public void StartShowsTheRailAndTheEmptyLibraryAndKeysSwitchSections()
    {
        // StartScreen was captured right after launch, so it still shows the first view even if an
        // earlier test has switched sections.
        var screen = app.StartScreen;
        Assert.Contains("\"HEIC Converter\"", screen);
        foreach (var nav in new[] { "[#Nav_Library Library]", "[#Nav_Convert Convert]", "[#Nav_Settings Settings]", "[#Nav_Pro Get Pro]" })
            Assert.Contains(nav, screen);
        Assert.Contains("[#Lib_EmptyOpen Open folder]", screen);

        // Tapping Library first puts the window in a known section, so the switch made by Ctrl+2
        // can be seen.
        app.Run("tap Nav_Library");
        Assert.Equal("handled", app.Run("key Ctrl+Number2"));
        Assert.Contains("#Convert_Count", app.Run("screen"));
        app.Run("key Ctrl+Number3");
        Assert.Contains("#Settings_Language", app.Run("screen"));
        app.Run("tap Nav_Library");
        Assert.Contains("#Lib_Sort", app.Run("screen"));
    }

    [Fact]
    public void NarrowWindowShowsTheRailAsIcons()
    {
        // At 800 wide the rail's title text is gone, and at 1200 it is back.
        app.Run("size 800 600");
        Assert.DoesNotContain("\"HEIC Converter\"", app.Run("screen"));
        app.Run("size 1200 800");
        Assert.Contains("\"HEIC Converter\"", app.Run("screen"));
    }

    /// <summary>
    /// Cases sit on rule boundaries: Russian 21 ends in 1 but not 11, so "one", while 12 is a teen,
    /// so "many"; Arabic 105 and 111 are told apart by their last two digits.
    /// </summary>
    [Theory]
    [InlineData("en", 1, "one")]
    [InlineData("en", 0, "other")]
    [InlineData("fr", 0, "one")]
    [InlineData("ru", 21, "one")]
    [InlineData("ru", 3, "few")]
    [InlineData("ru", 12, "many")]
    [InlineData("pl", 22, "few")]
    [InlineData("cs", 3, "few")]
    [InlineData("ar", 0, "zero")]
    [InlineData("ar", 2, "two")]
    [InlineData("ar", 105, "few")]
    [InlineData("ar", 111, "many")]
    [InlineData("ja", 1, "other")]
    public void PluralCategoryFollowsEachLanguagesRule(string code, long n, string category) =>
        Assert.Equal(category, Plural.Category(code, n));
}

/*
 * Plays the menus through key presses and reads the visible texts: the intro's timeout and any-key
 * skip, moving the highlight with wrap-around, the options and garage choices surviving a restart
 * on the same data folder, the drive overlay and the online panel. The highlighted button is found
 * by comparing button Image colours with the colour DRIVE has when the menu first opens. Each test
 * runs on a fresh temporary data folder, so every setting starts at its default.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Issue 2: start, intro, main menu, options, garage, location overlay, lobby panel.</summary>
public class MenuTests
{
    static Game AtMenu()
    {
        var game = new Game();
        game.Press("space");
        Assert.True(game.Shows("DRIVE"));
        return game;
    }

    static Color Highlight(string button)
    {
        // Find returns null for a button that is missing or inactive, and GetComponent then
        // throws.
        return Game.Find(button).GetComponent<Image>().color;
    }

    [Fact]
    public void IntroShowsThenMenuAppearsByItself()
    {
        using var game = new Game();
        Assert.True(game.Shows("Press any key"));
        Assert.False(game.Shows("GARAGE"));
        // 3.5 s is stepped as 210 frames at 1/60 s.
        game.Seconds(3.5f);
        Assert.False(game.Shows("Press any key"));
        Assert.True(game.Shows("GARAGE"));
    }

    [Fact]
    public void AnyKeySkipsIntro()
    {
        using var game = new Game();
        game.Press("k");
        Assert.True(game.Shows("OPTIONS"));
    }

    [Fact]
    public void MenuNavigationMovesHighlightWrapsAndQuitEndsThePlayer()
    {
        using var game = AtMenu();
        // DRIVE is selected when the menu opens, so its colour is the highlight colour.
        var active = Highlight("Btn_DRIVE");
        game.Press("s");
        Assert.Equal(active, Highlight("Btn_ONLINE"));
        Assert.NotEqual(active, Highlight("Btn_DRIVE"));
        game.Press("upArrow");
        // From ONLINE, the first press goes back to DRIVE and the second wraps round to QUIT at
        // the bottom.
        game.Press("upArrow");
        Assert.Equal(active, Highlight("Btn_QUIT"));
        Assert.False(EngineHost.QuitRequested);
        game.Press("enter");
        Assert.True(EngineHost.QuitRequested);
    }

    [Fact]
    public void OptionsChangeWithLeftRightAndPersistAfterRestart()
    {
        using var game = AtMenu();
        // Three moves down from DRIVE select OPTIONS.
        for (int i = 0; i < 3; i++) game.Press("downArrow");
        game.Press("enter");
        Assert.True(game.Shows("QUALITY"));
        // Rows are picked out by the "<  " arrow text; there must be nine of them.
        string[] before = game.Ui().Where(t => t.Contains("<  ")).ToArray();
        Assert.Equal(9, before.Length);
        for (int row = 0; row < 9; row++)
        {
            // Right changes the current row and s moves on, so after nine rows the cursor rests on
            // BACK.
            game.Press("rightArrow");
            game.Press("s");
        }
        string[] after = game.Ui().Where(t => t.Contains("<  ")).ToArray();
        for (int row = 0; row < 9; row++)
            Assert.NotEqual(before[row], after[row]);
        game.Press("enter"); // BACK
        Assert.False(game.Shows("QUALITY"));

        // Restart reuses the data folder, so the saved options must come back.
        using var again = AtMenuAfterRestart(game);
        for (int i = 0; i < 3; i++) again.Press("downArrow");
        again.Press("enter");
        Assert.Equal(after, again.Ui().Where(t => t.Contains("<  ")).ToArray());
    }

    static Game AtMenuAfterRestart(Game game)
    {
        var again = game.Restart();
        again.Press("space");
        return again;
    }

    [Fact]
    public void GarageBrowsesStylesAndKeepsTheChoice()
    {
        using var game = AtMenu();
        game.Press("s");
        game.Press("s");
        game.Press("enter");
        string first = game.Ui().First(t => t.StartsWith("CLASS"));
        game.Press("rightArrow");
        game.Press("rightArrow");
        game.Press("rightArrow");
        string[] shown = game.Ui().ToArray();
        Assert.NotEqual(first, shown.First(t => t.StartsWith("CLASS")));
        Assert.Contains(shown, t => t.StartsWith("TOP SPEED"));
        // From a fresh data folder, three presses right land on style 3, which Enter keeps.
        game.Press("enter");
        Assert.Equal(3, GameSettings.CarStyle);
        Assert.False(game.Shows("CLASS"));

        using var again = AtMenuAfterRestart(game);
        Assert.Equal(3, GameSettings.CarStyle);
        again.Press("s");
        again.Press("s");
        again.Press("enter");
        Assert.True(again.Shows(GameSettings.CarStyleNames[3]));
        again.Press("escape");
        Assert.False(again.Shows("CLASS"));
    }

    [Fact]
    public void DriveOverlayListsRecentLocationsRefusesEmptyAndClosesOnEscape()
    {
        using var game = AtMenu();
        // Added before the overlay opens, so it shows in the recent list.
        GameSettings.AddRecentLocation("Somewhere Else");
        game.Press("enter");
        Assert.True(game.Shows("WHERE DO YOU WANT TO DRIVE?"));
        Assert.True(game.Shows("Somewhere Else"));
        // Whitespace is set straight on the field, with no typing, and must count as empty.
        Game.Find("LocationInput").GetComponent<TMPro.TMP_InputField>().text = "   ";
        game.Press("enter");
        Assert.True(game.Shows("Please enter a location."));
        Assert.True(game.Shows("WHERE DO YOU WANT TO DRIVE?"));
        game.Press("escape");
        Assert.False(game.Shows("WHERE DO YOU WANT TO DRIVE?"));
        Assert.True(game.Shows("GARAGE"));
    }


    [Fact]
    public void OnlineOpensLobbyPanelAndEscapeReturns()
    {
        using var game = AtMenu();
        game.Press("s");
        game.Press("enter");
        Assert.True(game.Shows("ONLINE MULTIPLAYER"));
        Assert.True(game.Shows("YOUR NAME"));
        Assert.True(game.Shows("HOST GAME"));
        Assert.True(game.Shows("JOIN GAME"));
        game.Press("escape");
        Assert.False(game.Shows("ONLINE MULTIPLAYER"));
        Assert.True(game.Shows("DRIVE"));
    }
}

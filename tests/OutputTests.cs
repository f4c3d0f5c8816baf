/*
 * Checks the output bar against a running game. It covers prints reaching the bar's field,
 * collapsing and expanding with the unread dot, the preserve and clear buttons, scrollback
 * trimming, a collapsed state read from a save, resize limits, opening the log file and the font
 * header row. Widgets are reached by name through Game.Find, and buttons are pressed by invoking
 * onClick directly. Run opens a window, runs and stops a script, removes the window and then waits
 * out a redraw, so the assertions read what the bar has drawn. Options, PATH and platform changes
 * are put back in finally blocks.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TheEditorWasReplaced.Output;
using TheEditorWasReplaced.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TheEditorWasReplaced.Tests;

public class OutputTests
{
    // Each test starts from the bar's defaults: expanded, preserve off.
    public OutputTests()
    {
        // xUnit builds a new instance for each test, so this resets the bar before every test;
        // Game.Sim is read only so the game is running first.
        _ = Game.Sim;
        OutputBar.SetExpanded(true);
        OutputBar.SetPreserve(false);
    }

    private static TMP_InputField Field => Game.Find<TMP_InputField>("TEWR_OutputContent");
    private static GameObject Dot => Game.Find<Image>("UnreadDot").gameObject;
    private static RectTransform Bar => Game.Find<RectTransform>("TEWR_OutputBar");
    private static void Click(string name) => Game.Find<Button>(name).onClick.Invoke();

    // Waits out the bar's redraw cap, then runs a frame.
    private static void Frame()
    {
        Thread.Sleep(120);
        EngineLoop.Run(1);
    }

    // Runs a script in a window of its own, as the game's run button does, and closes it after.
    private static void Run(string code)
    {
        CodeWindow window = Game.Workspace.OpenCodeWindow("out_script");
        window.CodeInput.text = code;
        window.PressExecuteOrStop();
        // Stopping before the window is removed ends the run first, and Frame then lets the bar
        // draw the prints.
        Game.Sim.StopExecution();
        Game.Workspace.RemoveWindow(window);
        Frame();
    }

    /// <summary>
    /// For 1..3 this gives print("1")\nprint("2")\nprint("3")\n, and Lines(1, 3) gives "1\n2\n3",
    /// the field text those prints should leave.
    /// </summary>
    private static string Prints(int from, int to) =>
        string.Concat(Enumerable.Range(from, to - from + 1).Select(i => $"print(\"{i}\")\n"));
    private static string Lines(int from, int to) => string.Join("\n", Enumerable.Range(from, to - from + 1));

    [Fact]
    public void PrintsShowInTheBarAndItsControlsWork()
    {
        var scroll = Game.Find<ScrollRect>("TEWR_OutputViewport");
        Run(Prints(1, 20));
        Assert.Equal(Lines(1, 20), Field.text);
        // A normalized position of 0 is the bottom, so the view followed the newest line.
        Assert.Equal(0f, scroll.verticalNormalizedPosition, 2);

        Click("TEWR_OutputExpand");
        Run(Prints(21, 21));
        Assert.False(OutputBar.Expanded);
        Assert.True(Dot.activeSelf);
        // While the bar is collapsed, the field is not redrawn, but the unread dot is shown.
        Assert.Equal(Lines(1, 20), Field.text);

        Input.PressKey(KeyCode.LeftControl);
        Input.PressKey(KeyCode.J);
        EngineLoop.Run(1);
        Input.Reset();
        Frame();
        Assert.True(OutputBar.Expanded);
        Assert.False(Dot.activeSelf);
        // Ctrl+J expands the bar and clears the dot; the field shows only 21 because that run
        // cleared the earlier lines.
        Assert.Equal("21", Field.text);

        // A reader scrolled up stays put while output arrives.
        Run(Prints(1, 20));
        scroll.verticalNormalizedPosition = 1f;
        Game.Sim.Logger.WriteLog("more");
        Frame();
        Assert.EndsWith("more", Field.text);
        // Position 1 is the top, and it holds after the new line is appended.
        Assert.Equal(1f, scroll.verticalNormalizedPosition, 2);

        Click("TEWR_OutputExpand");
        Click("TEWR_OutputStrip");
        // A click on the strip of a collapsed bar expands it.
        Assert.True(OutputBar.Expanded);

        // The output page opens the bar in place of the page; other pages still load.
        DocsWindow docs = Game.Find<DocsWindow>("DocsWindow");
        Click("TEWR_OutputExpand");
        DocsWindow.OpenAndGoTo("docs/getting_started.md");
        DocsWindow.OpenAndGoTo("docs/output.md");
        Assert.True(OutputBar.Expanded);
        Click("TEWR_OutputExpand");
        docs.LoadDoc("docs/output.md");
        Assert.True(OutputBar.Expanded);
        // Loading the output page while the bar is open leaves the getting-started page shown.
        Assert.Equal("docs/getting_started.md", docs.shownDoc);

        Game.Sim.menu.Open();
        EngineLoop.Run(1);
        // Opening the menu hides the whole bar, and closing it shows the bar again.
        Assert.False(Bar.gameObject.activeSelf);
        Game.Sim.menu.Close();
        EngineLoop.Run(1);
        Assert.True(Bar.gameObject.activeSelf);
    }

    [Fact]
    public void PreserveSkipsOnlyTheClearOfARunStarting()
    {
        Click("TEWR_OutputPreserve");
        Assert.True(OutputBar.Preserve);
        Run(Prints(1, 1));
        Run(Prints(2, 2));
        // With preserve on, starting another run keeps both earlier lines.
        Game.Sim.uiSim.StartExecution();
        Frame();
        Assert.Equal("1\n2", Field.text);

        // The clear button empties the log with preserve on, and an emptied log drops the dot.
        Click("TEWR_OutputExpand");
        Game.Sim.Logger.WriteLog("c");
        Frame();
        Assert.True(Dot.activeSelf);
        Click("TEWR_OutputClear");
        Frame();
        Assert.False(Dot.activeSelf);
        Click("TEWR_OutputStrip");
        Frame();
        Assert.Equal("", Field.text);

        Click("TEWR_OutputPreserve");
        Assert.False(OutputBar.Preserve);
        Run(Prints(1, 1));
        Run(Prints(2, 2));
        // With preserve off, each run clears first, so only the last print remains, and starting
        // another run empties the field.
        Assert.Equal("2", Field.text);
        Game.Sim.uiSim.StartExecution();
        Frame();
        Assert.Equal("", Field.text);
    }

    [Fact]
    public void ScrollbackKeepsTheNewestLinesOnWritesAndWhenChanged()
    {
        object old = OptionHolder.options["output scrollback"];
        try
        {
            OptionHolder.SetOption("output scrollback", 15f);
            Run(Prints(1, 20));
            // A 15-line limit on 20 lines keeps 20 - 15 + 1 = 6 through 20.
            Assert.Equal(Lines(6, 20), Field.text);
            // Below the slider's range counts as its minimum, 10. A trim is no new output.
            Click("TEWR_OutputExpand");
            OptionHolder.SetOption("output scrollback", 3f);
            Frame();
            Assert.False(Dot.activeSelf);
            Click("TEWR_OutputStrip");
            // So the newest ten lines, 11 through 20, remain.
            Assert.Equal(Lines(11, 20), Field.text);
        }
        finally
        {
            OptionHolder.SetOption("output scrollback", old);
        }
    }

    [Fact]
    public void ABarCollapsedInTheSaveStartsAsTheButtonCollapsesIt()
    {
        string save = Game.NewSave(("main.py", ""), ("save.json", "{\"_tewr\":{\"bar\":\"0\"}}"));
        // StartApart runs the body in a separate start with its own data folder and this save,
        // whose section marks the bar collapsed.
        var sizes = (float[][])Game.StartApart(Game.NewFolder(), save, () =>
        {
            float[] Size() => new[] { Bar.rect.height, Bar.offsetMax.x };
            float[] start = Size();
            Click("TEWR_OutputExpand");
            Click("TEWR_OutputExpand");
            return new[] { start, Size() };
        });
        Assert.Equal(new[] { OutputBar.StripHeight, 0f }, sizes[1]);
        // The size at start must equal the size after expanding and collapsing again by button:
        // strip height and a right offset of 0.
        Assert.Equal(sizes[1], sizes[0]);
    }

    [Fact]
    public void DraggingTheHandleResizesWithinTheLimits()
    {
        var handle = Game.Find<TewrResizeHandle>("TEWR_OutputResizeHandle");
        void Drag(float dy)
        {
            handle.OnBeginDrag(new PointerEventData(null) { position = new Vector2(1000, 200) });
            handle.OnDrag(new PointerEventData(null) { position = new Vector2(1000, 200 + dy) });
            handle.OnEndDrag(null);
        }
        float start = Bar.rect.height;
        try
        {
            Drag(80);
            Assert.Equal(start + 80, Bar.rect.height, 2);
            Drag(5000);
            // A drag far upward clamps at 1080 - 105 - 18.6 = 956.4.
            Assert.Equal(1080 - 105 - 18.6f, Bar.rect.height, 2);
            // A larger UI size lowers the limit, and the height follows at once.
            OptionHolder.SetOption("UI size", 2f);
            // With UI size 2, the 1080 term halves to 540, giving 416.4.
            Assert.Equal(540 - 105 - 18.6f, Bar.rect.height, 2);
            Drag(-5000);
            // A drag far downward stops at MinHeight.
            Assert.Equal(OutputBar.MinHeight, Bar.rect.height, 2);
        }
        finally
        {
            OptionHolder.SetOption("UI size", 1f);
            OutputBar.SetHeight(start);
        }
    }

    [Fact]
    public void OpenFileCreatesOutputTxtAndHandsItToTheDesktopOpener()
    {
        string dir = Game.NewFolder(), asked = Path.Combine(dir, "asked");
        // A shell script named xdg-open is put first on PATH and writes its first argument to the
        // file asked, so the test sees which path the bar hands to the opener.
        File.WriteAllText(Path.Combine(dir, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{asked}'\n");
        Process.Start("chmod", $"+x {dir}/xdg-open").WaitForExit();
        string path = System.Environment.GetEnvironmentVariable("PATH");
        string file = Path.Combine(Application.persistentDataPath, "output.txt");
        // Deleting output.txt first shows that the click creates it.
        File.Delete(file);
        System.Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        RuntimePlatform platform = Application.platform;
        // Forcing the Linux platform makes the bar take the xdg-open route.
        Application.platform = RuntimePlatform.LinuxPlayer;
        try
        {
            Click("TEWR_OutputOpenFile");
            // The opener runs as a separate process, so this polls for up to 50 × 100 ms.
            for (int i = 0; i < 50 && !File.Exists(asked); i++)
                Thread.Sleep(100);
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("PATH", path);
            Application.platform = platform;
        }
        Assert.True(File.Exists(file));
        Assert.Equal(file, File.ReadAllText(asked).Trim());
    }

    [Fact]
    public void PickingTheFontHeaderRowPutsBackTheLastFont()
    {
        try
        {
            OptionHolder.SetOption("console font", "Noto Mono");
            Assert.Equal("NotoMono-Regular SDF", Field.textComponent.font.name);
            OptionHolder.SetOption("console font", "--- System Fonts ---");
            // Choosing the header row puts back the previous font name, and the assigned font
            // asset stays the same.
            Assert.Equal("Noto Mono", OptionHolder.GetString("console font", ""));
            Assert.Equal("NotoMono-Regular SDF", Field.textComponent.font.name);
        }
        finally
        {
            OptionHolder.SetOption("console font", "FiraCode");
        }
    }
}

// Example host: does the game's part and no more. It creates the plug-in and calls Load() as the mod
// loader does, runs about 30 frames a second through the engine stand-in, and reads commands from
// standard input: "click X Y" clicks the screen there on the next frame, "show" prints what the last
// frame drew, a key name (F7, PageUp, NumPad5...) presses that key until the next frame is done, and
// "quit" calls Unload() and ends.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using JazzRadio.Core.Input;
using JazzRadio.Plugin;
using UnityEngine;

const uint KeyUp = 0x0002;

var plugin = new Plugin();
plugin.Load();

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        commands.Add(line);
    }

    commands.Add("quit");
}) { IsBackground = true }.Start();

var pressed = new List<int>();
while (true)
{
    while (commands.TryTake(out var line))
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            continue;
        }

        if (words[0] == "quit")
        {
            plugin.Unload();
            EngineLoop.Quit();
            return;
        }

        if (words[0] == "show")
        {
            foreach (var label in EngineLoop.LastFrame)
            {
                Console.WriteLine(FormattableString.Invariant($"{label.Rect.x:0},{label.Rect.y:0} {label.Text}"));
            }
        }
        else if (words[0] == "click" && words.Length == 3
            && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            EngineLoop.Click(x, y);
        }
        else if (KeyMap.TryParse(words[0], out var key) && key != KeyMap.None)
        {
            keybd_event((byte)key, 0, 0, UIntPtr.Zero);
            pressed.Add(key);
        }
        else
        {
            Console.WriteLine("Commands: click X Y | show | a key name such as F7 | quit");
        }
    }

    EngineLoop.RunFrame();
    foreach (var key in pressed)
    {
        keybd_event((byte)key, 0, KeyUp, UIntPtr.Zero);
    }

    pressed.Clear();
    Thread.Sleep(33);
}

[DllImport("user32.dll")]
static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

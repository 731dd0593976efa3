// The start of OSMTA outside Unity: does what the Unity player would do for this one-scene game and no more.
// It creates the Bootstrap GameObject, runs the engine stand-in's frames at real time (about 60 a second),
// and feeds keyboard, gamepad and mouse-click input from standard input, one command a line:
//   press KEY | hold KEY SECONDS (KEY may be a chord: leftCtrl+k) | type TEXT | click LABEL | wait SECONDS | ui | scene | quit
//   set COMPONENT FIELD VALUE: the Inspector's part, sets a serialized field of the first such component, active or not
// Arguments: --pref KEY=VALUE sets a PlayerPrefs value before the game starts (e.g. the services' addresses).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Program
{
    public static int Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] != "--pref" || i + 1 >= args.Length) continue;
            string[] kv = args[++i].Split('=', 2);
            PlayerPrefs.SetString(kv[0], kv.Length > 1 ? kv[1] : "");
        }

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        new GameObject("Bootstrap").AddComponent<Bootstrap>();

        var clock = Stopwatch.StartNew();
        double last = 0, busyUntil = 0;
        string releaseKey = null;
        while (!EngineHost.QuitRequested)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (releaseKey != null && now >= busyUntil)
            {
                SetKeys(releaseKey, false);
                releaseKey = null;
            }
            else if (releaseKey == null && now >= busyUntil)
            {
                if (commands.TryTake(out string cmd))
                    busyUntil = Run(cmd.Trim(), now, ref releaseKey);
                else if (commands.IsCompleted)
                    break;
            }
            EngineHost.Step((float)Math.Min(1.0 / 3.0, Math.Max(1.0 / 60.0, now - last))); // Unity clamps deltaTime at 1/3 s
            last = now;
            double spare = 1.0 / 60.0 - (clock.Elapsed.TotalSeconds - now);
            if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
        }
        return 0;
    }

    /// <summary>Runs one input command; returns the time until which the next command waits.</summary>
    static double Run(string cmd, double now, ref string releaseKey)
    {
        string[] parts = cmd.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return now;
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "press":
                if (!SetKeys(arg, true)) { Console.WriteLine($"[player] unknown key: {arg}"); return now; }
                releaseKey = arg;
                return now;
            case "hold":
                string[] h = arg.Split(' ');
                if (h.Length != 2 || !SetKeys(h[0], true)) { Console.WriteLine($"[player] usage: hold KEY SECONDS"); return now; }
                releaseKey = h[0];
                return now + Seconds(h[1]);
            case "type":
                InputHost.Type(arg);
                return now;
            case "wait":
                return now + Seconds(arg);
            case "click":
                var button = FindButton(arg);
                if (button == null) Console.WriteLine($"[player] no active button: {arg}");
                else button.onClick.Invoke();
                return now;
            case "set":
                Console.WriteLine("[player] " + SetField(arg.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries)));
                return now;
            case "ui":
                foreach (var root in EngineHost.RootObjects) PrintUi(root.transform);
                return now;
            case "scene":
                PrintScene();
                return now;
            case "quit":
                Application.Quit();
                return now;
            default:
                Console.WriteLine($"[player] unknown command: {cmd}");
                return now;
        }
    }

    /// <summary>Sets a key or a chord such as leftCtrl+k; false, with no key set down, if a name is unknown.</summary>
    static bool SetKeys(string chord, bool down)
    {
        string[] keys = chord.Split('+');
        // Releasing a key that is not held changes nothing, so every name is checked before any key goes down.
        return keys.All(k => InputHost.SetKey(k, false)) && (!down || keys.All(k => InputHost.SetKey(k, true)));
    }

    /// <summary>The Inspector: sets FIELD of the first COMPONENT in the scene (active or not) to VALUE; says what it set or why not.</summary>
    static string SetField(string[] words)
    {
        if (words.Length != 3) return "usage: set COMPONENT FIELD VALUE";
        var component = EngineHost.RootObjects.SelectMany(r => r.GetComponentsInChildren<Component>(true)).FirstOrDefault(c => c.GetType().Name == words[0]);
        if (component == null) return $"no component {words[0]} in the scene";
        var field = component.GetType().GetField(words[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field == null || !(field.IsPublic || field.IsDefined(typeof(SerializeField)))) return $"{words[0]} has no serialized field {words[1]}";
        Type type = field.FieldType;
        try
        {
            field.SetValue(component, type.IsEnum ? Enum.Parse(type, words[2], true) : Convert.ChangeType(words[2], type, CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
        {
            return $"{words[2]} is not a {type.Name} for {words[0]}.{words[1]}";
        }
        return $"set {words[0]}.{words[1]} = {field.GetValue(component)}";
    }

    static double Seconds(string s)
    {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    /// <summary>The mouse: the first active, interactable button whose label contains the text.</summary>
    static Button FindButton(string label)
    {
        foreach (var root in EngineHost.RootObjects)
            foreach (var b in root.GetComponentsInChildren<Button>())
                if (b.interactable && b.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Contains(label, StringComparison.OrdinalIgnoreCase)))
                    return b;
        return null;
    }

    /// <summary>Prints every active UI text below t, in hierarchy order (input fields as [field: text]).</summary>
    static void PrintUi(Transform t)
    {
        if (!t.gameObject.activeInHierarchy) return;
        var field = t.GetComponent<TMP_InputField>();
        if (field != null)
        {
            Console.WriteLine($"[ui] [{t.name}: {field.text}]");
            return;
        }
        var text = t.GetComponent<TMP_Text>();
        if (text != null && text.enabled && !string.IsNullOrWhiteSpace(text.text))
            Console.WriteLine("[ui] " + text.text.Replace("\n", " | "));
        for (int i = 0; i < t.childCount; i++)
            PrintUi(t.GetChild(i));
    }

    /// <summary>Prints the counts of active GameObjects by name prefix and the player car's position.</summary>
    static void PrintScene()
    {
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        void Walk(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            string n = t.name ?? "";
            int cut = n.IndexOfAny("_ (0123456789-".ToCharArray());
            string prefix = cut > 0 ? n.Substring(0, cut) : n;
            counts[prefix] = counts.TryGetValue(prefix, out int c) ? c + 1 : 1;
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
        }
        foreach (var root in EngineHost.RootObjects) Walk(root.transform);
        Console.WriteLine("[scene] " + string.Join(" ", counts.Select(kv => $"{kv.Key}={kv.Value}")));
        var car = GameObject.Find("PlayerCar");
        Console.WriteLine(car != null ? $"[scene] PlayerCar at {car.transform.position}" : "[scene] no PlayerCar");
    }
}

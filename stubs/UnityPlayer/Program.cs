// Stands in for the Unity player (the host): runs the [RuntimeInitializeOnLoadMethod] methods, "loads" a scene by
// creating what it would hold (scenes are not written), then runs frames in real time until Application.Quit,
// passing its exit code on. The input script (--input FILE) has one step a line: `<seconds> key <keyName> down|up`,
// `<seconds> click <button caption or name>`, `<seconds> set <slider or field name> <value>`, `<seconds> screen` (prints the
// active UI), `<seconds> quit`.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MimeLin.Client.Presentation;
using MimeLin.Prototype;
using MimeLin.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Program
{
    static readonly Dictionary<string, Action<string[]>> Scenes = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase)
    {
        // An empty scene: nothing but the [RuntimeInitializeOnLoadMethod] methods.
        ["empty"] = args => { },
        // The dedicated server's scene: one object holding DedicatedServerBootstrap (AC_MODE picks server or benchmark).
        ["server"] = args => new GameObject("DedicatedServer").AddComponent<MimeLin.Server.DedicatedServerBootstrap>(),
        // The game's scene: the prototype scene built in code with the preset cars, and the menu beside it.
        ["main"] = args => Menu(MimeLin.Prototype.PrototypeSceneBuilder.BuildOrRepair(SceneManager.GetActiveScene(),
            MimeLin.Vehicle.Config.VehiclePresets.All.Select(p => MimeLin.Vehicle.Config.VehiclePresets.CreateInstance(p)).ToList())),
        // The bots' scene: one object holding NetworkBotBootstrap (AC_BOT_* settings pick host, port, count, seconds…).
        ["bots"] = args => new GameObject("NetworkBots").AddComponent<MimeLin.Client.Bots.NetworkBotBootstrap>(),
    };

    static int Main(string[] args)
    {
        string scene = args.Length > 0 && !args[0].StartsWith("-") ? args[0] : "empty";
        int inputAt = Array.IndexOf(args, "--input");
        var steps = new Queue<(double at, string[] words)>();
        if (inputAt >= 0)
            foreach (string line in File.ReadAllLines(args[inputAt + 1]))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length >= 2 && !line.TrimStart().StartsWith("#"))
                    steps.Enqueue((double.Parse(words[0], CultureInfo.InvariantCulture), words));
            }
        if (!Scenes.TryGetValue(scene, out Action<string[]> load))
        {
            Console.Error.WriteLine($"unknown scene '{scene}'; scenes: {string.Join(", ", Scenes.Keys)}");
            return 2;
        }

        SynchronizationContext.SetSynchronizationContext(PlayerLoop.SynchronizationContext);
        var game = typeof(MimeLin.Core.MobileFrameBudget).Assembly;
        PlayerLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.BeforeSceneLoad);
        load(args);
        PlayerLoop.RunInitializeMethods(game, RuntimeInitializeLoadType.AfterSceneLoad);

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!PlayerLoop.QuitRequested)
        {
            double now = clock.Elapsed.TotalSeconds;
            while (steps.Count > 0 && steps.Peek().at <= now) Run(steps.Dequeue().words);
            if (PlayerLoop.QuitRequested) break;
            PlayerLoop.RunFrame((float)(now - last));
            last = now;
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double wait = last + 1.0 / rate - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        PlayerLoop.Quitting();
        PlayerPrefs.Save();
        return PlayerLoop.ExitCode;
    }

    /// <summary>
    /// The MenuShell object with MultiplayerSession, MenuCarStage and MultiplayerSceneBridge (and the session's NET
    /// overlay), their references set
    /// before Awake as the scene file sets them, and the shell's events joined to the director.
    /// </summary>
    public static MenuShell Menu(PrototypeSceneHandles scene)
    {
        var go = new GameObject("MenuShell");
        go.SetActive(false);
        var shell = go.AddComponent<MenuShell>();
        var session = go.AddComponent<MultiplayerSession>();
        var stage = go.AddComponent<MenuCarStage>();
        var bridge = go.AddComponent<MultiplayerSceneBridge>();
        Set(scene.Director, "_autoStart", false);
        Set(stage, "_catalog", scene.Catalog);
        Set(bridge, "_catalog", scene.Catalog);
        Set(bridge, "_followCamera", scene.FollowCamera);
        Set(session, "_inputSource", scene.InputReader);
        Set(session, "_carViews", bridge);
        Set(session, "_paintView", scene.TerritorySurface);
        Set(session, "_scoreView", scene.Canvas.GetComponentInChildren<ScorePanel>(true));
        Set(session, "_qualityView", scene.PerformanceHud);
        Set(session, "_overlay", new GameObject("NetworkDebugOverlay").AddComponent<NetworkDebugOverlay>());
        Set(shell, "_session", session);
        Set(shell, "_trainingCar", scene.Director);
        Set(shell, "_carStage", stage);
        shell.TrainingBegan.AddListener(scene.Director.BeginTraining);
        shell.TrainingEnded.AddListener(scene.Director.EndTraining);
        shell.TrackChosen.AddListener(scene.Director.SelectTrackById);
        go.SetActive(true);
        return shell;
    }

    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    static void Run(string[] words)
    {
        switch (words[1])
        {
            case "key": Keyboard.current.SetKey(words[2], words[3] == "down"); break;
            case "click": Click(string.Join(" ", words.Skip(2))); break;
            case "screen":
                foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    if (canvas.transform.parent?.GetComponentInParent<Canvas>() == null) Print(canvas.transform, 0);
                break;
            case "set": Enter(words[2], string.Join(" ", words.Skip(3))); break;
            case "quit": Application.Quit(); break;
            default: Console.Error.WriteLine($"input script: unknown step '{string.Join(" ", words)}'"); break;
        }
    }

    static string Caption(Button button) => button.GetComponentInChildren<Text>()?.text ?? button.name;

    /// <summary>Clicks the first active, interactable button showing the caption, or named so.</summary>
    static void Click(string caption)
    {
        Button button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.interactable && (b.GetComponentsInChildren<Text>().Any(t => t.enabled && t.text == caption) || b.name == caption));
        if (button == null) Console.Error.WriteLine($"input script: no active button '{caption}'");
        else button.onClick.Invoke();
    }

    /// <summary>Moves the first active slider named so to the value, or types the text into the field named so.</summary>
    static void Enter(string name, string value)
    {
        if (Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).FirstOrDefault(s => s.name == name) is Slider slider)
            slider.value = float.Parse(value, CultureInfo.InvariantCulture);
        else if (Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).FirstOrDefault(f => f.name == name) is InputField field)
        {
            field.text = value;
            field.onEndEdit.Invoke(value);
        }
        else Console.Error.WriteLine($"input script: no active slider or field '{name}'");
    }

    /// <summary>Prints the active UI under a canvas: texts, button captions, slider values and field texts, by depth.</summary>
    static void Print(Transform node, int depth)
    {
        if (!node.gameObject.activeInHierarchy) return;
        string pad = new string(' ', 2 * depth), line = null;
        if (node.GetComponent<Canvas>() is Canvas canvas && canvas.enabled) line = $"canvas {node.name}";
        else if (node.GetComponent<Button>() is Button button && button.enabled) line = $"[{Caption(button)}]" + (button.interactable ? "" : " (off)");
        else if (node.GetComponent<Slider>() is Slider slider && slider.enabled) line = $"{node.name} = {slider.value.ToString(CultureInfo.InvariantCulture)}";
        else if (node.GetComponent<InputField>() is InputField field && field.enabled) line = $"{node.name}: \"{field.text}\"";
        else if (node.GetComponent<Text>() is Text text && text.enabled && text.text.Length > 0) line = text.text.Replace("\n", " | ");
        if (line != null) Console.WriteLine(pad + line);
        if (node.GetComponent<Button>() != null || node.GetComponent<InputField>() != null) return;
        for (int i = 0; i < node.childCount; i++) Print(node.GetChild(i), depth + 1);
    }
}

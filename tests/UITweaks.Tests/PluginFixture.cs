using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using UITweaks;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UITweaks.Tests;

/// <summary>Loads the plug-in once, as BepInEx would, with its config in a temp folder and the console captured.</summary>
public sealed class PluginFixture
{
    public readonly StringWriter Log = new();
    public readonly Plugin Plugin;

    public PluginFixture()
    {
        Console.SetOut(Log);
        Paths.ConfigPath = Directory.CreateTempSubdirectory("uitweaks").FullName;
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("Input").AddComponent<InputManager>();
        Plugin = new GameObject("UITweaks").AddComponent<Plugin>();
    }

    public string ConfigPath => Plugin.Config.ConfigFilePath;

    /// <summary>What the plug-in logs while the action runs.</summary>
    public string Logged(Action action)
    {
        int start = Log.ToString().Length;
        action();
        return Log.ToString()[start..];
    }

    /// <summary>Writes the value into the file and reloads it; disposing writes the old value back.</summary>
    public IDisposable Set(string section, string key, string value)
    {
        string text = File.ReadAllText(ConfigPath);
        Match line = new Regex($"^{key} = (.*)$", RegexOptions.Multiline).Match(text, text.IndexOf($"[{section}]"));
        File.WriteAllText(ConfigPath, text[..line.Index] + $"{key} = {value}" + text[(line.Index + line.Length)..]);
        Plugin.Config.Reload();
        return new Restore(() => Set(section, key, line.Groups[1].Value));
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>Plays frames, about 100 a second, until the plug-in logs the text or three seconds have passed.</summary>
    public void StepUntilLogged(string text)
    {
        int start = Log.ToString().Length;
        for (int i = 0; i < 300 && !Log.ToString()[start..].Contains(text); i++)
        {
            Frame.Step();
            Thread.Sleep(10);
        }
        Assert.Contains(text, Log.ToString()[start..]);
    }

    /// <summary>A run whose save holds one relic with these effects.</summary>
    public static SaveManager Run(int gold = 0, params RelicEffectBase[] relicEffects)
    {
        var save = new SaveManager { gold = gold };
        save.relics.Add(new RelicState { assetName = "Relic", effects = relicEffects.ToList() });
        AllGameManagers.Instance = new AllGameManagers
        {
            saveManager = save,
            replayManager = new ReplayManager(),
            timeScaleManager = new TimeScaleManager(),
        };
        return save;
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

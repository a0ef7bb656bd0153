// The loader's part: BepInEx's config folder under the working directory, the plug-in added to a new
// GameObject (so its Awake runs), then about 60 frames a second until the program is stopped.
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
new GameObject("UITweaks").AddComponent<UITweaks.Plugin>();
while (true)
{
    Frame.Step();
    Thread.Sleep(16);
}

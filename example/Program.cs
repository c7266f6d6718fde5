// The host's part, as Unity's player would do it: Example <server url> [seconds]. Sets the engine
// stand-in's settings, makes the ScenesManager object, runs frames until Ctrl+C or the time limit,
// then sends the quit message.
using System;
using System.IO;
using M5;
using UnityEngine;

Application.persistentDataPath = Path.Combine(AppContext.BaseDirectory, "data");
Application.version = "1.0";
Application.platform = RuntimePlatform.Android;

ScenesManager scenesManager = new GameObject("ScenesManager").AddComponent<ScenesManager>();
scenesManager.Url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";

Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    Application.Quit();
};
FrameLoop.RunUntil(() => false, args.Length > 1 ? float.Parse(args[1]) : float.PositiveInfinity);
FrameLoop.Quit();

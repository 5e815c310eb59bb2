// The host's part: plays the Unity player that loads the game. Usage: Example <cache folder>
using System;
using System.IO;
using System.Threading;
using UnityEngine;

string src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src"));
Application.dataPath = src;
Application.streamingAssetsPath = src + "/StreamingAssets";
Application.persistentDataPath = Directory.CreateDirectory(args[0]).FullName;

new GameObject("GameMain").AddComponent<GameMain>();
while (MonoBehaviour.Step())
{
    Thread.Sleep(1);
}
Console.WriteLine("updateStatus=" + AssetBundleUpdator.updateStatus + " " + AssetBundleUpdator.updateErrorMessage);

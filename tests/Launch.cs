/*
 * Wraps a Player running one scene for a single test: the constructor sets
 * Application.persistentDataPath to the given folder or a new temporary one, resets both static
 * server selections, sends Console output into a synchronized StringWriter and only then creates
 * the Player. Q, Click and Set find UI elements by name and match index, and Until pumps frames
 * until a condition holds. Dispose puts the original console writer back and does nothing else.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The Player over scene Main, with a fresh persistentDataPath and the log captured.</summary>
sealed class Launch : IDisposable
{
    readonly TextWriter _console = Console.Out;
    readonly StringWriter _log = new StringWriter();
    public readonly Player Player;

    public Launch(string scene = "Main", string dataPath = null)
    {
        // Passing the data path of an earlier run reuses its cache, as a restart would.
        Application.persistentDataPath = dataPath ?? Directory.CreateTempSubdirectory().FullName;
        // These indices are static, so without this reset a selection made in one test would carry
        // over to the next.
        SystemConfig.SelectedUpdateServerIndex = SystemConfig.SelectedLoginServerIndex = -1;
        Console.SetOut(TextWriter.Synchronized(_log));
        Player = new Player(scene);
    }

    public string Log => _log.ToString();

    /// <summary>
    /// Matches are counted in the order Descendants walks the tree; asking for more matches than
    /// exist throws from ElementAt, and a wrong T throws from the cast.
    /// </summary>
    public T Q<T>(string name, int n = 0) where T : VisualElement =>
        (T)Player.Document.rootVisualElement.Descendants().Where(e => e.name == name).ElementAt(n);

    public void Click(string name, int n = 0) => Assert.True(Player.Click(name, n), "click " + name);
    public void Set(string name, int n, string value) => Assert.True(Player.Set(name, n, value), "set " + name);

    /// <summary>Runs frames until the condition holds, for 30 seconds at most.</summary>
    public void Until(Func<bool> condition)
    {
        // The condition is checked before each frame, so a condition that already holds returns
        // without running any frame; otherwise each frame is followed by a 5 ms sleep.
        for (var clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(5))
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out:\n" + Log);
            Player.Frame();
        }
    }

    public void Dispose() => Console.SetOut(_console);
}

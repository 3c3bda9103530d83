// Stand-in for the Unity player, the host's part: builds scene Main in code, runs frames about 60 a
// second and reads typed commands from standard input: click NAME [N], set NAME [N] VALUE, wait SECONDS, print.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class Player
{
    readonly UnitySynchronizationContext _context = new UnitySynchronizationContext();
    readonly HashSet<MonoBehaviour> _started = new HashSet<MonoBehaviour>();
    public readonly UIDocument Document;
    public bool Quit => Application.quitRequested;

    static Player()
    {
        // As Unity's runtime does, Type.GetType("X, Name") finds assemblies loaded from bytes.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) => AppDomain.CurrentDomain.GetAssemblies()
            .LastOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);
    }

    public Player(string scene)
    {
        SynchronizationContext.SetSynchronizationContext(_context);
        Application.quitRequested = false;
        GameObject.All.Clear();
        SceneManager.LoadScene(scene);
        // Runs every static method marked RuntimeInitializeOnLoadMethod, but only from the
        // assembly that holds ConfigUI and whatever load type it names; Unity searches all script
        // assemblies and calls each method at the point its load type sets.
        foreach (var method in typeof(ConfigUI).Assembly.GetTypes()
                     .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                     .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))))
            method.Invoke(null, null);
        if (SceneManager.GetActiveScene().name != "Main") return;

        string ui = Path.Combine(AppContext.BaseDirectory, "UI");
        var go = new GameObject("Main");
        go.SetActive(false);
        Document = go.AddComponent<UIDocument>();
        Document.visualTreeAsset = new VisualTreeAsset(Path.Combine(ui, "Main.uxml"));
        Serialize(go.AddComponent<ConfigUI>(), "RowTemplate", new VisualTreeAsset(Path.Combine(ui, "ServerRow.uxml")));
        go.AddComponent<UniversalMetadataLoader>();
        go.AddComponent<global::Main>();
        go.SetActive(true);
    }

    /// <summary>Sets a [SerializeField] as Unity's serializer would.</summary>
    public static void Serialize(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// Unity's loop also calls FixedUpdate and LateUpdate; a frame here sends only Start, Update
    /// and OnGUI.
    /// </summary>
    public void Frame()
    {
        _context.Run();
        var behaviours = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Where(b => b.enabled).ToList();
        foreach (var b in behaviours.Where(_started.Add)) b.Send("Start");
        foreach (var b in behaviours) b.Send("Update");
        // OnGUI gets only these two events here; Unity also sends it input events such as mouse
        // and keyboard events.
        foreach (var type in new[] { EventType.Layout, EventType.Repaint })
        {
            Event.current = new Event { type = type };
            foreach (var b in behaviours) b.Send("OnGUI");
        }
    }

    IEnumerable<VisualElement> Named(string name) =>
        Document?.rootVisualElement.Descendants().Where(e => e.name == name) ?? Enumerable.Empty<VisualElement>();

    public bool Click(string name, int n = 0)
    {
        if (Named(name).ElementAtOrDefault(n) is not Button button || !button.enabledInHierarchy) return false;
        button.Click();
        return true;
    }

    public bool Set(string name, int n, string value)
    {
        switch (Named(name).ElementAtOrDefault(n))
        {
            case TextField field: field.value = value; return true;
            case Toggle toggle when bool.TryParse(value, out var on): toggle.value = on; return true;
            default: return false;
        }
    }

    /// <summary>Each displayed named element: name, text or value, whether disabled, classes.</summary>
    public string Print() => string.Join("\n", Displayed(Document?.rootVisualElement).Where(e => e.name != null).Select(e =>
        $"{e.name}: {Shown(e)?.Replace("\n", "\\n")}{(e.enabledInHierarchy ? "" : " (disabled)")}{string.Concat(e.classes.Select(c => " ." + c))}"));

    static IEnumerable<VisualElement> Displayed(VisualElement e) => e == null || e.style.display == DisplayStyle.None
        ? Enumerable.Empty<VisualElement>() : e.Children().SelectMany(Displayed).Prepend(e);

    static string Shown(VisualElement e) => e switch
    {
        TextElement t => t.text,
        TextField f => f.value,
        Toggle t => t.value.ToString(),
        ProgressBar p => p.value.ToString(),
        _ => "",
    };

    /// <summary>Runs frames for that long, about 60 a second.</summary>
    public void Wait(double seconds)
    {
        for (var end = Time.realtimeSinceStartup + seconds; Time.realtimeSinceStartup < end && !Quit; Thread.Sleep(16)) Frame();
    }

    public void Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool indexed = words.Length > 3 && int.TryParse(words[2], out _);
        bool done = words.FirstOrDefault() switch
        {
            "click" when words.Length > 1 => Click(words[1], words.Length > 2 ? int.Parse(words[2]) : 0),
            "set" when words.Length > 2 => Set(words[1], indexed ? int.Parse(words[2]) : 0, string.Join(' ', words.Skip(indexed ? 3 : 2))),
            "wait" when words.Length > 1 => Run(() => Wait(double.Parse(words[1]))),
            "print" => Run(() => Console.WriteLine(Print())),
            null => true,
            _ => false,
        };
        if (!done) Console.WriteLine($"[Player] 无法执行: {line}（click NAME [N] | set NAME [N] VALUE | wait SECONDS | print）");
    }

    static bool Run(Action action)
    {
        action();
        return true;
    }

    static void Main(string[] args)
    {
        var player = new Player(args.Length > 0 ? args[0] : "Main");
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!player.Quit && !lines.IsCompleted)
        {
            if (lines.TryTake(out var line)) player.Command(line);
            player.Frame();
            Thread.Sleep(16);
        }
    }
}

// Plays the host of the first pass, as a player meets it: builds the scene (MainCanvas and an
// object with GameStart), runs the frames, prints the screen whenever it changes and answers the
// message boxes from standard input. Ends when the game quits or when GameMain has taken over and
// the update panel is gone.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    const string Usage = "usage: Example [--language <SystemLanguage name>] [--memory <MB>]";

    static readonly ConcurrentQueue<string> s_Commands = new ConcurrentQueue<string>();
    static volatile bool s_InputClosed;
    static volatile bool s_Interrupted;
    static readonly Stopwatch s_Clock = Stopwatch.StartNew();

    static int Main(string[] args)
    {
        if (!ReadOptions(args))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        Console.WriteLine("Device: language {0}, memory {1} MB. Data: {2}", Host.systemLanguage, Host.systemMemorySize, Host.persistentDataPath);
        Console.WriteLine("Type ok, cancel or close (a button of the open box) or esc (the Escape key), then Enter.");

        // Standard input is read on its own thread so the frames go on while nobody types.
        Thread reader = new Thread(ReadInput);
        reader.IsBackground = true;
        reader.Start();
        // Ctrl-C ends the run like the other ways out, so the log is written.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; s_Interrupted = true; };

        // The scene the game starts with.
        new GameObject("MainCanvas").AddComponent<Canvas>();
        GameObject startObject = new GameObject("GameStart");
        startObject.AddComponent<GameStart>();

        string lastScreen = null;
        int urlsShown = 0;
        int exitCode = 0;
        string pendingNote = null;
        while (true)
        {
            if (!Host.Step())
            {
                PrintScreen(ref lastScreen);
                Console.WriteLine("The game quit.");
                break;
            }
            PrintScreen(ref lastScreen);
            for (; urlsShown < Host.openedURLs.Count; urlsShown++)
            {
                Console.WriteLine("Opened URL: {0}", Host.openedURLs[urlsShown]);
            }

            GameObject box = GameObject.Find("FirstpassMessageBox(Clone)");
            if (HasGameMain(startObject) && !GameObject.Find("HotUpdatePanel(Clone)") && !box)
            {
                Console.WriteLine("GameMain has taken over and the update panel is gone: start-up done.");
                break;
            }
            if (s_Interrupted)
            {
                Console.WriteLine("Interrupted.");
                exitCode = 130;
                break;
            }

            // One command a frame, so each one sees the screen that the previous one left.
            string command;
            if (s_Commands.TryPeek(out command))
            {
                if (command == "esc")
                {
                    s_Commands.TryDequeue(out command);
                    Echo(command);
                    Host.ReleaseKey(KeyCode.Escape);
                }
                else if (command == "ok" || command == "cancel" || command == "close")
                {
                    if (box)
                    {
                        s_Commands.TryDequeue(out command);
                        Click(box, command);
                        pendingNote = null;
                    }
                    else if (pendingNote != command)
                    {
                        pendingNote = command;
                        Console.WriteLine("(no message box is open: '{0}' waits for the next one)", command);
                    }
                }
                else
                {
                    s_Commands.TryDequeue(out command);
                    if (command.Length > 0)
                    {
                        Console.WriteLine("Unknown command '{0}': type ok, cancel, close or esc.", command);
                    }
                }
            }
            else if (s_InputClosed && s_Commands.IsEmpty && box)
            {
                Console.WriteLine("Standard input is closed while the message box waits for an answer: ending without one.");
                exitCode = 1;
                break;
            }
            Thread.Sleep(5);
        }

        if (!Host.hasQuit)
        {
            // The process ends here, so the game gets its quit messages as when the app is closed.
            Application.Quit();
            Host.Step();
        }
        // GameStart closes the log on quit; once GameMain has taken over it is gone, so the host does.
        Log.Close();
        return exitCode;
    }

    static bool ReadOptions(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            if (args[i] == "--language" && value != null)
            {
                SystemLanguage language;
                if (!Enum.TryParse(value, true, out language) || !Enum.IsDefined(typeof(SystemLanguage), language))
                {
                    Console.Error.WriteLine("Unknown language '{0}'. Known: {1}", value, string.Join(", ", Enum.GetNames(typeof(SystemLanguage))));
                    return false;
                }
                Host.systemLanguage = language;
                i++;
            }
            else if (args[i] == "--memory" && value != null)
            {
                int memory;
                if (!int.TryParse(value, out memory) || memory <= 0)
                {
                    Console.Error.WriteLine("--memory takes a size in MB, e.g. --memory 512.");
                    return false;
                }
                Host.systemMemorySize = memory;
                i++;
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    static void ReadInput()
    {
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            s_Commands.Enqueue(line.Trim().ToLowerInvariant());
        }
        s_InputClosed = true;
    }

    /// <summary>Shows a command read from a pipe or a file; a terminal shows what was typed.</summary>
    static void Echo(string command)
    {
        if (Console.IsInputRedirected)
        {
            Console.WriteLine("> {0}", command);
        }
    }

    static bool HasGameMain(GameObject startObject)
    {
        foreach (MonoBehaviour behaviour in startObject.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour.GetType().Name == "GameMain")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Clicks the OK, Cancel or Close button of the box, when it shows that button.</summary>
    static void Click(GameObject box, string command)
    {
        string path = command == "ok" ? "Content/Buttons/OKButton" : command == "cancel" ? "Content/Buttons/CancelButton" : "Content/CloseButton";
        Transform button = box.transform.Find(path);
        if (button == null || !button.gameObject.activeInHierarchy)
        {
            Console.WriteLine("This box has no {0} button.", command);
            return;
        }
        Echo(command);
        button.GetComponent<Button>().onClick.Invoke();
    }

    /// <summary>Prints the screen, read from the live objects, when it differs from the last one.</summary>
    static void PrintScreen(ref string lastScreen)
    {
        StringBuilder screen = new StringBuilder();
        GameObject panel = GameObject.Find("HotUpdatePanel(Clone)");
        if (panel)
        {
            AddLine(screen, "tips", panel, "Loading/Progress/Tips");
            AddLine(screen, "progress", panel, "Loading/Progress/Slider/Text");
            AddLine(screen, "sub tips", panel, "Loading/SubProgress/Tips");
            AddLine(screen, "version", panel, "VersionText");
        }
        GameObject box = GameObject.Find("FirstpassMessageBox(Clone)");
        if (box)
        {
            AddLine(screen, "box title", box, "Content/LeftLayout/Text");
            AddLine(screen, "box", box, "Content/Label/Text");
            StringBuilder buttons = new StringBuilder();
            AddButton(buttons, "ok", box, "Content/Buttons/OKButton");
            AddButton(buttons, "cancel", box, "Content/Buttons/CancelButton");
            AddButton(buttons, "close", box, "Content/CloseButton");
            screen.AppendFormat("  {0,-10}{1}\n", "buttons", buttons.ToString().Trim());
        }
        string text = screen.ToString();
        if (text != lastScreen)
        {
            lastScreen = text;
            Console.Write("--- {0:0.00} s ---\n{1}", s_Clock.Elapsed.TotalSeconds, text.Length > 0 ? text : "  (nothing on the screen)\n");
        }
    }

    /// <summary>The text under root at path, or null when it is hidden, missing or empty.</summary>
    static string TextAt(GameObject root, string path)
    {
        Transform t = root.transform.Find(path);
        if (t == null || !t.gameObject.activeInHierarchy)
        {
            return null;
        }
        Text text = t.GetComponent<Text>();
        return text && text.text.Length > 0 ? text.text : null;
    }

    static void AddLine(StringBuilder screen, string label, GameObject root, string path)
    {
        string text = TextAt(root, path);
        if (text != null)
        {
            screen.AppendFormat("  {0,-10}{1}\n", label, text.Replace("\n", "\n            "));
        }
    }

    static void AddButton(StringBuilder buttons, string command, GameObject box, string path)
    {
        Transform button = box.transform.Find(path);
        if (button != null && button.gameObject.activeInHierarchy)
        {
            string label = TextAt(box, path + "/Text");
            buttons.Append(label == null ? string.Format("[{0}]  ", command) : string.Format("[{0}] {1}  ", command, label));
        }
    }
}

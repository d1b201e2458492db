/*
 * Each input line is split on spaces and dispatched in a fixed order. A number runs that many
 * frames, and a KeyCode name holds that key for the trailing count of frames. Tilt and mouse set
 * Input, and resume clears the global pause. Any other word is tried first as a public Game
 * method, then as a public Game property, both by reflection. A command that throws has its
 * message printed, and the loop goes on.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

// The host's part: lays out the placeholder scene, then runs frames from the commands on standard input
// and prints a line of what the game shows after each.
Game game = ExampleScene.Build(args.Length > 0 ? int.Parse(args[0]) : Environment.TickCount);
Engine.Frame();
Console.WriteLine(Show());
string line;
while ((line = Console.ReadLine()) != null) {
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) {
        continue;
    }
    try {
        Run(words);
    } catch (Exception e) {
        // Invoke wraps a called method's exception in TargetInvocationException, so the inner
        // message is shown when there is one.
        Console.WriteLine("error: " + (e.InnerException ?? e).Message);
    }
    Console.WriteLine(Show());
}

void Run(string[] words) {
    // The last word counts frames only when there are two or more words and it parses: 'A 10' runs
    // 10 frames, while 'A' or 'A x' runs 1.
    int frames = words.Length > 1 && int.TryParse(words[^1], out int n) ? n : 1;
    if (int.TryParse(words[0], out int count)) {
        RunFrames(count);
    } else if (Enum.TryParse(words[0], out KeyCode key)) {
        Input.SetKey(key, true);
        RunFrames(frames);
        // The key is released after the frames, so GetKeyDown sees the press on the first of them
        // only.
        Input.SetKey(key, false);
    } else if (words[0] == "tilt") {
        Input.acceleration = new Vector3(Parse(words[1]), 0, 0);
        // 'tilt 0.5' runs one frame, and 'tilt 0.5 20' runs twenty.
        RunFrames(words.Length > 2 ? frames : 1);
        Input.acceleration = Vector3.zero;
    } else if (words[0] == "mouse") {
        Input.mousePosition = new Vector3(Parse(words[1]), Parse(words[2]), 0);
    } else if (words[0] == "resume") {
        Global.m_gamePause = false;
    } else if (typeof(Game).GetMethod(words[0]) is MethodInfo method) {
        object[] values = method.GetParameters().Select((p, i) => i + 1 < words.Length ? Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture) : p.DefaultValue).ToArray();
        object result = method.Invoke(game, values);
        if (method.ReturnType != typeof(void)) {
            Console.WriteLine(words[0] + " = " + result);
        }
    } else if (typeof(Game).GetProperty(words[0]) is PropertyInfo property) {
        property.SetValue(game, Convert.ChangeType(words[1], property.PropertyType, CultureInfo.InvariantCulture));
    } else {
        Console.WriteLine("unknown command: " + words[0]);
    }
}

void RunFrames(int count) {
    for (int i = 0; i < count; i++) {
        Engine.Frame();
    }
}

float Parse(string word) {
    return float.Parse(word, CultureInfo.InvariantCulture);
}

string Show() {
    GameUI ui = GameUI.Instance;
    // Names the state by the first public const of Game whose value, cast to int, equals
    // game.state, or '-' if none does.
    string state = typeof(Game).GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetValue(null) == game.state)?.Name ?? "-";
    string shown = string.Join(" ", typeof(GameUI).GetFields().Where(f => f.DeclaringType == typeof(GameUI) && f.FieldType == typeof(GameObject))
        .Select(f => (GameObject)f.GetValue(ui)).Where(e => e.activeSelf).Select(e => e.name));
    Vector3 car = game.mycarTrans == null ? Vector3.zero : game.mycarTrans.position;
    return FormattableString.Invariant($"frame {Time.frameCount} {state} x {car.x:F2} z {car.z:F1} speed {Game.moveSpeed.z:F1} | score {ui.score} time {ui.time} speed {ui.speed:F0} x{ui.scoreTimes} life {ui.life} gold {ui.gold} nitro {ui.nitroValue:F0}{(ui.nitroUsable ? "" : " (empty)")} count {ui.countdownNum} [{shown}] | cars {Car.activeCars.Count} items {GameScene.Instance.list_items.Count} police z {game.policeCar.position.z:F1}{(game.police.soundOff ? " muted" : "")}");
}

// Stand-in for the Unity engine: the keyboard, mouse and clicks of a player, read as typed console lines,
// one event a frame. The commands are listed in the README ("Console commands").
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ConsoleInput
    {
        private static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private static volatile bool endOfInput;
        private static float resumeAt;

        /// <summary>Reads standard input on a background thread; the end of input quits after the last line.</summary>
        public static void StartReading()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
                endOfInput = true;
            }) { IsBackground = true };
            reader.Start();
        }

        /// <summary>Handles at most one waiting line; called once a frame.</summary>
        public static void Pump()
        {
            // Unlike a Unity player, whose input comes from devices, here a wait command holds
            // back every later line until its real-time deadline, while frames keep running.
            if (Time.realtimeSinceStartup < resumeAt) return;
            if (lines.TryDequeue(out string line)) Execute(line);
            else if (endOfInput) Application.Quit();
        }

        public static void Execute(string line)
        {
            string[] p = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 || p[0].StartsWith("#")) return;
            string rest(int from) => string.Join(' ', p.Skip(from));
            try
            {
                switch (p[0].ToLowerInvariant())
                {
                    case "press": Input.Press(Key(p[1])); break;
                    case "hold": Input.Hold(Key(p[1])); break;
                    case "release": Input.Release(Key(p[1])); break;
                    case "mouse": Input.MoveMouse(Num(p[1]), Num(p[2])); break;
                    case "wait": resumeAt = Time.realtimeSinceStartup + Num(p[1]); break;
                    case "quit": Application.Quit(); break;
                    case "pause":
                        EngineHost.Broadcast("OnApplicationPause", true);
                        EngineHost.Broadcast("OnApplicationFocus", false);
                        break;
                    case "resume":
                        EngineHost.Broadcast("OnApplicationFocus", true);
                        EngineHost.Broadcast("OnApplicationPause", false);
                        break;
                    case "click":
                        var button = Find<Button>(rest(1));
                        if (button != null && button.IsInteractable()) button.onClick.Invoke();
                        else Say($"{rest(1)} can't be clicked now");
                        break;
                    case "type":
                        var field = Find<TMP_InputField>(p[1]);
                        if (field != null) field.text = rest(2);
                        break;
                    case "pick":
                        var dropdown = Find<TMP_Dropdown>(p[1]);
                        if (dropdown != null) dropdown.value = (int)Num(p[2]);
                        break;
                    case "slide":
                        var slider = Find<Slider>(p[1]);
                        if (slider != null) slider.value = Num(p[2]);
                        break;
                    case "toggle":
                        var toggle = Find<Toggle>(p[1]);
                        if (toggle != null) toggle.isOn = p[2] == "on";
                        break;
                    case "call": Call(p[1], p[2], p.Skip(3).ToArray()); break;
                    default: Say($"unknown command '{p[0]}'"); break;
                }
            }
            catch (IndexOutOfRangeException)
            {
                Say($"'{line}' misses an argument");
            }
            catch (FormatException)
            {
                Say($"'{line}' has a bad number or key");
            }
        }

        private static void Say(string text) => EngineHost.Print("[input] " + text);

        private static KeyCode Key(string name) => Input.TryParseKey(name, out var key) ? key : throw new FormatException();
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static T Find<T>(string objectName) where T : Component
        {
            var found = EngineHost.FindAll<T>().FirstOrDefault(c => c.gameObject.name == objectName);
            if (found == null) Say($"no active {typeof(T).Name} named {objectName}");
            return found;
        }

        // call OBJECT [Component.]Method args...: a public method, as a button wired in the editor would call it.
        private static void Call(string objectName, string method, string[] args)
        {
            string componentName = null;
            if (method.Contains('.'))
            {
                componentName = method.Substring(0, method.IndexOf('.'));
                method = method.Substring(method.IndexOf('.') + 1);
            }
            var go = EngineHost.FindAll<GameObject>().FirstOrDefault(g => g.name == objectName);
            if (go == null) { Say($"no active object named {objectName}"); return; }
            foreach (var c in go.GetComponents<MonoBehaviour>())
            {
                if (componentName != null && c.GetType().Name != componentName) continue;
                var methods = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(mi => mi.Name == method).ToList();
                var m = methods.FirstOrDefault(mi => mi.GetParameters().Length == args.Length);
                // If no overload matches the argument count, all arguments are joined with spaces
                // and passed to a one-string overload.
                if (m == null && args.Length > 1)
                {
                    // one text argument may hold spaces: "call Player SendChatMessage hallo allemaal"
                    m = methods.FirstOrDefault(mi => mi.GetParameters().Length == 1 && mi.GetParameters()[0].ParameterType == typeof(string));
                    if (m != null) args = new[] { string.Join(' ', args) };
                }
                if (m == null) continue;
                var values = m.GetParameters().Select((pi, i) => Convert(args[i], pi.ParameterType)).ToArray();
                try
                {
                    object result = m.Invoke(c, values);
                    if (m.ReturnType != typeof(void)) Say($"{objectName}.{method} = {Describe(result)}");
                }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
            Say($"{objectName} has no public method {method} taking {args.Length} argument(s)");
        }

        // A returned value as a person reads it: plain values as they are, collections item by item, objects field by field.
        private static string Describe(object value)
        {
            if (value == null) return "null";
            if (value is string || value.GetType().IsPrimitive || value is Vector3 || value is Object) return value.ToString();
            if (value is System.Collections.IDictionary dict)
            {
                return "{" + string.Join("; ", dict.Keys.Cast<object>().Select(k => $"{k}: {Describe(dict[k])}")) + "}";
            }
            if (value is System.Collections.IEnumerable list) return "[" + string.Join("; ", list.Cast<object>().Select(Describe)) + "]";
            var fields = value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            return fields.Length == 0 ? value.ToString() : string.Join(" ", fields.Select(f => $"{f.Name}={f.GetValue(value)}"));
        }

        private static object Convert(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(Vector3))
            {
                var xyz = s.Split(',').Select(Num).ToArray();
                return new Vector3(xyz[0], xyz[1], xyz[2]);
            }
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}

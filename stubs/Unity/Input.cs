// Stand-in for the Unity engine: the Input System package (UnityEngine.InputSystem). It loads the
// project-wide actions asset (InputSystem_Actions.inputactions, Unity's JSON format) and evaluates
// its actions against a keyboard and a mouse that the host feeds through InputState: keyboard
// buttons, 2D-vector composites of keys, and <Mouse>/delta (a Pointer). Only the members the game
// calls, plus InputState, the host's feed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        /// <summary>The file the game's project copies next to its assembly.</summary>
        private const string ProjectWideFile = "InputSystem_Actions.inputactions";

        private static InputActionAsset _actions;

        /// <summary>
        /// The project-wide actions, loaded once. Unity 6 enables them when the player starts, so
        /// scripts that never call Enable() still read them.
        /// </summary>
        public static InputActionAsset actions
        {
            get
            {
                if (ReferenceEquals(_actions, null))
                {
                    string path = Path.Combine(AppContext.BaseDirectory, ProjectWideFile);
                    if (!File.Exists(path))
                    {
                        throw new InvalidOperationException("No project-wide input actions: " + path + " is missing.");
                    }
                    _actions = InputActionAsset.Parse(File.ReadAllText(path));
                    _actions.Enable();
                }
                return _actions;
            }
        }

        /// <summary>Back to the state at player start, if the asset has been loaded.</summary>
        internal static void ResetActions()
        {
            if (ReferenceEquals(_actions, null)) return;
            _actions.Enable();
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputAction> actions = new List<InputAction>();

        /// <summary>
        /// Finds "Map/Action", a bare "Action" (first map that has it) or an action id. Names
        /// compare case-insensitively, as in the Input System.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));

            string mapName = null, actionName = actionNameOrId;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0)
            {
                mapName = actionNameOrId.Substring(0, slash);
                actionName = actionNameOrId.Substring(slash + 1);
            }

            foreach (var action in actions)
            {
                if (mapName != null && !Same(action.mapName, mapName)) continue;
                if (Same(action.name, actionName)) return action;
            }
            if (mapName == null)
            {
                string id = actionNameOrId.Trim('{', '}');
                foreach (var action in actions)
                {
                    if (Same(action.id, id)) return action;
                }
            }

            if (throwIfNotFound)
            {
                throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            }
            return null;
        }

        public void Enable()
        {
            foreach (var action in actions) action.enabledFlag = true;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Builds an asset from the JSON of a .inputactions file.</summary>
        internal static InputActionAsset Parse(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            var root = doc.RootElement;
            asset.name = Text(root, "name") ?? "InputActions";

            if (!root.TryGetProperty("maps", out var maps)) return asset;
            foreach (var map in maps.EnumerateArray())
            {
                string mapName = Text(map, "name") ?? "";
                var mapActions = new List<InputAction>();
                if (map.TryGetProperty("actions", out var actionList))
                {
                    foreach (var a in actionList.EnumerateArray())
                    {
                        var action = new InputAction(Text(a, "name") ?? "", mapName, Text(a, "id") ?? "",
                            Text(a, "type") ?? "Value");
                        WarnIgnored(Text(a, "processors"), Text(a, "interactions"), mapName + "/" + action.name);
                        mapActions.Add(action);
                    }
                }

                if (map.TryGetProperty("bindings", out var bindingList))
                {
                    Vector2Composite composite = null;
                    foreach (var b in bindingList.EnumerateArray())
                    {
                        string path = Text(b, "path") ?? "";
                        var action = mapActions.Find(x => Same(x.name, Text(b, "action")) || Same(x.id, Text(b, "action")));
                        WarnIgnored(Text(b, "processors"), Text(b, "interactions"), mapName + "/" + Text(b, "action"));

                        if (Flag(b, "isPartOfComposite"))
                        {
                            // Parts follow their composite; a part without one binds nothing.
                            composite?.AddPart(Text(b, "name"), path);
                            continue;
                        }

                        composite = null;
                        if (Flag(b, "isComposite"))
                        {
                            composite = Vector2Composite.Create(path, mapName + "/" + Text(b, "action"));
                            if (composite != null) action?.bindings.Add(composite);
                            continue;
                        }

                        var control = InputState.Resolve(path);
                        // Paths to devices that do not exist here (a gamepad, say) resolve to no
                        // control, as they would in Unity with that device unplugged.
                        if (control != null) action?.bindings.Add(new ControlBinding(control));
                    }
                }
                asset.actions.AddRange(mapActions);
            }
            return asset;
        }

        private static void WarnIgnored(string processors, string interactions, string where)
        {
            if (!string.IsNullOrEmpty(processors) || !string.IsNullOrEmpty(interactions))
            {
                Debug.LogWarning("Input stand-in ignores processors and interactions (" + where + ").");
            }
        }

        private static string Text(JsonElement e, string property) =>
            e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static bool Flag(JsonElement e, string property) =>
            e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.True;
    }

    public class InputAction
    {
        // The Input System's default press point for IsPressed and the press queries.
        private const float PressPoint = 0.5f;

        internal readonly string mapName;
        internal readonly string id;
        internal readonly bool isButton;
        internal readonly List<Binding> bindings = new List<Binding>();
        internal bool enabledFlag;

        internal InputAction(string name, string mapName, string id, string type)
        {
            this.name = name;
            this.mapName = mapName;
            this.id = id;
            isButton = string.Equals(type, "Button", StringComparison.OrdinalIgnoreCase);
        }

        public string name { get; }

        public bool enabled => enabledFlag;

        /// <summary>
        /// The control driving the action this frame (the most actuated one), or null when nothing
        /// bound to it is actuated.
        /// </summary>
        public InputControl activeControl => enabledFlag ? Strongest(false).control : null;

        /// <summary>
        /// The value of the most actuated binding; default when nothing is actuated or the action
        /// is disabled. Asking for the wrong type throws, as in Unity.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabledFlag) return default;
            var best = Strongest(false);
            if (best.control == null) return default;
            if (best.value is TValue value) return value;
            throw new InvalidOperationException(
                $"Cannot read value of type '{typeof(TValue).Name}' from control '{best.control.path}' bound to action " +
                $"'{mapName}/{name}' (value type '{best.value.GetType().Name}')");
        }

        public bool IsPressed() => enabledFlag && Pressed(false);

        /// <summary>True in the frame the action crossed the press point, including a key that went down and up between frames.</summary>
        public bool WasPressedThisFrame() => enabledFlag && !Pressed(true) && (Pressed(false) || AnyEvent(true));

        private bool Pressed(bool previous)
        {
            var best = Strongest(previous);
            return best.control != null && best.magnitude >= PressPoint;
        }

        private bool AnyEvent(bool down)
        {
            foreach (var b in bindings)
            {
                if (b.HadEvent(down)) return true;
            }
            return false;
        }

        /// <summary>Conflict resolution as in Unity: the binding with the greatest actuation drives the action.</summary>
        private Actuation Strongest(bool previous)
        {
            var best = default(Actuation);
            foreach (var b in bindings)
            {
                var a = b.Evaluate(previous);
                if (a.control == null) continue;
                if (best.control == null || a.magnitude > best.magnitude) best = a;
            }
            return best;
        }
    }

    internal struct Actuation
    {
        public InputControl control;
        public object value;
        public float magnitude;
    }

    internal abstract class Binding
    {
        /// <summary>The binding's state this frame, or last frame when <paramref name="previous"/>.</summary>
        public abstract Actuation Evaluate(bool previous);

        /// <summary>Whether a bound key went down (or up) since the frame before.</summary>
        public abstract bool HadEvent(bool down);
    }

    /// <summary>A single control: a key (a button, value 1) or the pointer delta (a Vector2).</summary>
    internal sealed class ControlBinding : Binding
    {
        private readonly InputControl _control;

        public ControlBinding(InputControl control)
        {
            _control = control;
        }

        public override Actuation Evaluate(bool previous)
        {
            if (_control.key >= 0)
            {
                if (!InputState.KeyDown(_control.key, previous)) return default;
                return new Actuation { control = _control, value = 1f, magnitude = 1f };
            }
            Vector2 delta = InputState.Delta(previous);
            if (delta.x == 0f && delta.y == 0f) return default;
            return new Actuation { control = _control, value = delta, magnitude = delta.magnitude };
        }

        public override bool HadEvent(bool down) => _control.key >= 0 && InputState.KeyEvent(_control.key, down);
    }

    /// <summary>The "2DVector" composite over up/down/left/right parts.</summary>
    internal sealed class Vector2Composite : Binding
    {
        private readonly List<InputControl> _up = new List<InputControl>(), _down = new List<InputControl>(),
            _left = new List<InputControl>(), _right = new List<InputControl>();

        // The composite's modes: 0 Analog, 1 DigitalNormalized (the default), 2 Digital. Keys are
        // digital, so only the normalization differs.
        private bool _normalize = true;

        public static Vector2Composite Create(string path, string where)
        {
            string kind = path, args = "";
            int paren = path.IndexOf('(');
            if (paren >= 0)
            {
                kind = path.Substring(0, paren);
                args = path.Substring(paren + 1).TrimEnd(')');
            }
            if (!string.Equals(kind.Trim(), "2DVector", StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning("Input stand-in has no '" + kind + "' composite (" + where + "); it binds nothing.");
                return null;
            }

            var composite = new Vector2Composite();
            foreach (var pair in args.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=');
                if (kv.Length == 2 && kv[0].Trim() == "mode") composite._normalize = kv[1].Trim() == "1";
            }
            return composite;
        }

        public void AddPart(string part, string path)
        {
            var control = InputState.Resolve(path);
            if (control == null) return;
            switch (part?.ToLowerInvariant())
            {
                case "up": _up.Add(control); break;
                case "down": _down.Add(control); break;
                case "left": _left.Add(control); break;
                case "right": _right.Add(control); break;
            }
        }

        public override Actuation Evaluate(bool previous)
        {
            InputControl driver = null;
            float up = Part(_up, previous, ref driver), down = Part(_down, previous, ref driver);
            float left = Part(_left, previous, ref driver), right = Part(_right, previous, ref driver);
            if (driver == null) return default;

            var v = new Vector2(right - left, up - down);
            if (_normalize) v = v.normalized;
            return new Actuation { control = driver, value = v, magnitude = v.magnitude };
        }

        private static float Part(List<InputControl> controls, bool previous, ref InputControl driver)
        {
            foreach (var c in controls)
            {
                if (c.key >= 0 && InputState.KeyDown(c.key, previous))
                {
                    if (driver == null) driver = c;
                    return 1f;
                }
            }
            return 0f;
        }

        public override bool HadEvent(bool down)
        {
            foreach (var list in new[] { _up, _down, _left, _right })
            {
                foreach (var c in list)
                {
                    if (c.key >= 0 && InputState.KeyEvent(c.key, down)) return true;
                }
            }
            return false;
        }
    }

    public class InputControl
    {
        // Index into InputState's key table, or -1 for controls that are not keys.
        internal readonly int key;
        private readonly InputDevice _device;

        internal InputControl(string name, InputDevice device, int key)
        {
            this.name = name;
            _device = device;
            this.key = key;
        }

        public string name { get; }

        /// <summary>The device this control belongs to (a device is its own device).</summary>
        public InputDevice device => _device ?? (InputDevice)this;

        public string path => _device == null ? "/" + name : "/" + _device.name + "/" + name;
    }

    public class InputDevice : InputControl
    {
        internal InputDevice(string name) : base(name, null, -1)
        {
        }
    }

    public class Pointer : InputDevice
    {
        internal Pointer(string name) : base(name)
        {
        }
    }

    public class Mouse : Pointer
    {
        internal Mouse() : base("Mouse")
        {
        }
    }

    public class Keyboard : InputDevice
    {
        internal Keyboard() : base("Keyboard")
        {
        }
    }

    /// <summary>
    /// Stand-in only: the host's feed of the keyboard and mouse. Key changes and pointer motion
    /// queue up between frames; BeginFrame latches them, so every script in a frame reads the same
    /// input, as after the Input System's per-frame update.
    /// </summary>
    public static class InputState
    {
        // Input System key control names (as in "<Keyboard>/leftShift").
        private static readonly string[] KeyNames = BuildKeyNames();

        private static readonly Dictionary<string, int> KeyIndex = BuildIndex();

        private static readonly Keyboard KeyboardDevice = new Keyboard();
        private static readonly Mouse MouseDevice = new Mouse();
        private static readonly InputControl[] KeyControls = BuildKeyControls();
        private static readonly InputControl MouseDelta = new InputControl("delta", MouseDevice, -1);

        // Live state (as the host sets it), and this and last frame's latched state.
        private static readonly bool[] Live = new bool[KeyNames.Length];
        private static readonly bool[] Now = new bool[KeyNames.Length];
        private static readonly bool[] Before = new bool[KeyNames.Length];
        // Down/up transitions queued since the last frame, and those latched for this frame.
        private static readonly bool[] QueuedDown = new bool[KeyNames.Length];
        private static readonly bool[] QueuedUp = new bool[KeyNames.Length];
        private static readonly bool[] FrameDown = new bool[KeyNames.Length];
        private static readonly bool[] FrameUp = new bool[KeyNames.Length];

        private static Vector2 _queuedDelta, _delta, _deltaBefore;

        /// <summary>Presses or releases a key by its Input System name (case-insensitive); false for an unknown name.</summary>
        public static bool SetKey(string key, bool down)
        {
            if (key == null || !KeyIndex.TryGetValue(key, out int i)) return false;
            if (Live[i] == down) return true;
            Live[i] = down;
            if (down) QueuedDown[i] = true;
            else QueuedUp[i] = true;
            return true;
        }

        /// <summary>Pointer motion for the coming frame; several calls before a frame add up.</summary>
        public static void AddPointerDelta(Vector2 delta)
        {
            _queuedDelta += delta;
        }

        internal static void Reset()
        {
            Array.Clear(Live, 0, Live.Length);
            Array.Clear(Now, 0, Now.Length);
            Array.Clear(Before, 0, Before.Length);
            Array.Clear(QueuedDown, 0, QueuedDown.Length);
            Array.Clear(QueuedUp, 0, QueuedUp.Length);
            Array.Clear(FrameDown, 0, FrameDown.Length);
            Array.Clear(FrameUp, 0, FrameUp.Length);
            _queuedDelta = _delta = _deltaBefore = Vector2.zero;
            InputSystem.ResetActions();
        }

        /// <summary>Latches this frame's input: key states and transitions, and the queued pointer delta.</summary>
        internal static void BeginFrame()
        {
            for (int i = 0; i < KeyNames.Length; i++)
            {
                Before[i] = Now[i];
                Now[i] = Live[i];
                FrameDown[i] = QueuedDown[i];
                FrameUp[i] = QueuedUp[i];
                QueuedDown[i] = QueuedUp[i] = false;
            }
            _deltaBefore = _delta;
            _delta = _queuedDelta;
            _queuedDelta = Vector2.zero;
        }

        internal static bool KeyDown(int key, bool previous) => previous ? Before[key] : Now[key];

        internal static bool KeyEvent(int key, bool down) => down ? FrameDown[key] : FrameUp[key];

        internal static Vector2 Delta(bool previous) => previous ? _deltaBefore : _delta;

        /// <summary>The control at a binding path such as "&lt;Keyboard&gt;/w" or "&lt;Mouse&gt;/delta"; null if none here.</summary>
        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            int close = path.IndexOf(">/", StringComparison.Ordinal);
            if (close < 0) return null;
            string layout = path.Substring(1, close - 1);
            string control = path.Substring(close + 2);

            if (string.Equals(layout, "Keyboard", StringComparison.OrdinalIgnoreCase))
            {
                return KeyIndex.TryGetValue(control, out int i) ? KeyControls[i] : null;
            }
            // The mouse is the only pointer here, so <Pointer>/delta is its delta too.
            if ((string.Equals(layout, "Mouse", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(layout, "Pointer", StringComparison.OrdinalIgnoreCase))
                && string.Equals(control, "delta", StringComparison.OrdinalIgnoreCase))
            {
                return MouseDelta;
            }
            return null;
        }

        private static string[] BuildKeyNames()
        {
            var names = new List<string>();
            for (char c = 'a'; c <= 'z'; c++) names.Add(c.ToString());
            // Digit keys are named "1".."9" then "0", in keyboard order.
            for (int d = 1; d <= 10; d++) names.Add((d % 10).ToString());
            names.AddRange(new[]
            {
                "enter", "escape", "tab", "space", "backspace",
                "leftShift", "rightShift", "leftCtrl", "rightCtrl", "leftAlt", "rightAlt",
                "upArrow", "downArrow", "leftArrow", "rightArrow",
            });
            return names.ToArray();
        }

        private static Dictionary<string, int> BuildIndex()
        {
            var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < KeyNames.Length; i++) index[KeyNames[i]] = i;
            return index;
        }

        private static InputControl[] BuildKeyControls()
        {
            var controls = new InputControl[KeyNames.Length];
            for (int i = 0; i < KeyNames.Length; i++) controls[i] = new InputControl(KeyNames[i], KeyboardDevice, i);
            return controls;
        }
    }
}

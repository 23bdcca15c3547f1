// The game's stand-in (not the game): the server and client APIs, their events and network channels.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);
    public enum EnumServerRunPhase { Start, Configuration, LoadGamePre, GameReady, WorldReady, RunGame, Shutdown, Exit }

    public partial interface IServerPlayer : IPlayer
    {
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public partial interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerNowPlaying;
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
    }

    public partial interface IServerNetworkChannel
    {
        string ChannelName { get; }
        IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }

    public partial interface IServerNetworkAPI
    {
        IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
    }

    public partial interface IServerWorldAccessor : IWorldAccessor { }

    public partial interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerWorldAccessor World { get; }
        IServerNetworkAPI Network { get; }
    }
}

namespace Vintagestory.API.Client
{
    public delegate void PlayerEventDelegate(IClientPlayer byPlayer);
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public partial interface IClientPlayer : IPlayer { }

    public partial interface IClientEventAPI : IEventAPI
    {
        event PlayerEventDelegate PlayerJoin;
        event Action LevelFinalize;
        event Action LeaveWorld;
        event Action BlockTexturesLoaded;
        event ActionBoolReturn ReloadShader;
    }

    public partial interface IClientNetworkChannel
    {
        string ChannelName { get; }
        bool Connected { get; }
        IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public partial interface IClientNetworkAPI
    {
        IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
    }

    public partial interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public enum HotkeyType { CharacterControls, Inventory }

    /// <summary>Keyboard keys, numbered in the order the game lists them.</summary>
    public enum GlKeys
    {
        Unknown, ShiftLeft, LShift = 1, ShiftRight, RShift = 2, ControlLeft, LControl = 3, ControlRight, RControl = 4, AltLeft, LAlt = 5, AltRight, RAlt = 6, WinLeft, WinRight, Menu,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24, F25, F26, F27, F28, F29, F30, F31, F32, F33, F34, F35,
        Up, Down, Left, Right, Enter, Escape, Space, Tab, BackSpace, Back = BackSpace, Insert, Delete, PageUp, PageDown, Home, End, CapsLock, ScrollLock, PrintScreen, Pause, NumLock, Clear, Sleep,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadDivide, KeypadMultiply, KeypadSubtract, KeypadMinus = KeypadSubtract, KeypadAdd, KeypadPlus = KeypadAdd, KeypadDecimal, KeypadPeriod = KeypadDecimal, KeypadEnter,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Number0, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
        Tilde, Minus, Plus, BracketLeft, LBracket = BracketLeft, BracketRight, RBracket = BracketRight, Semicolon, Quote, Comma, Period, Slash, BackSlash, NonUSBackSlash, LastKey
    }

    public partial class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
        public override string ToString() => (Ctrl ? "CTRL + " : "") + (Alt ? "ALT + " : "") + (Shift ? "SHIFT + " : "") + (GlKeys)KeyCode;
    }

    public partial class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination CurrentMapping;
        public ActionConsumable<KeyCombination> Handler;
    }

    public partial interface IInputAPI
    {
        Dictionary<string, HotKey> HotKeys { get; }
        string ClipboardText { get; set; }
        int MouseX { get; }
        int MouseY { get; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
    }

    public partial interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        IClientNetworkAPI Network { get; }
        IInputAPI Input { get; }
        bool IsSinglePlayer { get; }
        void ShowChatMessage(string message);
    }
}

namespace VeinControl;

/// <summary>Modifier a <see cref="Hotkey"/> needs held, read from the config by name.</summary>
internal enum HotkeyModifier { None, Shift, Control, Alt }

/// <summary>
/// The keys a player can bind in the config. Each name is also a <c>UnityEngine.KeyCode</c> name,
/// which <see cref="Hotkey.KeyCode"/> relies on.
/// </summary>
internal enum HotkeyKey
{
    None,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadEnter, KeypadPlus, KeypadMinus, KeypadMultiply, KeypadDivide, KeypadPeriod, KeypadEquals,
    Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    Return, BackQuote, Space, Tab, Backspace, Escape, Insert, Delete, Home, End, PageUp, PageDown,
    UpArrow, DownArrow, LeftArrow, RightArrow, Minus, Equals, LeftBracket, RightBracket,
    Semicolon, Quote, Comma, Period, Slash, Backslash, CapsLock, ScrollLock, Numlock, Pause, Print,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
}

/*
 * Holds each reader setting as a public field whose initializer is its default, and copies the
 * whole set to and from SqliteStore's key-value table. Load starts from a fresh instance, so each
 * default is also the fallback passed to GetKey, and then overwrites each field from its section
 * and key. Save writes the same section and key pairs in the same order. The sections are
 * Ixtara.Style, Ixtara.Key, Ixtara.Other and Ixtara.Window, and each key matches its field name
 * except the two window fields. Integers travel as decimal strings, while strings are stored and
 * read back verbatim.
 */
using RalbeTra.Storage;

namespace RalbeTra.Settings
{
    public sealed class SettingsModel
    {
        /// <summary>
        /// Nothing in this class validates ranges, so any int, including a negative one, is saved
        /// and reloaded as is.
        /// </summary>
        public int FontSize = 18;
        /// <summary>
        /// Colors are kept as strings in the eight-digit #AARRGGBB form that
        /// ColorPickerWindow.ToHex also produces. This class never parses them, so a malformed
        /// color string is saved and returned unchanged.
        /// </summary>
        public string FontColor = "#FF000000";
        public string FontHighColor = "#FFFF0000";
        public string BackGroundColor = "#FFF5DEB3";
        public int BackGroundAtpa = 100;
        public int FontAtpa = 100;
        /// <summary>
        /// A plain string passed through GetKey and SetKey with no interpretation here.
        /// </summary>
        public string FontFamily = "系统";
        public int FontWeight = 0;
        public int Width = 525;
        public int Height = 275;
        public int Indent = 0;
        public int LineSpace = 5;
        public int SectionSpace = 0;
        /// <summary>
        /// Key bindings are free-form strings such as "W" or "PgUp". This class does not check that
        /// they name a real key or that bindings are distinct.
        /// </summary>
        public string KeyUp = "W";
        public string KeyDown = "S";
        public string KeyLeft = "A";
        public string KeyRight = "D";
        public string KeyPageUp = "PgUp";
        public string KeyPageDown = "PgDn";
        /// <summary>
        /// The 1 and 2 fields are separate strings under separate keys, so either half can change
        /// alone.
        /// </summary>
        public string KeyBoss1 = "Alt";
        public string KeyBoss2 = "S";
        public string KeyAuto1 = "Alt";
        public string KeyAuto2 = "Z";
        public string KeyVoice1 = "Alt";
        public string KeyVoice2 = "V";
        /// <summary>
        /// These are integers under Ixtara.Other. Even fields named ...Flag may hold any int, since
        /// nothing here limits them to 0 or 1.
        /// </summary>
        public int AutoSpeed = 2;
        public int WheelSpeed = 0;
        public int AutoResume = 1;
        public int VoiceSpeed = 3;
        public int Warp = 1;
        public int AutoHideFlag = 1;
        public int AutoHideMin = 5;
        public int HighModFlag = 1;
        public int HighModLine = 8;
        public int ShowCurrentLine = 0;
        public int ShowIcon = 1;
        public int HideTaskbar = 0;
        public int HideTextWhenMove = 0;
        public int ShowTextWhenMoveKey = 0;
        public int HideDbClick = 0;
        public int SizeFlag = 1;
        public int ScreenProtect = 0;
        public int MouseWheelFlag = 0;
        // 窗口标题与图标路径
        public string WindowTitle = "悦读";
        public string WindowIcoPath = "";

        // 从 SQLite 的 KeyValue 表读入
        public static SettingsModel Load(SqliteStore store)
        {
            // The fresh instance supplies the defaults. Each call below passes the current field
            // value as the fallback, so a key missing from the table, or one with a NULL value,
            // keeps the initializer's value.
            var m = new SettingsModel();
            m.FontSize = I(store.GetKey("Ixtara.Style", "FontSize", m.FontSize.ToString()));
            m.FontColor = store.GetKey("Ixtara.Style", "FontColor", m.FontColor);
            m.FontHighColor = store.GetKey("Ixtara.Style", "FontHighColor", m.FontHighColor);
            m.BackGroundColor = store.GetKey("Ixtara.Style", "BackGroundColor", m.BackGroundColor);
            m.BackGroundAtpa = I(store.GetKey("Ixtara.Style", "BackGroundAtpa", m.BackGroundAtpa.ToString()));
            m.FontAtpa = I(store.GetKey("Ixtara.Style", "FontAtpa", m.FontAtpa.ToString()));
            m.FontFamily = store.GetKey("Ixtara.Style", "FontFamily", m.FontFamily);
            m.FontWeight = I(store.GetKey("Ixtara.Style", "FontWeight", m.FontWeight.ToString()));
            m.Width = I(store.GetKey("Ixtara.Style", "Width", m.Width.ToString()));
            m.Height = I(store.GetKey("Ixtara.Style", "Height", m.Height.ToString()));
            m.Indent = I(store.GetKey("Ixtara.Style", "Indent", m.Indent.ToString()));
            m.LineSpace = I(store.GetKey("Ixtara.Style", "LineSpace", m.LineSpace.ToString()));
            m.SectionSpace = I(store.GetKey("Ixtara.Style", "SectionSpace", m.SectionSpace.ToString()));
            // Key strings are taken as stored with no parsing, so any stored value replaces the
            // default.
            m.KeyUp = store.GetKey("Ixtara.Key", "KeyUp", m.KeyUp);
            m.KeyDown = store.GetKey("Ixtara.Key", "KeyDown", m.KeyDown);
            m.KeyLeft = store.GetKey("Ixtara.Key", "KeyLeft", m.KeyLeft);
            m.KeyRight = store.GetKey("Ixtara.Key", "KeyRight", m.KeyRight);
            m.KeyPageUp = store.GetKey("Ixtara.Key", "KeyPageUp", m.KeyPageUp);
            m.KeyPageDown = store.GetKey("Ixtara.Key", "KeyPageDown", m.KeyPageDown);
            m.KeyBoss1 = store.GetKey("Ixtara.Key", "KeyBoss1", m.KeyBoss1);
            m.KeyBoss2 = store.GetKey("Ixtara.Key", "KeyBoss2", m.KeyBoss2);
            m.KeyAuto1 = store.GetKey("Ixtara.Key", "KeyAuto1", m.KeyAuto1);
            m.KeyAuto2 = store.GetKey("Ixtara.Key", "KeyAuto2", m.KeyAuto2);
            m.KeyVoice1 = store.GetKey("Ixtara.Key", "KeyVoice1", m.KeyVoice1);
            m.KeyVoice2 = store.GetKey("Ixtara.Key", "KeyVoice2", m.KeyVoice2);
            // Each GetKey opens its own connection, so Load runs 45 separate queries. The
            // zj_KeyValue table must already exist, as EnsureSchema creates it.
            m.AutoSpeed = I(store.GetKey("Ixtara.Other", "AutoSpeed", m.AutoSpeed.ToString()));
            m.WheelSpeed = I(store.GetKey("Ixtara.Other", "WheelSpeed", m.WheelSpeed.ToString()));
            m.AutoResume = I(store.GetKey("Ixtara.Other", "AutoResume", m.AutoResume.ToString()));
            m.VoiceSpeed = I(store.GetKey("Ixtara.Other", "VoiceSpeed", m.VoiceSpeed.ToString()));
            m.Warp = I(store.GetKey("Ixtara.Other", "Warp", m.Warp.ToString()));
            m.AutoHideFlag = I(store.GetKey("Ixtara.Other", "AutoHideFlag", m.AutoHideFlag.ToString()));
            m.AutoHideMin = I(store.GetKey("Ixtara.Other", "AutoHideMin", m.AutoHideMin.ToString()));
            m.HighModFlag = I(store.GetKey("Ixtara.Other", "HighModFlag", m.HighModFlag.ToString()));
            m.HighModLine = I(store.GetKey("Ixtara.Other", "HighModLine", m.HighModLine.ToString()));
            m.ShowCurrentLine = I(store.GetKey("Ixtara.Other", "ShowCurrentLine", m.ShowCurrentLine.ToString()));
            m.ShowIcon = I(store.GetKey("Ixtara.Other", "ShowIcon", m.ShowIcon.ToString()));
            m.HideTaskbar = I(store.GetKey("Ixtara.Other", "HideTaskbar", m.HideTaskbar.ToString()));
            m.HideTextWhenMove = I(store.GetKey("Ixtara.Other", "HideTextWhenMove", m.HideTextWhenMove.ToString()));
            m.ShowTextWhenMoveKey = I(store.GetKey("Ixtara.Other", "ShowTextWhenMoveKey", m.ShowTextWhenMoveKey.ToString()));
            m.HideDbClick = I(store.GetKey("Ixtara.Other", "HideDbClick", m.HideDbClick.ToString()));
            m.SizeFlag = I(store.GetKey("Ixtara.Other", "SizeFlag", m.SizeFlag.ToString()));
            m.ScreenProtect = I(store.GetKey("Ixtara.Other", "ScreenProtect", m.ScreenProtect.ToString()));
            m.MouseWheelFlag = I(store.GetKey("Ixtara.Other", "MouseWheelFlag", m.MouseWheelFlag.ToString()));
            // The title is read from key Title, not WindowTitle. Changing either key here without
            // the matching line in Save would split reads from writes.
            m.WindowTitle = store.GetKey("Ixtara.Window", "Title", m.WindowTitle);
            m.WindowIcoPath = store.GetKey("Ixtara.Window", "IcoPath", m.WindowIcoPath);
            return m;
        }

        // 写回 SQLite
        public void Save(SqliteStore store)
        {
            // Writes all 45 settings with one SetKey each, and each call runs a lookup plus an
            // UPDATE or INSERT. No transaction wraps them, so an exception partway leaves the
            // earlier keys already written.
            store.SetKey("Ixtara.Style", "FontSize", FontSize.ToString());
            store.SetKey("Ixtara.Style", "FontColor", FontColor);
            store.SetKey("Ixtara.Style", "FontHighColor", FontHighColor);
            store.SetKey("Ixtara.Style", "BackGroundColor", BackGroundColor);
            store.SetKey("Ixtara.Style", "BackGroundAtpa", BackGroundAtpa.ToString());
            store.SetKey("Ixtara.Style", "FontAtpa", FontAtpa.ToString());
            store.SetKey("Ixtara.Style", "FontFamily", FontFamily);
            store.SetKey("Ixtara.Style", "FontWeight", FontWeight.ToString());
            store.SetKey("Ixtara.Style", "Width", Width.ToString());
            store.SetKey("Ixtara.Style", "Height", Height.ToString());
            store.SetKey("Ixtara.Style", "Indent", Indent.ToString());
            store.SetKey("Ixtara.Style", "LineSpace", LineSpace.ToString());
            store.SetKey("Ixtara.Style", "SectionSpace", SectionSpace.ToString());
            store.SetKey("Ixtara.Key", "KeyUp", KeyUp);
            store.SetKey("Ixtara.Key", "KeyDown", KeyDown);
            store.SetKey("Ixtara.Key", "KeyLeft", KeyLeft);
            store.SetKey("Ixtara.Key", "KeyRight", KeyRight);
            store.SetKey("Ixtara.Key", "KeyPageUp", KeyPageUp);
            store.SetKey("Ixtara.Key", "KeyPageDown", KeyPageDown);
            store.SetKey("Ixtara.Key", "KeyBoss1", KeyBoss1);
            store.SetKey("Ixtara.Key", "KeyBoss2", KeyBoss2);
            store.SetKey("Ixtara.Key", "KeyAuto1", KeyAuto1);
            store.SetKey("Ixtara.Key", "KeyAuto2", KeyAuto2);
            store.SetKey("Ixtara.Key", "KeyVoice1", KeyVoice1);
            store.SetKey("Ixtara.Key", "KeyVoice2", KeyVoice2);
            store.SetKey("Ixtara.Other", "AutoSpeed", AutoSpeed.ToString());
            store.SetKey("Ixtara.Other", "WheelSpeed", WheelSpeed.ToString());
            store.SetKey("Ixtara.Other", "AutoResume", AutoResume.ToString());
            store.SetKey("Ixtara.Other", "VoiceSpeed", VoiceSpeed.ToString());
            store.SetKey("Ixtara.Other", "Warp", Warp.ToString());
            store.SetKey("Ixtara.Other", "AutoHideFlag", AutoHideFlag.ToString());
            store.SetKey("Ixtara.Other", "AutoHideMin", AutoHideMin.ToString());
            store.SetKey("Ixtara.Other", "HighModFlag", HighModFlag.ToString());
            store.SetKey("Ixtara.Other", "HighModLine", HighModLine.ToString());
            store.SetKey("Ixtara.Other", "ShowCurrentLine", ShowCurrentLine.ToString());
            store.SetKey("Ixtara.Other", "ShowIcon", ShowIcon.ToString());
            store.SetKey("Ixtara.Other", "HideTaskbar", HideTaskbar.ToString());
            store.SetKey("Ixtara.Other", "HideTextWhenMove", HideTextWhenMove.ToString());
            store.SetKey("Ixtara.Other", "ShowTextWhenMoveKey", ShowTextWhenMoveKey.ToString());
            store.SetKey("Ixtara.Other", "HideDbClick", HideDbClick.ToString());
            store.SetKey("Ixtara.Other", "SizeFlag", SizeFlag.ToString());
            store.SetKey("Ixtara.Other", "ScreenProtect", ScreenProtect.ToString());
            store.SetKey("Ixtara.Other", "MouseWheelFlag", MouseWheelFlag.ToString());
            // Keys Title and IcoPath must stay in step with the reads in Load.
            store.SetKey("Ixtara.Window", "Title", WindowTitle);
            store.SetKey("Ixtara.Window", "IcoPath", WindowIcoPath);
        }

        /// <summary>
        /// Parses a stored integer string. Anything int.TryParse rejects becomes 0 rather than the
        /// field's default, including null, empty, "1.5" and an out-of-range "3000000000".
        /// </summary>
        private static int I(string s)
        {
            int v; return int.TryParse(s, out v) ? v : 0;
        }
    }
}

/*
 * Keeps native window backdrop settings as nine plain properties, converts them to one
 * semicolon-separated key=value string and back, and forces any values into legal ranges. Parse
 * starts from the property defaults and overwrites only the fields it recognizes. Both of its
 * return paths end in Normalize, which repairs out-of-range numbers, undefined enum values and bad
 * colors from old or hand-edited strings.
 */
using System;
using System.Globalization;

namespace MultiGitGui.Core.Settings;

/// <summary>
/// 原生背景材质（Windows / macOS）的调谐参数。纯数据，不触碰任何原生 API；平台层负责把这些值映射为具体的
/// 原生调用。字段语义平铺成 4 个独立维度（材质 × 染色 × 模糊半径 × 边框），便于控制面板与预设分别
/// 编码同一枚旋钮，且不引入组合数爆炸的枚举。
/// </summary>
[DeepClone]
public sealed class NativeBackdropOptions
{
    /// <summary>Windows 材质；<see cref="Enum.IsDefined{TEnum}"/> 之外的值在规范化时回落到 <see cref="WindowsBackdropMaterial.Acrylic"/>。</summary>
    public WindowsBackdropMaterial WindowsMaterial { get; set; } = WindowsBackdropMaterial.Acrylic;

    /// <summary>macOS 材质；未定义的值在规范化时回落到 <see cref="MacBackdropMaterial.Auto"/>。</summary>
    public MacBackdropMaterial MacMaterial { get; set; } = MacBackdropMaterial.Auto;

    /// <summary>染色模式；未定义的值在规范化时回落到 <see cref="NativeTintMode.Custom"/>。</summary>
    public NativeTintMode TintMode { get; set; } = NativeTintMode.Custom;

    /// <summary><c>#RRGGBB</c>；解析失败时规范化为白色。仅在 <see cref="TintMode"/> 取 <see cref="NativeTintMode.Custom"/> 时参与渲染。</summary>
    public string TintColor { get; set; } = "#FFFFFF";

    /// <summary>染色不透明度，0–100（百分比整数）。0 = 不染色（透明），100 = 完全染色（不透明涂色）。</summary>
    public int TintOpacity { get; set; } = 40;

    /// <summary>
    /// 模糊半径；规范化时钳制到 0–<see cref="NativeBackdropNormalizer.MaxBlurRadius"/>，
    /// 旧 prefs.json / 预设里越界的值读入后同样被钳制。
    /// </summary>
    public int BlurRadius { get; set; } = 30;

    /// <summary>边框模式；<see cref="NativeBorderMode.Custom"/> 时使用 <see cref="BorderColor"/>，否则该字段不参与渲染。</summary>
    public NativeBorderMode BorderMode { get; set; } = NativeBorderMode.System;

    /// <summary><c>#RRGGBB</c>；解析失败时规范化为白色。仅在 <see cref="BorderMode"/> 取 <see cref="NativeBorderMode.Custom"/> 时参与渲染。</summary>
    public string BorderColor { get; set; } = "#FFFFFF";

    /// <summary>窗口非激活态时是否保留材质；默认 <c>true</c>。</summary>
    public bool KeepActiveWhenInactive { get; set; } = true;

    /// <summary>
    /// Copies each of the nine settings into a new instance; the color strings are immutable, so
    /// edits to one copy never reach the other.
    /// </summary>
    public NativeBackdropOptions Clone() => new()
    {
        WindowsMaterial = WindowsMaterial,
        MacMaterial = MacMaterial,
        TintMode = TintMode,
        TintColor = TintColor,
        TintOpacity = TintOpacity,
        BlurRadius = BlurRadius,
        BorderMode = BorderMode,
        BorderColor = BorderColor,
        KeepActiveWhenInactive = KeepActiveWhenInactive
    };
}

/// <summary>把 <see cref="NativeBackdropOptions"/> 编码成可作为单个 settings 字符串行存储 / 在 prefs.json 与预设间流通的文本格式。</summary>
public static class NativeBackdropCodec
{
    /// <summary>
    /// 序列化为分号分隔的 <c>key=value</c> 串，键名 <c>win / mac / tint / color / opacity /
    /// radius / border / bcolor / active</c>。键顺序即序列化顺序，便于 git diff 与人工比对。
    /// 写出 <c>NativeBorderMode</c>/<c>NativeTintMode</c>/<c>WindowsBackdropMaterial</c>/
    /// <c>MacBackdropMaterial</c> 的 <see cref="Enum.ToString()"/>，反序列化时走 <see cref="Enum.TryParse{TEnum}(string, bool, out TEnum)"/>
    /// 大小写不敏感，无法识别的枚举值保留该字段的默认值。
    /// </summary>
    public static string Serialize(NativeBackdropOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Numbers use invariant culture so their digits are not formatted by locale, and the flag
        // is written as 1 or 0. With default options the result is
        // "win=Acrylic;mac=Auto;tint=Custom;color=#FFFFFF;opacity=40;radius=30;border=System;bcolor=#FFFFFF;active=1".
        return string.Join(';',
            $"win={options.WindowsMaterial}",
            $"mac={options.MacMaterial}",
            $"tint={options.TintMode}",
            $"color={options.TintColor}",
            $"opacity={options.TintOpacity.ToString(CultureInfo.InvariantCulture)}",
            $"radius={options.BlurRadius.ToString(CultureInfo.InvariantCulture)}",
            $"border={options.BorderMode}",
            $"bcolor={options.BorderColor}",
            $"active={(options.KeepActiveWhenInactive ? 1 : 0)}");
    }

    /// <summary>
    /// 反序列化；未识别的键忽略，未识别的 / 缺失的值保留 <see cref="NativeBackdropOptions"/> 的字段默认值。
    /// 这意味着「早期版本的串在升级后补默认」与「用户手改字段名拼错」都安静地落到默认值。
    /// </summary>
    public static NativeBackdropOptions Parse(string? text)
    {
        NativeBackdropOptions o = new();
        // Null, empty or whitespace text yields the default settings, still passed through
        // Normalize like the populated case.
        if (string.IsNullOrWhiteSpace(text))
        {
            return NativeBackdropNormalizer.Normalize(o);
        }

        // Empty pieces from doubled or trailing semicolons are dropped, and when a key repeats,
        // the last recognized value wins.
        foreach (string entry in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = entry.IndexOf('=', StringComparison.Ordinal);
            // Skips pieces with no '=' (eq is -1) or with an empty key such as "=5" (eq is 0).
            if (eq <= 0)
            {
                continue;
            }
            string key = entry[..eq].Trim();
            string value = entry[(eq + 1)..].Trim();
            // Keys must match exactly after trimming, while the enum values below match
            // case-insensitively. An unknown key falls through the switch with no effect.
            switch (key)
            {
                case "win":
                    // Enum.TryParse also accepts numeric text, so "win=99" can store an undefined
                    // material here; Normalize later resets it to Acrylic.
                    if (Enum.TryParse(value, ignoreCase: true, out WindowsBackdropMaterial w)) o.WindowsMaterial = w;
                    break;
                case "mac":
                    if (Enum.TryParse(value, ignoreCase: true, out MacBackdropMaterial m)) o.MacMaterial = m;
                    break;
                case "tint":
                    if (Enum.TryParse(value, ignoreCase: true, out NativeTintMode tm)) o.TintMode = tm;
                    break;
                case "color":
                    // The color is stored unchecked here; validation and upper-casing happen in
                    // Normalize.
                    o.TintColor = value;
                    break;
                case "opacity":
                    // Out-of-range numbers are kept here and clamped later, so "opacity=150"
                    // becomes 100 and "radius=-5" becomes 0.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int oval)) o.TintOpacity = oval;
                    break;
                case "radius":
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rv)) o.BlurRadius = rv;
                    break;
                case "border":
                    if (Enum.TryParse(value, ignoreCase: true, out NativeBorderMode bm)) o.BorderMode = bm;
                    break;
                case "bcolor":
                    o.BorderColor = value;
                    break;
                case "active":
                    // Any value other than exactly "0", including an empty one, turns the flag on.
                    o.KeepActiveWhenInactive = value != "0";
                    break;
            }
        }

        return NativeBackdropNormalizer.Normalize(o);
    }
}

/// <summary>钳制 / 规范化器：保证 UI / JSON / 旧版持久化的任意输入最终落到一组合法值上，不出现「透明度 -1」「半径 200」这种越界。</summary>
public static class NativeBackdropNormalizer
{
    /// <summary>透明度 / 半径的下限（含）；UI 滑块与 JSON 共用同一组阈值，避免两个入口钳制范围不一致。</summary>
    public const int MinTintOpacity = 0;

    /// <summary>透明度上限（含）。</summary>
    public const int MaxTintOpacity = 100;

    /// <summary>模糊半径上限（含）。</summary>
    public const int MaxBlurRadius = 64;

    /// <summary>当前平台是否有原生背景材质可用：仅 Windows / macOS 为 true。</summary>
    public static bool IsSupportedPlatform => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>对 <paramref name="options"/> 就地钳制并回写规范化值（<c>#RRGGBB</c> 大写、枚举合法、opacity / blurRadius 落入区间），返回同一对象方便外部串联。</summary>
    public static NativeBackdropOptions Normalize(NativeBackdropOptions options)
    {
        // A null argument is replaced by a new default instance, so the caller gets a usable
        // object back.
        if (options == null)
        {
            options = new NativeBackdropOptions();
        }

        // Each enum property holding a value outside its declared members is reset to the default
        // its property initializer uses.
        if (!Enum.IsDefined(options.WindowsMaterial)) options.WindowsMaterial = WindowsBackdropMaterial.Acrylic;
        if (!Enum.IsDefined(options.MacMaterial)) options.MacMaterial = MacBackdropMaterial.Auto;
        if (!Enum.IsDefined(options.TintMode)) options.TintMode = NativeTintMode.Custom;
        if (!Enum.IsDefined(options.BorderMode)) options.BorderMode = NativeBorderMode.System;

        // Opacity is clamped to 0–100 and blur radius to 0–64; the radius reuses the opacity lower
        // bound, which is also 0.
        options.TintOpacity = Math.Clamp(options.TintOpacity, MinTintOpacity, MaxTintOpacity);
        options.BlurRadius = Math.Clamp(options.BlurRadius, MinTintOpacity, MaxBlurRadius);

        // 颜色串在解析成功后喂回一份大写 #RRGGBB；小写输入统一成大写，解析不了的（含 3 位短写）回落为白色。
        options.TintColor = TryParseHex(options.TintColor, out _) ? Canonical(options.TintColor) : "#FFFFFF";
        options.BorderColor = TryParseHex(options.BorderColor, out _) ? Canonical(options.BorderColor) : "#FFFFFF";

        return options;
    }

    /// <summary>解析 <c>#RRGGBB</c>；允许不带前缀，拒绝 3 位短写。</summary>
    public static bool TryParseHex(string? text, out (byte R, byte G, byte B) rgb)
    {
        rgb = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Surrounding whitespace and one leading '#' are removed, so "  #a1B2c3 " and "A1B2C3"
        // both parse.
        ReadOnlySpan<char> s = text.AsSpan().Trim();
        if (s.Length > 0 && s[0] == '#')
        {
            s = s[1..];
        }
        // Exactly six hex digits are required, which rejects shorthand like "#FFF" as well as
        // eight-digit forms; six digits reach at most 0xFFFFFF, which always fits in an int.
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
        {
            return false;
        }

        // Shifting and truncating to byte splits the value into channels, so 0xA1B2C3 gives
        // R=0xA1, G=0xB2 and B=0xC3.
        rgb = ((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    private static string Canonical(string text)
    {
        // On failure the input is returned unchanged; Normalize only calls this after TryParseHex
        // has already succeeded on the same text.
        if (!TryParseHex(text, out (byte R, byte G, byte B) rgb))
        {
            return text;
        }
        // Each channel is written as two upper-case hex digits after '#', so "a1b2c3" becomes
        // "#A1B2C3".
        return $"#{rgb.R:X2}{rgb.G:X2}{rgb.B:X2}";
    }
}

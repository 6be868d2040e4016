using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Win32;

namespace PrineLin.Core;

// What this machine is, read from the registry and the firmware tables, without the network.
public static class SystemInfo
{
    [DllImport("kernel32.dll")]
    static extern bool GetPhysicallyInstalledSystemMemory(out ulong kilobytes);

    [DllImport("kernel32.dll")]
    static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[] buffer, uint size);

    /// <summary>
    /// A missing key or value gives an empty string, never null.
    /// </summary>
    static string Reg(string key, string name) => Registry.GetValue(key, name, null)?.ToString()?.Trim() ?? "";

    static string Squeeze(string text) => Regex.Replace(text, @"\s+", " ").Trim();

    // The name without (R), (TM), (C) and their symbols.
    static string Bare(string name) => Squeeze(Regex.Replace(name, @"\((R|TM|C)\)|®|™", "", RegexOptions.IgnoreCase));

    // The edition of this Windows as the registry of THIS machine names it.
    public static Badge? Windows(bool ru)
    {
        string name = Reg(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        if (name.Length == 0) return null;
        string build = Reg(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        // UBR is a DWORD and comes back as int. When it is absent, the build has no suffix.
        string patch = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", null) is int p ? $".{p}" : "";
        // The registry keeps 10.0 and the edition name of Windows 10 even for build 22000 and up, so from that build the name is Windows 11.
        if (int.TryParse(build, out var b) && b >= 22000) name = name.Replace("Windows 10", "Windows 11");
        string version = Reg(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        // An architecture outside the three named ones shows by its enum name.
        string arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "ARM64",
            Architecture.X86 => "x86",
            var other => other.ToString(),
        };
        return new Badge($"{name}{(version.Length > 0 ? " " + version : "")} · {build}{patch} · {arch}",
            ru ? $"Windows этой машины\nИздание: {name}\nВерсия: {version}\nСборка: {build}{patch}\nРазрядность: {arch}"
               : $"Windows of this machine\nEdition: {name}\nVersion: {version}\nBuild: {build}{patch}\nArchitecture: {arch}");
    }

    // A firmware value, or nothing when it is only a placeholder.
    static string Said(object? value)
    {
        var text = value as string;
        // Anything that is not a string, or matches a placeholder, becomes empty so later checks
        // need only test the length.
        return text == null || Unsaid.IsMatch(text.Trim()) ? "" : Squeeze(text);
    }

    // The maker in its usual short form.
    static string Maker(string name)
    {
        if (name.Length == 0) return "";
        // The first pattern that matches wins, so the order decides between overlapping names.
        foreach (var (pattern, maker) in new[]
        {
            ("asustek|^asus", "ASUS"), ("micro-star|^msi", "MSI"), ("gigabyte", "Gigabyte"), ("^lenovo", "Lenovo"),
            ("^dell", "Dell"), (@"hewlett|^hp\b", "HP"), ("^acer", "Acer"), ("asrock", "ASRock"),
            ("^microsoft", "Microsoft"), ("^samsung", "Samsung"), ("^huawei", "Huawei"), ("^intel", "Intel"),
            ("^apple", "Apple"), ("^razer", "Razer"), ("^xiaomi|^timi", "Xiaomi"), ("^honor", "HONOR"),
            ("^biostar", "Biostar"), ("^supermicro", "Supermicro"),
        })
            if (Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase)) return maker;
        // Makers not in the list lose their company suffixes, so "Foo Computer Inc." becomes
        // "Foo".
        return Squeeze(Regex.Replace(name, @",?\s*\b(inc|co|ltd|corp|corporation|company|computer|technology|international|electronics)\b\.?", "", RegexOptions.IgnoreCase)).TrimEnd(',', '.', ' ');
    }

    public static Badge? Machine(bool ru)
    {
        const string bios = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
        // The board maker says either slot on some firmware, so both count.
        string maker = Said(Reg(bios, "SystemManufacturer"));
        string product = Said(Reg(bios, "SystemProductName"));
        string family = Said(Reg(bios, "SystemFamily"));
        string version = Said(Reg(bios, "SystemVersion"));
        string boardMaker = Said(Reg(bios, "BaseBoardManufacturer"));
        string board = Said(Reg(bios, "BaseBoardProduct"));
        string biosVersion = Said(Reg(bios, "BIOSVersion"));
        string date = Said(Reg(bios, "BIOSReleaseDate"));
        string vendor = Said(Reg(bios, "BIOSVendor"));
        // A Lenovo ThinkBook tells its line in SystemVersion, where SystemProductName only repeats the maker.
        string line = Maker(maker) == "Lenovo" && version.Length > 0 ? version : product;
        string model = line.Length > 0 ? line : board;
        // When the model line came from the system slots, the system maker names it. Otherwise the
        // board maker does, when it said anything.
        string shortMaker = Maker(line.Length > 0 && maker.Length > 0 ? maker : boardMaker.Length > 0 ? boardMaker : maker);
        // With neither a model line nor a board name there is nothing to show.
        if (model.Length == 0) return null;
        // The maker once, in the same form the other places name it.
        string name = shortMaker.Length > 0 && !model.StartsWith(shortMaker, StringComparison.OrdinalIgnoreCase) ? shortMaker + " " + model : model;
        var tip = new List<string> { ru ? "Компьютер" : "The computer" };
        Add("Модель", "Model", [maker, product]);
        // The name, family and board lines appear only when they add something the model line does
        // not already say.
        if (version.Length > 0 && version != product) Add("Название", "Name", [version]);
        if (family.Length > 0 && family != product && family != version) Add("Семейство", "Family", [family]);
        if (board != product) Add("Плата", "Board", [boardMaker, board]);
        Add("BIOS", "BIOS", [vendor, biosVersion, date.Length > 0 ? (ru ? "от " : "of ") + Date(date) : ""]);
        return new Badge(name, string.Join("\n", tip));

        void Add(string ruName, string enName, string[] parts)
        {
            // The join can leave a space before a closing parenthesis, which is removed here.
            string text = Squeeze(string.Join(" ", parts.Where(part => part.Length > 0))).Replace(" )", ")");
            if (text.Length > 0) tip.Add((ru ? ruName : enName) + ": " + text);
        }
    }

    // A firmware or driver date in day.month.year, or as it came when no known form fits.
    static string Date(string american)
    {
        // M and d also accept two digits, so the single-digit forms take 03/15/2021 as well. Text
        // no format fits is shown unchanged.
        foreach (var format in new[] { "M/d/yyyy", "M-d-yyyy", "MM/dd/yyyy", "MM-dd-yyyy", "yyyy-MM-dd", "yyyyMMdd" })
            if (DateTime.TryParseExact(american, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        return american;
    }

    public static Badge? Processor(bool ru)
    {
        // The brand string carries everything: "12th Gen Intel(R) Core(TM) i7-12700H" or "AMD Ryzen 7 5800X 8-Core Processor".
        string name = Squeeze(Reg(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));
        if (name.Length == 0) return null;
        // "12th Gen Intel(R) Core(TM) i7-12700H" becomes "12th Gen Intel Core i7-12700H". "AMD
        // Ryzen 7 5800X 8-Core Processor" becomes "AMD Ryzen 7 5800X".
        string shortName = Regex.Replace(Bare(name), @"\s+CPU\b|\s*@\s*[\d.]+\s*GHz|\s+\d+-Core Processor|\s+Processor\b|\s+with Radeon.*$", "", RegexOptions.IgnoreCase);
        // This counts logical processors visible to this process, not physical cores.
        int threads = Environment.ProcessorCount;
        return new Badge(Squeeze(shortName), ru
            ? $"Процессор\n{name}\nЛогических процессоров: {threads}"
            : $"The processor\n{name}\nLogical processors: {threads}");
    }

    // One entry per real video card with the driver it works through: NVIDIA as its own driver names it, AMD as Adrenalin names it.
    public static IReadOnlyList<Badge> VideoCards(bool ru)
    {
        var cards = new List<Badge>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var video = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (video == null) return cards;
        // Only four-digit subkeys such as 0000 are device instances. Other subkeys under the class
        // are skipped.
        foreach (var slot in video.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsDigit)))
        {
            using var sub = video.OpenSubKey(slot);
            string desc = sub?.GetValue("DriverDesc")?.ToString()?.Trim() ?? "";
            // Cards are told apart by description, so two identical cards produce one entry.
            if (desc.Length == 0 || !seen.Add(desc)) continue;
            // Software and virtual adapters are filtered out after the duplicate check, so their
            // names still enter seen.
            if (Regex.IsMatch(desc, "basic display|basic render|virtual|parsec|remote|indirect|citrix|vmware|hyper-v|mirror", RegexOptions.IgnoreCase)) continue;
            string version = sub?.GetValue("DriverVersion")?.ToString()?.Trim() ?? "";
            string date = Date(sub?.GetValue("DriverDate")?.ToString()?.Trim() ?? "");
            string provider = sub?.GetValue("ProviderName")?.ToString()?.Trim() ?? "";
            string radeon = sub?.GetValue("RadeonSoftwareVersion")?.ToString()?.Trim() ?? "";
            // Cards other than NVIDIA use the Radeon value, which is empty unless AMD's software
            // wrote it. An empty value falls back to the raw driver version.
            string marketed = Regex.IsMatch(desc, "nvidia", RegexOptions.IgnoreCase) ? NvidiaVersion(version) : radeon;
            string shown = marketed.Length > 0 ? marketed : version;
            string name = Bare(desc) + (shown.Length > 0 ? (ru ? " · драйвер " : " · driver ") + shown : "");
            var tip = new List<string> { ru ? "Видеокарта" : "A video card", desc };
            if (version.Length > 0)
                tip.Add((ru ? "Драйвер: " : "Driver: ") + (marketed.Length > 0 ? marketed + " (" + version + ")" : version) + (date.Length > 0 ? (ru ? " от " : " of ") + date : ""));
            if (provider.Length > 0) tip.Add((ru ? "Поставщик драйвера: " : "Driver provider: ") + provider);
            cards.Add(new Badge(name, string.Join("\n", tip)));
        }
        return cards;
    }

    // The NVIDIA driver version as the installer and NVIDIA Control Panel name it: the last five digits of Windows' own version, dot placed two from the right.
    static string NvidiaVersion(string windows)
    {
        // Take the digits of the last two parts and keep the last five. For example, 31.0.15.3623
        // gives 153623, then 53623, then "536.23".
        char[] digits = string.Concat(windows.Split('.').TakeLast(2)).Where(char.IsDigit).ToArray();
        // With fewer than five digits the result is empty, and the caller then shows Windows' own
        // version.
        if (digits.Length < 5) return "";
        string s = new string(digits[^5..]);
        // Leading zeros of the major part are dropped, so 04512 becomes "45.12".
        return s[..3].TrimStart('0') + "." + s[3..];
    }

    // The installed memory and its kind, the kind from the firmware tables the way the task manager reads it: Windows does not report it.
    public static Badge? Memory(bool ru)
    {
        // A failed call or zero kilobytes gives no badge.
        if (!GetPhysicallyInstalledSystemMemory(out var kb) || kb == 0) return null;
        string type = MemoryType();
        // Kilobytes to whole GB: 16777216 KB is 16 GB, and 16252928 KB (15.5) rounds to 16.
        string size = $"{Math.Round(kb / 1024.0 / 1024)} {(ru ? "ГБ" : "GB")}";
        return new Badge(size + (type.Length > 0 ? " " + type : ""),
            (ru ? "Оперативная память\nУстановлено: " + size : "The memory\nInstalled: " + size) + (type.Length > 0 ? (ru ? "\nТип: " : "\nType: ") + type : ""));
    }

    // The SMBIOS memory device structures: the memory type of the first populated slot.
    public static string MemoryType()
    {
        // With no buffer and size 0, the call returns the size the table needs.
        uint size = GetSystemFirmwareTable(0x52534D42, 0, null!, 0);
        if (size == 0) return "";
        var data = new byte[size];
        // A read shorter than the first reported size counts as no table at all.
        if (GetSystemFirmwareTable(0x52534D42, 0, data, size) != size) return "";
        // The table starts with an 8-byte header whose bytes 4 to 7 give the length of the
        // structures that follow. The end is capped at the buffer so a larger stated length cannot
        // read past it.
        int pos = 8, end = Math.Min(8 + (int)BitConverter.ToUInt32(data, 4), data.Length);
        while (pos + 4 <= end)
        {
            int type = data[pos], len = data[pos + 1];
            // Type 127 marks the end of the table. A length under 4 cannot hold a structure
            // header, so the walk stops rather than misread what follows.
            if (type == 127 || len < 4) break;
            // Type 17: memory device. The kind sits in byte 18 of the structure since SMBIOS 2.3.
            if (type == 17 && len > 18 && pos + 18 < end && BitConverter.ToUInt16(data, pos + 12) is > 0 and < 0xFFFF)
                if (data[pos + 18] switch { 24 => "DDR3", 26 => "DDR4", 27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", _ => "" } is { Length: > 0 } kind)
                    return kind;
            // Structure ends at the strings block, and string blocks end in two zero bytes.
            pos += len;
            while (pos + 1 < end && !(data[pos] == 0 && data[pos + 1] == 0)) pos++;
            // This steps over the two zero bytes. If no pair is found before the end, pos passes
            // end and the loop exits.
            pos += 2;
        }
        return "";
    }

    // The disk Windows is on.
    public static string SystemDrive => Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";

    // How much room a disk has: drive letter, volume label and file system, flagged when less than 10 GB is free.
    public static Badge? Drive(string root, bool ru, bool downloads)
    {
        // Any failure reading the drive, such as a removed disk or denied access, gives no badge.
        try
        {
            var drive = new DriveInfo(root);
            // A drive that is not ready has no size or label to read.
            if (!drive.IsReady) return null;
            string unit = ru ? "ГБ" : "GB";
            string letter = drive.Name.TrimEnd('\\'), free = Gb(drive.AvailableFreeSpace), total = Gb(drive.TotalSize);
            string label = downloads
                ? ru ? "Диск назначения" : "The drive of the target"
                : ru ? "Системный диск" : "The system drive";
            string volume = drive.VolumeLabel is { Length: > 0 } v ? " «" + v + "»" : "";
            // The last argument flags the drive when less than 10 GB (10737418240 bytes) is free.
            return new Badge(ru ? $"{letter} свободно {free} из {total} {unit}" : $"{letter} {free} of {total} {unit} free",
                ru ? $"{label} ({letter}){volume}\nВсего: {total} {unit}\nСвободно: {free} {unit}\nФайловая система: {drive.DriveFormat}"
                   : $"{label} ({letter}){volume}\nSize: {total} {unit}\nFree: {free} {unit}\nFile system: {drive.DriveFormat}", drive.AvailableFreeSpace < 10L << 30);
        }
        catch { return null; }
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 GB shows as 2. The invariant culture keeps the
    /// digits free of local separators.
    /// </summary>
    static string Gb(long bytes) => Math.Round(bytes / 1024.0 / 1024 / 1024).ToString(CultureInfo.InvariantCulture);

    // Placeholders the firmware fills in when the maker left a slot empty.
    static readonly Regex Unsaid = new(@"^$|^(system product name|system manufacturer|system version|to be filled by o\.?e\.?m\.?|default string|not applicable|none|invalid|o\.?e\.?m\.?|n/?a|unknown|type1family0?|sku)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

public static class Ui
{
    // The resource this control paints with, kept bound so it follows every change of that resource.
    public static T Ink<T>(this T control, AvaloniaProperty property, string key) where T : Control
    { control.Bind(property, control.GetResourceObservable(key)); return control; }
}

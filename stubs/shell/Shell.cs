// A stand-in for the Windows shell's shortcut object (WScript.Shell), not the real thing: the
// launcher's game folder move takes it off Windows. A shortcut here is a plain text file of
// "Name=value" lines (TargetPath, Arguments, WorkingDirectory, IconLocation, Description), not the
// Windows .lnk format.
namespace ShellStandIn;

public sealed class Shell
{
    public Shortcut CreateShortcut(string path) => new(path);
}

/// <summary>
/// The shortcut at a path: its values are read from the file when it exists (empty otherwise), and
/// Save writes them back to it.
/// </summary>
public sealed class Shortcut
{
    static readonly string[] Names = ["TargetPath", "Arguments", "WorkingDirectory", "IconLocation", "Description"];
    readonly string path;
    readonly Dictionary<string, string> values = [];

    internal Shortcut(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path))
        {
            var at = line.IndexOf('=');
            if (at > 0 && Names.Contains(line.Substring(0, at))) values[line.Substring(0, at)] = line.Substring(at + 1);
        }
    }

    string this[string name]
    {
        get => values.TryGetValue(name, out var value) ? value : "";
        set => values[name] = value;
    }

    public string TargetPath { get => this[nameof(TargetPath)]; set => this[nameof(TargetPath)] = value; }
    public string Arguments { get => this[nameof(Arguments)]; set => this[nameof(Arguments)] = value; }
    public string WorkingDirectory { get => this[nameof(WorkingDirectory)]; set => this[nameof(WorkingDirectory)] = value; }
    public string IconLocation { get => this[nameof(IconLocation)]; set => this[nameof(IconLocation)] = value; }
    public string Description { get => this[nameof(Description)]; set => this[nameof(Description)] = value; }

    public void Save() => File.WriteAllLines(path, Names.Select(name => name + "=" + this[name]));
}

/*
 * Runs the released setup program under Mono with HOME set to a per-test folder. It checks
 * install, refusal and uninstall by exit code and by what is left on disk. Setup returns both the
 * exit code and the printed output, and the assertions show that output when a code is not 0.
 * Install records are read back from Mono's registry files under the test home.
 */
namespace Elteren.Tests;

/// <summary>
/// The installer as a user runs it: the built ElterenSetup.exe (with the payload that tools/release.mjs
/// embedded) under Mono. HOME points at a fresh folder, so Mono's emulated registry is the test's own.
/// </summary>
public class InstallerTests
{
    private static readonly string Exe = Path.Combine(Repo.Root, "ElterenSetup", "bin", "Release", "net48", "ElterenSetup.exe");

    private readonly string _home = Repo.TempDir();

    private (int code, string output) Setup(params string[] args) =>
        Repo.Run("mono", new[] { Exe }.Concat(args), new Dictionary<string, string> { ["HOME"] = _home });

    [Fact]
    public void QuietInstallExtractsPayloadAndWritesRecord()
    {
        var target = Path.Combine(_home, "app");
        var (code, output) = Setup("--quiet", "--target", target, "--no-shortcut");
        Assert.True(code == 0, output);
        Assert.True(File.Exists(Path.Combine(target, "Elteren.exe")));
        Assert.Contains("\"target\"", File.ReadAllText(Path.Combine(target, "install.json")));
        // The emulated registry is stored as values.xml files under .mono/registry, and one of
        // them must hold the target path.
        var record = Directory.GetFiles(Path.Combine(_home, ".mono", "registry"), "values.xml", SearchOption.AllDirectories);
        Assert.Contains(record, f => File.ReadAllText(f).Contains(target));
    }

    [Fact]
    public void ForeignNonEmptyTargetIsRefused()
    {
        var target = Path.Combine(_home, "foreign");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "mine.txt"), "x");
        // Exit code 3 means the folder is non-empty and was not installed by setup. No
        // install.json may be written into it.
        Assert.Equal(3, Setup("--quiet", "--target", target, "--no-shortcut").code);
        Assert.False(File.Exists(Path.Combine(target, "install.json")));
    }

    [Fact]
    public void QuietUninstallRemovesFolderFromRecordOrTarget()
    {
        var first = Path.Combine(_home, "one");
        Assert.Equal(0, Setup("--quiet", "--target", first, "--no-shortcut").code);
        // With no --target, uninstall has to find the folder through the record the install wrote.
        var (code, output) = Setup("--uninstall", "--quiet");
        Assert.True(code == 0, output);
        Assert.False(Directory.Exists(first));

        var second = Path.Combine(_home, "two");
        Assert.Equal(0, Setup("--quiet", "--target", second, "--no-shortcut").code);
        // Here the folder comes from --target instead of from the record.
        Assert.Equal(0, Setup("--uninstall", "--quiet", "--target", second).code);
        Assert.False(Directory.Exists(second));

        // Under a custom --reg-name, the command the system's app list runs is the recorded one.
        var third = Path.Combine(_home, "three");
        Assert.Equal(0, Setup("--quiet", "--target", third, "--no-shortcut", "--reg-name", "Custom App").code);
        // Single also proves that the two earlier uninstalls left no record behind.
        var record = Directory.GetFiles(Path.Combine(_home, ".mono", "registry"), "values.xml", SearchOption.AllDirectories).Single();
        var command = System.Xml.Linq.XDocument.Load(record).Root!.Elements("value").Single(v => (string?)v.Attribute("name") == "QuietUninstallString").Value;
        // Splits the command the way a shell would: a quoted run becomes one word without its
        // quotes, and any other run of non-spaces is one word. For example "a b.exe" --uninstall
        // gives a b.exe and --uninstall. Skip(1) drops the program path because Setup supplies the
        // exe itself.
        var words = System.Text.RegularExpressions.Regex.Matches(command, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        (code, output) = Setup(words.Skip(1).ToArray());
        Assert.True(code == 0, output);
        Assert.False(Directory.Exists(third));
    }

    [Fact]
    public void UninstallWithoutMarkerOrRecordFails()
    {
        var plain = Path.Combine(_home, "plain");
        Directory.CreateDirectory(plain);
        // Code 5 is for a folder without an install marker. Code 4 is for no target and no record
        // to find one.
        Assert.Equal(5, Setup("--uninstall", "--quiet", "--target", plain).code);
        Assert.Equal(4, Setup("--uninstall", "--quiet").code);

        // A file that cannot be deleted: the uninstall fails and keeps its record for another try.
        var locked = Path.Combine(_home, "locked");
        Assert.Equal(0, Setup("--quiet", "--target", locked, "--no-shortcut").code);
        var exe = Path.Combine(locked, "Elteren.exe");
        // chattr +i makes the file immutable, so even its owner cannot delete it. The assert
        // confirms the flag was set, and the finally clears it so cleanup can proceed.
        Assert.Equal(0, Repo.Run("chattr", new[] { "+i", exe }).code);
        try { Assert.Equal(1, Setup("--uninstall", "--quiet").code); }
        finally { Repo.Run("chattr", new[] { "-i", exe }); }
        // This retry finds the folder only because the failed run kept its record. Without the
        // record it would exit 4.
        Assert.Equal(0, Setup("--uninstall", "--quiet").code);
        Assert.False(Directory.Exists(locked));
    }
}

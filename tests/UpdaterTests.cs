/*
 * Runs the built updater as a separate dotnet process in a fresh temporary folder per scenario,
 * after writing ATS2.ini and palette JSON under cache/<account>, then reads colors.db back to
 * check the Colors and Targets rows. Enter must come first, because Palette, Run and Rows all use
 * relative paths from the directory it sets.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Xunit;

public class UpdaterTests
{
    static readonly Assembly Program = typeof(PantoneLIVE.PLPalette).Assembly;

    static void Enter(string subscriptions, string factor, string database = "colors.db")
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        File.WriteAllText("ATS2.ini",
            $"[Database]\nFile={database}\n[Palettes]\nSubscriptions={subscriptions}\n[PressTool]\nCompensationFactorForDotGain={factor}\n");
    }

    static void Palette(string account, string name, double l, string status = "ACTIVE")
    {
        Directory.CreateDirectory("cache/" + account);
        File.WriteAllText($"cache/{account}/{name}.json",
            $$"""{"Name":"{{name}}","Status":"{{status}}","Colors":[{"Name":"Red","L":{{l}},"A":70,"B":40}]}""");
    }

    static void Run(string argument = "")
    {
        // Setting PL_USERNAME to ann makes cache/ann the signed-in user's palettes, while
        // cache/builtin holds the built-in account's palettes.
        var start = new ProcessStartInfo("dotnet", $"{Program.Location} {argument}") { Environment = { ["PL_USERNAME"] = "ann" } };
        using var process = Process.Start(start);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    static string Rows()
    {
        using var connection = new SqliteConnection("Data Source=colors.db;Pooling=False");
        connection.Open();
        using var reader = new SqliteCommand("SELECT * FROM Colors ORDER BY 1; SELECT * FROM Targets ORDER BY 1", connection).ExecuteReader();
        var rows = "";
        // Steps through both result sets. Each row's fields are joined by spaces and the row ends
        // with a bar, so an empty string means neither table has any rows.
        do while (reader.Read()) rows += string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)) + "|";
        while (reader.NextResult());
        return rows;
    }

    [Fact]
    public void SyncsActiveSubscribedPalettesOfBothAccounts()
    {
        Enter("Coated,Fashion", "1.5");
        Palette("builtin", "Coated", 48);
        Palette("builtin", "Spare", 50);
        Palette("ann", "Fashion", 30);
        Palette("ann", "Coated", 60, "INACTIVE");
        Run();
        // Spare is not subscribed and ann's Coated is inactive, so only two colours are stored.
        // Each target is the default dot gain of 14 times the factor 1.5, which gives 21.
        Assert.Equal("Coated Red 48 70 40|Fashion Red 30 70 40|Coated Red 21|Fashion Red 21|", Rows());
    }

    [Fact]
    public void WritesNothingWhileAnotherCopyRunsOrWhenNothingCanSync()
    {
        Enter("Coated", "1");
        using (var other = new Mutex(false, @"Global\" + Program.GetCustomAttribute<GuidAttribute>().Value))
        {
            Run();
            // The mutex was created unowned. Taking it at once shows that the finished run left it
            // free, and holding it through the next run makes that run write nothing.
            Assert.True(other.WaitOne(0));
            Palette("builtin", "Coated", 48);
            Run();
        }
        Assert.False(File.Exists("colors.db"));

        Enter("Coated", "1", "missing/colors.db");
        Palette("builtin", "Coated", 48);
        Run();
        // Only ATS2.ini and the cache folder remain: an unreachable database folder is not created
        // and does not fail the run.
        Assert.Equal(2, Directory.GetFileSystemEntries(".").Length);

        Enter("", "1");
        Palette("builtin", "Coated", 48);
        Run();
        Assert.Equal("", Rows());
    }

    [Fact]
    public void ReloadReplacesColoursAndRebuildTheirTargetsToo()
    {
        Enter("Coated", "1");
        Palette("builtin", "Coated", 48);
        Run();
        // Only the factor line ends in =1, so this changes the factor to 2 and leaves the other
        // settings as they were.
        File.WriteAllText("ATS2.ini", File.ReadAllText("ATS2.ini").Replace("=1\n", "=2\n"));
        Palette("builtin", "Coated", 50);
        Run();
        // A run without an argument keeps the existing rows, so both the new L of 50 and the new
        // factor are ignored.
        Assert.Equal("Coated Red 48 70 40|Coated Red 14|", Rows());
        Run("Reload");
        Assert.Equal("Coated Red 50 70 40|Coated Red 14|", Rows());
        // Arguments are accepted in either case. Rebuild recomputes the target as 14 times 2,
        // which gives 28.
        Run("rebuild");
        Assert.Equal("Coated Red 50 70 40|Coated Red 28|", Rows());
    }
}

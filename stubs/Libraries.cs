// Stand-ins for the libraries the updater builds on, which cannot be had: settings from ATS2.ini, colours and targets
// in SQLite, and the palette service as its cache folder.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using IniParser;
using Microsoft.Data.Sqlite;
using ATSIICore;
using ATSIICore.ColorLibrary;
using ATSIICore.DefaultSettings;
using ATSIICore.TargetTolerance;
using ATSIICore.Targets;
using ATSIICore.Util;
using PantoneLIVE;
using PantoneLIVE.Utility;
using XRite.ColorEnumerations;
using XRite.Utility;
using XRite.Utility.DB;
using XRite.Utility.IniFile;

namespace XRite.Utility
{
    public class Log4NetLogImplementation
    {
        // Nothing in the stand-ins logs, so there is nothing to set up.
        public static void ConfigureWithDefaults(bool watch) { }
    }
}

namespace XRite.Utility.DB
{
    public static class DataBaseConnectionSingleton
    {
        static SqliteConnection connection;

        public static void Init(string connectionString)
        {
            connection = new SqliteConnection(connectionString);
            connection.Open();
            Execute("CREATE TABLE IF NOT EXISTS Colors (Library, Name, L, A, B, PRIMARY KEY (Library, Name));" +
                    "CREATE TABLE IF NOT EXISTS Targets (Library, Name, DotGain, PRIMARY KEY (Library, Name))");
        }

        public static void Execute(string sql, params object[] values)
        {
            using var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("?" + (i + 1), values[i]);
            command.ExecuteNonQuery();
        }
    }
}

namespace XRite.Utility.IniFile
{
    public class INIFileFactory(FileLocationHelper location)
    {
        public string GetValue(string section, string key) => new FileIniDataParser().ReadFile(location.IniFile)[section][key];
    }
}

namespace XRite.ColorEnumerations
{
    public enum EIllumObs { OE_M1_D50, OE_D50_2 }
    public enum EDensityStatus { StatusA }
}

namespace ATSIICore
{
    public class ApplicationTypeModel { public string ApplicationType => "ATS2"; }
    public class KomoriApplicationLevel { }
    public class AUIUtility(KomoriApplicationLevel level, string applicationType) { public bool IsKomoriApplication() => false; }
    public class ConfigurationSettings { public bool IsDensityOnly() => false; }

    public static class ConfigurationSettingsFactory
    {
        public static ConfigurationSettings GetConfigurationSettings(string applicationType) => new();
    }

    public class ATS2IniFile(INIFileFactory factory)
    {
        public IList<string> GetPantoneLiveSubscriptions() =>
            factory.GetValue("Palettes", "Subscriptions").Split(',', StringSplitOptions.RemoveEmptyEntries);
    }

    public class PressToolOptionsFromIniFile(INIFileFactory factory)
    {
        public double GetCompensationFactorForDotGain() =>
            double.Parse(factory.GetValue("PressTool", "CompensationFactorForDotGain"), CultureInfo.InvariantCulture);
    }
}

namespace ATSIICore.Util
{
    public class FileLocationHelper(bool isKomori, string applicationType, bool isDensityOnly) { public string IniFile => "ATS2.ini"; }

    public static class ATSIIAppsHelper
    {
        public static void SetApplicationType(string type) { }
        public static string InitDatabase(INIFileFactory factory, string type) => "Data Source=" + factory.GetValue("Database", "File");
    }
}

namespace ATSIICore.ColorLibrary
{
    public class ColorDataSourceFactory
    {
        public DBColorDataSource CreateDBTemplateColorDataSource(EIllumObs illumObs, EDensityStatus densityStatus, string applicationType) => new();
    }

    public class DBColorDataSource
    {
        public void Save(string library, PLColor color, bool replace) => DataBaseConnectionSingleton.Execute(
            $"INSERT OR {(replace ? "REPLACE" : "IGNORE")} INTO Colors VALUES (?1, ?2, ?3, ?4, ?5)", library, color.Name, color.L, color.A, color.B);
    }
}

namespace ATSIICore.DefaultSettings
{
    public class DefaultValidPrintContrast { }
    public class DefaultSettingsDataSource { public double DotGain => 14; }
    public class DefaultSettingsDataSourceFactory { public DefaultSettingsDataSource CreateDefaultSettingsDataSource() => new(); }
}

namespace ATSIICore.TargetTolerance
{
    public enum EDeltaECalculation { None }
    public class TarTolTargetCalculator(double compensationFactor) { public double Calculate(double dotGain) => dotGain * compensationFactor; }
}

namespace ATSIICore.Targets
{
    public class DefaultTargetFactory(DefaultSettingsDataSource settings, DefaultValidPrintContrast printContrast) { public double DotGain => settings.DotGain; }
    public class DefaultTargetGenerator(DefaultTargetFactory factory, TarTolTargetCalculator calculator) { public double Generate() => calculator.Calculate(factory.DotGain); }

    public class TargetDataSourceFactory
    {
        public DBTemplateTargetDataSource CreateDBTemplateTargetDataSource(EDeltaECalculation deltaE, EIllumObs illumObs, EDensityStatus densityStatus,
            DefaultValidPrintContrast printContrast, string applicationType) => new();
    }

    public class DBTemplateTargetDataSource
    {
        public void Save(string library, string name, double dotGain, bool replace) => DataBaseConnectionSingleton.Execute(
            $"INSERT OR {(replace ? "REPLACE" : "IGNORE")} INTO Targets VALUES (?1, ?2, ?3)", library, name, dotGain);
    }
}

namespace PantoneLIVE
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ObjectStatuses { ACTIVE, INACTIVE }
    public interface IPLPalette { string Name { get; } ObjectStatuses Status { get; } List<PLColor> Colors { get; } }
    public record PLPalette(string Name, ObjectStatuses Status, List<PLColor> Colors) : IPLPalette;
    public record PLColor(string Name, double L, double A, double B);

    public class PLSDKWrapper(Log4NetLogImplementation logger, PantoneLiveWebServiceObjectFactory objectFactory, int version)
    {
        string folder;
        public bool ShouldLogErrorDetails, IslandMode;
        public string CacheFolder;

        public bool SignIn(string name) => Directory.Exists(folder = name == null ? null : Path.Combine(CacheFolder, name));

        public IEnumerable<IPLPalette> GetPalettes() => Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.json").Select(file => JsonSerializer.Deserialize<PLPalette>(File.ReadAllText(file)))
            : [];
    }
}

namespace PantoneLIVE.Models
{
    public class PLCredentialsModel(Log4NetLogImplementation logger) { public string UserName => Environment.GetEnvironmentVariable("PL_USERNAME"); }

    public class PLSignInModel(PLSDKWrapper worker, PLSDKWrapper altWorker, PLCredentialsModel credentials, ATS2IniFile iniFile)
    {
        public bool IslandMode => true;
        public string CacheFolder => "cache";
        public bool ConnectWithBuiltInCredentials() => altWorker.SignIn("builtin");
        public bool ConnectWithCredentials() => worker.SignIn(credentials.UserName);
    }
}

namespace PantoneLIVE.Utility
{
    public class PantoneLiveWebServiceObjectFactory { }

    public class PLUpdater(PLSDKWrapper worker, PLSDKWrapper altWorker)
    {
        public void Update(DefaultTargetGenerator targetGenerator, DBColorDataSource colors, DBTemplateTargetDataSource targets,
            IList<string> subscriptions, List<IPLPalette> palettes, List<IPLPalette> altPalettes, bool reload, bool rebuild)
        {
            foreach (var palette in palettes.Concat(altPalettes).Where(palette => subscriptions.Contains(palette.Name)))
                foreach (var color in palette.Colors)
                {
                    colors.Save(palette.Name, color, reload || rebuild);
                    targets.Save(palette.Name, color.Name, targetGenerator.Generate(), rebuild);
                }
        }
    }
}

/*
 * Runs as a single-instance job that signs in to PantoneLIVE and refreshes local color targets
 * from the subscribed palettes. Main builds settings from the INI files and wires two SDK wrappers
 * to a sign-in model. It then opens the database, gathers active palettes from both wrappers and
 * hands them, with target and color data sources, to PLUpdater.Update. Login, database and
 * subscription failures return quietly, and the finally block releases the instance mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Runtime.InteropServices;
using System.Threading;
using XRite.Utility;
using XRite.Utility.DB;
using XRite.Utility.IniFile;
using ATSIICore;
using ATSIICore.ColorLibrary;
using ATSIICore.DefaultSettings;
using ATSIICore.Targets;
using PantoneLIVE;
using PantoneLIVE.Models;
using PantoneLIVE.Utility;
using ATSIICore.TargetTolerance;
using ATSIICore.Util;

namespace PantoneLIVEUpdater
{
    class PantoneLIVEUpdater
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is checked, and ToLower makes the match case-insensitive.
            // For example, "Reload" sets reloadPalettes, while any other word or no argument
            // leaves both flags false.
            bool reloadPalettes = (args.Length > 0) && args[0].ToLower().Equals("reload");
            bool rebuildPalettes = (args.Length > 0) && args[0].ToLower().Equals("rebuild");
            Log4NetLogImplementation.ConfigureWithDefaults(true);
            Log4NetLogImplementation logger = new Log4NetLogImplementation();
            GuidAttribute guidAttribute = (GuidAttribute)System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0];
            // The Global\\ prefix plus the assembly GUID gives one mutex name across all sessions,
            // so a second copy on the machine finds it already held.
            using (Mutex mutex = new Mutex(false, "Global\\" + guidAttribute.Value))
            {
                // WaitOne(0) tests without waiting. Returning here skips the try, so ReleaseMutex
                // is never called on a mutex this process does not own.
                if (!mutex.WaitOne(0))
                {
                    //another instance of this process is already running
                    return;
                }

                try
                {
                ATSIIAppsHelper.SetApplicationType(new ApplicationTypeModel().ApplicationType);
                bool isKomori = new AUIUtility(new KomoriApplicationLevel(),new ApplicationTypeModel().ApplicationType).IsKomoriApplication();
                var configurationSettings = ConfigurationSettingsFactory.GetConfigurationSettings(new ApplicationTypeModel().ApplicationType);
                INIFileFactory factory = new INIFileFactory(new FileLocationHelper(isKomori, new ApplicationTypeModel().ApplicationType, configurationSettings.IsDensityOnly()));
                ATS2IniFile m_SettingsIniFile = new ATS2IniFile(factory);
                PantoneLiveWebServiceObjectFactory objectFactory = new PantoneLiveWebServiceObjectFactory();
                PLSDKWrapper m_worker = new PLSDKWrapper(logger, objectFactory, 203) { ShouldLogErrorDetails = true };
                PLSDKWrapper m_altWorker = new PLSDKWrapper(logger, objectFactory, 203) { ShouldLogErrorDetails = true };
                PLCredentialsModel plCredentialsModel = new PLCredentialsModel(logger);
                PLSignInModel m_model = new PLSignInModel(m_worker, m_altWorker, plCredentialsModel, m_SettingsIniFile);
                // Both wrappers get island mode and cache folder from the sign-in model after it
                // is built from the settings file, so they run with the same values.
                m_worker.IslandMode = m_model.IslandMode;
                m_worker.CacheFolder = m_model.CacheFolder;
                m_altWorker.IslandMode = m_model.IslandMode;
                m_altWorker.CacheFolder = m_model.CacheFolder;

                // Both sign-in attempts always run, since each is its own statement, and the job
                // goes on if either one succeeds.
                bool builtInLogin = m_model.ConnectWithBuiltInCredentials();
                bool login = m_model.ConnectWithCredentials();
                if (!builtInLogin && !login)
                {
                    return;
                }
                
                PLUpdater updater = new PLUpdater(m_worker, m_altWorker);

                try
                {
                    // Any exception during database setup ends the run without logging, and the
                    // finally still releases the mutex.
                    DataBaseConnectionSingleton.Init(ATSIIAppsHelper.InitDatabase(factory, new ApplicationTypeModel().ApplicationType));
                }
                catch
                {
                    return;
                }

                IList<string> activeSubscriptions = m_SettingsIniFile.GetPantoneLiveSubscriptions();
                // With no subscriptions there is nothing to update, so the palette downloads are
                // skipped.
                if (activeSubscriptions.Count == 0)
                {
                    return;
                }

                // Only ACTIVE palettes are kept, with duplicates removed by the palette type's own
                // equality. The alternate wrapper's list is gathered the same way.
                List<PantoneLIVE.IPLPalette> palettes = m_worker.GetPalettes().Where(m => m.Status == ObjectStatuses.ACTIVE).Distinct().ToList();
                List<PantoneLIVE.IPLPalette> altPalettes = m_altWorker.GetPalettes().Where(m => m.Status == ObjectStatuses.ACTIVE).Distinct().ToList();

                PressToolOptionsFromIniFile m_options = new PressToolOptionsFromIniFile(factory);

                // The target calculator uses the dot-gain compensation factor from the press tool
                // options, read through the same INI factory.
                DefaultTargetGenerator defaultTargetGenerator = new DefaultTargetGenerator(new DefaultTargetFactory(new DefaultSettingsDataSourceFactory().CreateDefaultSettingsDataSource(), new DefaultValidPrintContrast()), new TarTolTargetCalculator(m_options.GetCompensationFactorForDotGain()));
                DBColorDataSource twodColorDataSource = new ColorDataSourceFactory().CreateDBTemplateColorDataSource(XRite.ColorEnumerations.EIllumObs.OE_M1_D50, XRite.ColorEnumerations.EDensityStatus.StatusA, new ApplicationTypeModel().ApplicationType);
                DBTemplateTargetDataSource templateTargetDataSource = new TargetDataSourceFactory().CreateDBTemplateTargetDataSource(EDeltaECalculation.None, XRite.ColorEnumerations.EIllumObs.OE_D50_2, XRite.ColorEnumerations.EDensityStatus.StatusA, new DefaultValidPrintContrast(), new ApplicationTypeModel().ApplicationType);

                // The command-line flags pass through unchanged, so Update alone decides what
                // reload and rebuild do.
                updater.Update(defaultTargetGenerator,
                               twodColorDataSource,
                               templateTargetDataSource,
                               activeSubscriptions,
                               palettes,
                               altPalettes,
                               reloadPalettes,
                               rebuildPalettes);
                }
                finally
                {
                    // Reached on every return or exception inside the try, which only runs after
                    // the mutex was acquired.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}

/*
 * Sets up the application at startup. It points the logging library at a log folder, registers the
 * code-page encodings, and fills the shared SimpleIoc.Default container with services, models and
 * MVVM controllers. Every container registration is guarded by IsRegistered, so calling a setup
 * method again keeps the existing registrations. InitializeServicesAndModels takes one of two
 * paths: a minimal one for the exception-dialog instance, or a full one that registers services
 * before models and then starts a background cleanup of temp files. ConfigureMvvmControllers has
 * to run before ConfigureMvvmHandlers, which resolves those controllers and attaches the root
 * handlers.
 */
using System;
using System.IO;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.Diagnosis.Errors.Service;
using Visualization.App.Model.Diagnosis.Utils;
using Visualization.App.Model.History;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.Model.Settings;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Properties;
using Visualization.App.Utils;
using CDE.MVVM.Navigation;
using Common.Settings;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Components;
using System.Threading.Tasks;
using System.Text;
using System.Diagnostics;

namespace Visualization.App.Model.Common.Initializing
{
    public static class AppInitializer
    {
        public const int SERVICES_STARTUP_DELAY_MS = 2500;

        /// <summary>
        /// This is the same container as the SimpleIoc.Default calls elsewhere in this class, so a
        /// registration made through either name is seen by both.
        /// </summary>
        private static readonly ISimpleIoc IO_C = SimpleIoc.Default;

        public static void InitializeLogger()
        {
            // setting logging dir for the used Logging library inside Logger
            string home;
            // If the configured general_log_path cannot be resolved to a full path, the library's
            // default directory is used instead, so Logger.LogPath is set either way.
            if (!SettingsModel.TryGetFullPath(Visualization.App.Properties.Settings.Default.general_log_path, out home))
            {
                home = LoggingDefaults.DefaultLogDir;
            }

            Logger.LogPath = home;
        }

        /// <summary>
        /// After this provider is registered, Encoding.GetEncoding can return legacy code-page
        /// encodings such as Windows-1252, which .NET Core does not include by default.
        /// </summary>
        public static void LoadCodePages()
        {
            // load code pages, due to require framework change of .NET Core 3.1 - see https://docs.microsoft.com/en-US/dotnet/api/system.text.encoding.registerprovider?view=netframework-4.8#remarks
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// The flag chooses between registering only what the error dialog needs and the complete
        /// startup set of services and models.
        /// </summary>
        public static void InitializeServicesAndModels(bool isExceptionDialogInstance = false)
        {
            if (isExceptionDialogInstance)
            { 
                // unhandled exceptions while initializing models and active connection can not be handled. So register only minimal things needed for showing the error dialog on e.g. file not found exception when reading settings
                if (!IO_C.IsRegistered<ISettingsModel>())
                { 
                    // The settings model gets a null data source manager here, and the false
                    // argument defers creating it until it is first resolved.
                    IO_C.Register<ISettingsModel>(() => new SettingsModel(null), false);
                }
                if (!IO_C.IsRegistered<ILicensedFeaturesHandler>())
                { 
                    IO_C.Register<ILicensedFeaturesHandler>(() => new LicensedFeaturesHandler(), false);
                    // Resolving right after registering runs the factory now, so the feature
                    // manager holds the same handler instance as the container.
                    ViewFeatureManager.Instance.Initialize(SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>());
                }
                if (!IO_C.IsRegistered<ILanguageManager>())
                { 
                    // The true argument creates the LanguageManager immediately, and it is built
                    // without a data source manager.
                    IO_C.Register<ILanguageManager>(() => new LanguageManager(null), true);
                    var lm = SimpleIoc.Default.GetInstance<ILanguageManager>();
                    var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                    // If AppSettings is null, the null-conditional passes a null culture to
                    // SetCulture instead of throwing.
                    lm.SetCulture(appSettings?.CultureSettings.UiCulture);
                    ViewLocalizationManager.Instance.Initialize(lm);
                }
            }
            else
            { 
                // Services must be registered before models, because InitializeIocModels resolves
                // IDataSourceManager and ILanguageManager from the container.
                InitializeServices();
                InitializeIocModels();

                // This call only starts a background task and returns at once, so startup does not
                // wait for the file cleanup.
                RunFileCleanupIfSingleInstance();

                // set for this app a trim method
                LiteDbMemoryHelper.Enable(true);
            }
        }

        public static void ConfigureMvvmControllers()
        {
            if (!SimpleIoc.Default.IsRegistered<IDialogController>())
            { 
                SimpleIoc.Default.Register<IDialogController>(() => new DialogController());
            }
            if (!SimpleIoc.Default.IsRegistered<IBusyController>())
            { 
                SimpleIoc.Default.Register<IBusyController>(() => new BusyController());
            }
            if (!SimpleIoc.Default.IsRegistered<INavigationController>())
            { 
                SimpleIoc.Default.Register<INavigationController>(() => new NavigationController());
            }
        }

        /// <summary>
        /// All three arguments are checked before anything is assigned, so a null argument never
        /// leaves the controllers partly wired. The method expects ConfigureMvvmControllers to have
        /// registered the controllers first.
        /// </summary>
        public static void ConfigureMvvmHandlers(INavigationHandler rootNavigationHandler, IBusyHandler rootBusyHandler, IDialogHandler rootDialogHandler)
        {
            if (rootNavigationHandler == null)
            {
                throw new ArgumentNullException(nameof(rootNavigationHandler));
            }
            if (rootBusyHandler == null)
            {
                throw new ArgumentNullException(nameof(rootBusyHandler));
            }
            if (rootDialogHandler == null)
            {
                throw new ArgumentNullException(nameof(rootDialogHandler));
            }

            // register dialog and busy handler
            SimpleIoc.Default.GetInstance<IDialogController>().Handler = rootDialogHandler;
            SimpleIoc.Default.GetInstance<IBusyController>().Handler   = rootBusyHandler;

            // register navigation handler in the Main page
            SimpleIoc.Default.GetInstance<INavigationController>().Handler = rootNavigationHandler;
        }

        private static void InitializeServices()
        {
            if (!IO_C.IsRegistered<IBoilerConnectionsManager>())
            { 
                // The connections manager is created at registration time instead of on first use.
                IO_C.Register<IBoilerConnectionsManager>(() => new BoilerConnectionsManager(), true);
            }

            if (!IO_C.IsRegistered<IDataSourceManager>())
            { 
                IO_C.Register<IDataSourceManager>(() => new DataSourceManager());
            }

            if (!IO_C.IsRegistered<ILanguageManager>())
            {
                // The data source manager is resolved now, so the LanguageManager factory captures
                // that single container instance.
                var connManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
                IO_C.Register<ILanguageManager>(() => new LanguageManager(connManager), true);
                // This resolve runs the factory straight away, and the view localization manager
                // gets the registered instance.
                ViewLocalizationManager.Instance.Initialize(SimpleIoc.Default.GetInstance<ILanguageManager>());
            }

            if (!IO_C.IsRegistered<ILicensedFeaturesHandler>())
            { 
                IO_C.Register<ILicensedFeaturesHandler>(() => new LicensedFeaturesHandler());
                ViewFeatureManager.Instance.Initialize(SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>());
            }
            if (!IO_C.IsRegistered<ISoftwareLicenseHandler>())
            { 
                IO_C.Register<ISoftwareLicenseHandler>(() => new SoftwareLicenseHandler());
            }

            if (!IO_C.IsRegistered<IErrorLogsMailServiceManager>())
            { 
                IO_C.Register<IErrorLogsMailServiceManager>(() => new ErrorLogsMailServiceManager());
            }

            if (!IO_C.IsRegistered<IBackgroundTaskProgressReporter>())
            { 
                IO_C.Register<IBackgroundTaskProgressReporter>(() => new BackgroundTaskProgressReporter());
            }

            if (!IO_C.IsRegistered<IAutoTrendExportManager>())
            { 
                IO_C.Register<IAutoTrendExportManager>(() => new AutoTrendExportManager());
            }

            if (!IO_C.IsRegistered<IOpcUaPluginManager>())
            { 
                IO_C.Register<IOpcUaPluginManager>(() => new OpcUaPluginManager());
            }
        }

        private static void InitializeIocModels()
        {
            if (!IO_C.IsRegistered<IConnectionEntriesModel>())
            { 
                IO_C.Register<IConnectionEntriesModel>(() => new ConnectionEntriesModel(), true);
            }

            if (!IO_C.IsRegistered<IConnectionEstablishmentModel>())
            { 
                IO_C.Register<IConnectionEstablishmentModel>(() => new ConnectionEstablishmentModel());
            }

            if (!IO_C.IsRegistered<ITrendModel>())
            { 
                IO_C.Register<ITrendModel>(() => new TrendModel(), true);
            }

            if (!IO_C.IsRegistered<IProtocolMetaDataModel>())
            { 
                IO_C.Register<IProtocolMetaDataModel>(() => new ProtocolMetaDataModel());
            }

            if (!IO_C.IsRegistered<IComponentsModel>())
            { 
                IO_C.Register<IComponentsModel>(() => new ComponentsModel());
            }

            if (!IO_C.IsRegistered<ISettingsModel>())
            { 
                // This block is skipped if the exception-dialog path already registered
                // ISettingsModel. In that case the model keeps its null data source manager and no
                // culture-change handler is attached.
                var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
                IO_C.Register<ISettingsModel>(() => new SettingsModel(dataSourceManager));

                // Resolving here creates the settings model at once, so its AppSettings can be
                // read to apply the saved UI culture.
                var appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                var lm          = SimpleIoc.Default.GetInstance<ILanguageManager>();
                lm.SetCulture(appSettings.CultureSettings.UiCulture);
                // The handler captures the AppSettings instance read above and applies the culture
                // again each time its UI culture settings change.
                appSettings.OnUiCultureSettingsChanged += () => { lm.SetCulture(appSettings.CultureSettings.UiCulture); };
            }

            if (!IO_C.IsRegistered<ISystemSchemaModel>())
            { 
                IO_C.Register<ISystemSchemaModel>(() => new SystemSchemaModel(), true);
            }

            if (!IO_C.IsRegistered<IErrorLogsModel>())
            { 
                IO_C.Register<IErrorLogsModel>(() => new ErrorLogsModel(), true);
            }

            if (!IO_C.IsRegistered<IDiagnoseUtilsModel>())
            { 
                IO_C.Register<IDiagnoseUtilsModel>(() => new DiagnoseUtilsModel());
            }

            if (!IO_C.IsRegistered<ISystemConfigurationModel>())
            { 
                IO_C.Register<ISystemConfigurationModel>(() => new SystemConfigurationModel());
            }
        }

        private static void RunFileCleanupIfSingleInstance()
        {
            // The body runs on a thread-pool thread, and it catches every exception so a failure
            // is logged instead of going unobserved.
            Task.Run(() =>
            {
                try
                {
                    // check if this is the only instance - in this case clear temp files
                    var processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                    Logger.Default().Debug($"Running instances: {processes.Length}");

                    // not the only running app instance, so return
                    if (processes.Length > 1)
                    {
                        return;
                    }

                    // start theh task that cleans outdated temp files
                    var tmpDir = DirectoryUtil.GetTemporaryFileDirectory();
                    // A null or missing temp directory is treated as nothing to clean.
                    if (tmpDir != null && Directory.Exists(tmpDir))
                    {
                        CleanDirectoryRecursive(tmpDir);
                    }
                }
                catch (Exception e)
                {
                    Logger.Default().Error("[RunFileCleanupIfSingleInstance]", e);
                }
            });
        }

        /// <summary>
        /// Files in the top folder are deleted one by one, and each subfolder is removed with
        /// Delete(true), which also deletes its contents. The top folder itself is kept.
        /// </summary>
        private static void CleanDirectoryRecursive(string directory)
        {
            var dir = new DirectoryInfo(directory);
            foreach (FileInfo file in dir.GetFiles())
            {
                // Each deletion has its own try, so one locked or missing file only logs a warning
                // and the rest are still deleted.
                try
                {
                    Logger.Default().Debug("[CleanDirectoryRecursive] Deleting file: " + file.Name);
                    file.Delete();
                }
                catch (Exception e)
                {
                    Logger.Default().Warn("[CleanDirectoryRecursive] Deleting file failed." + e.Message);
                }
            }

            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                try
                {
                    Logger.Default().Debug("[CleanDirectoryRecursive] Deleting directory: " + subDir.Name);
                    // A subfolder that fails part-way through may be left partly emptied, and the
                    // failure is logged as a warning.
                    subDir.Delete(true);
                }
                catch (Exception e)
                {
                    Logger.Default().Warn("[CleanDirectoryRecursive] Deleting directory failed. " + e.Message);
                }
            }
        }
    }
}

using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.Localization;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The app's services and models, registered and joined by AppInitializer as at the start. WPF does not
    /// run here, so the three services whose registration also sets up the WPF text manager
    /// (ViewLocalizationManager takes a WPF XmlLanguage) are registered first, the way AppInitializer
    /// registers them; AppInitializer then keeps them and registers the rest.
    /// </summary>
    public sealed class AppFixture
    {
        public AppFixture()
        {
            AppInitializer.LoadCodePages();
            AppInitializer.InitializeLogger();
            var ioc = SimpleIoc.Default;
            if (!ioc.IsRegistered<ILanguageManager>())
            {
                ioc.Register<IBoilerConnectionsManager>(() => new BoilerConnectionsManager(), true);
                ioc.Register<IDataSourceManager>(() => new DataSourceManager());
                var dataSourceManager = ioc.GetInstance<IDataSourceManager>();
                ioc.Register<ILanguageManager>(() => new LanguageManager(dataSourceManager), true);
            }
            AppInitializer.InitializeServicesAndModels();
            AppInitializer.ConfigureMvvmControllers();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}

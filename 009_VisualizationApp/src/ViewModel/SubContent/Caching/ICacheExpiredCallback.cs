namespace Visualization.App.ViewModel.SubContent.Caching
{
    /// <summary>
    /// Receives the sub content view models whose cache entry expired.
    /// </summary>
    internal interface ICacheExpiredCallback
    {
        void OnSubContentViewModelCacheExpired(TabSubContentViewModel expiredViewModel);
    }
}

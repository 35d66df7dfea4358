using System.Collections.Generic;
using Visualization.App.ViewModel.ViewState.Data;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// A tab's saved view state is compressed while the tab is suspended and read back when it resumes.
    /// </summary>
    public class ViewStateTests
    {
        [Fact]
        public void ASuspendedBundleReadsBackItsOwnTypesOnly()
        {
            var bundle = new Bundle();
            bundle.PutString("search", "Boiler");
            bundle.PutInt("row", 3);
            bundle.Compress();
            Assert.True(bundle.IsCompressed);
            Assert.Equal("Boiler", bundle.GetString("search"));
            Assert.Equal(3, bundle.GetInt("row"));

            // Stored data that names a type a bundle does not store is not read back.
            bundle.PutSerializable("other", new Dictionary<string, int> { ["a"] = 1 });
            bundle.Compress();
            Assert.False(bundle.ContainsKey("other"));
        }
    }
}

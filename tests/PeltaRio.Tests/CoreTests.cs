using PeltaRio.Core;
using Xunit;

namespace PeltaRio.Tests
{
    public class CoreTests
    {
        [Fact]
        public void ResourcesLoadTheirStrings()
        {
            Assert.Equal("Used {0} of {1}", Resources.Preferences_UsedOf);
            Assert.Equal("A new memory card is connected to your computer.\nDo you want to upload the photos and videos from this card?", Resources.Tray_Notify_NewDiskAdded);
        }
    }
}

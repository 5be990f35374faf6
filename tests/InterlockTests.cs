/*
 * Checks that the list interlock has an empty current mode at first and then reports whichever
 * mode setMode was last given. It builds the interlock from a minimal owner and a named button
 * list device.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class InterlockTests
    {
        class Owner : ICPLLCOwner
        {
            public CPLLCSDKExtensionUI getUI() => new CPLLCSDKExtensionUI();
            public CPLLCSDKSettings getSettings() => new CPLLCSDKSettings() { coverType = "round" };
        }

        [Fact]
        public void SetMode_makes_the_mode_current()
        {
            var interlock = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice() { Name = "Modes" }, "mode", 3);

            // Before any setMode call, the current mode reads as an empty string, not null.
            Assert.Equal("", interlock.Current);
            interlock.setMode("Heat");
            Assert.Equal("Heat", interlock.Current);
            interlock.setMode("Cool");
            Assert.Equal("Cool", interlock.Current);
        }
    }
}

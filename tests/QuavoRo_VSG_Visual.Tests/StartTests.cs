/*
 * Checks that creating a host session, and with it the plug-in's Awake, logs the version banner,
 * the header load with its 1200x400 PNG, a 1600x900 embedded image and a two-quest catalogue, with
 * no error line.
 */
using Xunit;

namespace QuavoRo_VSG_Visual.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeLoadsHeaderLanguageImageAndCatalogue()
        {
            using (HostSession host = new HostSession())
            {
                Assert.Contains("QuavoRo VSG Visual 0.3.7 DEV", host.Log);
                Assert.Contains("FRONTON QUAVORO CHARGE", host.Log);
                Assert.Contains(" PNG : 1200x400", host.Log);
                Assert.Contains("image embarquee chargee 1600x900", host.Log);
                Assert.Contains("JSON parse et charge (2 quetes", host.Log);
                Assert.DoesNotContain("[Error", host.Log);
            }
        }
    }
}

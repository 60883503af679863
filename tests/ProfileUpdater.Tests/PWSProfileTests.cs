/*
 * Tests how PWSProfile.Update rewrites a saved profile from versions 1.0, 1.1 and 1.2 into the 1.3
 * layout, and what it returns. Each test writes an XML profile to a temporary file, calls Update
 * with the profile's version and "1.3", then reloads the file to check the rewritten elements and
 * attributes. The expected return codes are 0 when the file was brought to the current version or
 * already matches it, 1 when the profile is newer, and -1 when the version is too old or a step
 * fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ProfileUpdater.Tests
{
    // Each test writes its own profile to a temporary file, updates it as a caller does and reads
    // the saved file back.
    public class PWSProfileTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test case, so every test gets its own empty
        /// temporary file, which Dispose then deletes.
        /// </summary>
        private readonly string ProfilePath = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(ProfilePath);
        }

        private void WriteProfile(string Xml)
        {
            File.WriteAllText(ProfilePath, Xml);
        }

        // Loads the saved file once and returns its Settings root.
        private XmlElement LoadSettings()
        {
            XmlDocument XmlProfile = new XmlDocument();
            XmlProfile.Load(ProfilePath);
            return (XmlElement)XmlProfile.SelectSingleNode("Settings");
        }

        private static string[] AttributeNames(XmlElement Element)
        {
            // Attributes come back in document order, so comparing these arrays also checks that
            // order.
            return Element.Attributes.Cast<XmlAttribute>().Select(Atb => Atb.Name).ToArray();
        }

        // Checks that the saved Device lists the 1.3 attributes in order, with these values.
        private static void AssertDevice(XmlElement Settings, params string[] Values)
        {
            XmlElement Device = (XmlElement)Settings.SelectSingleNode("Device");
            // Array equality compares position by position, so a missing, extra or reordered
            // attribute fails.
            Assert.Equal(new[] { "BaseType", "WheelType", "SWType", "PedalType", "BME", "APM" }, AttributeNames(Device));
            // Values are read in the same order as the names, so Values[i] belongs to the i-th
            // attribute.
            Assert.Equal(Values, AttributeNames(Device).Select(Name => Device.GetAttribute(Name)).ToArray());
        }

        [Fact]
        public void Update_From1_0_RewritesDeviceTuningMenuAndAddsRevLedRawDefaults()
        {
            // The 1.0 Device names its values Base, Rim and Pedal. Settings carries an extra
            // attribute, and TuningMenu still holds LIN.
            WriteProfile("<Settings Version=\"1.0\" Extra=\"x\"><Device Base=\"13\" Rim=\"4\" Pedal=\"2\" BME=\"1\" />"
                + "<TuningMenu><LIN>5</LIN><SEN>900</SEN></TuningMenu></Settings>");

            Assert.Equal(0, PWSProfile.Update(ProfilePath, "1.0", "1.3"));

            XmlElement Settings = LoadSettings();
            // Only Version may remain on Settings, so the extra attribute must be dropped.
            Assert.Equal(new[] { "Version" }, AttributeNames(Settings));
            Assert.Equal("1.3", Settings.GetAttribute("Version"));

            // Base 13 is expected to give BaseType "2" while its own value "13" becomes WheelType.
            // Rim and Pedal carry over, BME stays and APM is added as "False".
            AssertDevice(Settings, "2", "13", "4", "2", "1", "False");

            // LIN must be gone, and its value 5 must reappear in FFS, appended as the last child
            // of TuningMenu.
            Assert.Null(Settings.SelectSingleNode("TuningMenu/LIN"));
            Assert.Equal("FFS", Settings.SelectSingleNode("TuningMenu").LastChild.Name);
            Assert.Equal("5", Settings.SelectSingleNode("TuningMenu/FFS").InnerText);

            // Neither raw block exists in the 1.0 input, so both must be created with these
            // defaults.
            foreach (string Block in new[] { "RevLedRaw", "RevLedRawBase" })
            {
                Assert.Equal("6500", Settings.SelectSingleNode(Block + "/RpmSliderRaw1").InnerText);
                Assert.Equal("8200", Settings.SelectSingleNode(Block + "/RpmSliderRawFlash").InnerText);
                Assert.Equal("False", ((XmlElement)Settings.SelectSingleNode(Block + "/Rpm")).GetAttribute("Disabled"));
            }
            // RevLedRawBase must be appended after everything else under Settings.
            Assert.Equal("RevLedRawBase", Settings.LastChild.Name);
        }

        [Fact]
        public void Update_From1_1_ClearsFlashIntervalOf99AndRenamesLin()
        {
            WriteProfile("<Settings Version=\"1.1\"><Device Base=\"10\" Rim=\"4\" Pedal=\"2\" BME=\"1\" />"
                + "<RevLed><RpmSliderFlashIntervall>99</RpmSliderFlashIntervall></RevLed>"
                + "<RevLedRaw><RpmSliderRawFlashIntervall>99</RpmSliderRawFlashIntervall></RevLedRaw>"
                + "<RevLedBase><RpmSliderFlashIntervall>99</RpmSliderFlashIntervall></RevLedBase>"
                + "<RevLedRawBase><RpmSliderRawFlashIntervall>150</RpmSliderRawFlashIntervall></RevLedRawBase>"
                + "<TuningMenu><LIN>7</LIN><SEN>900</SEN></TuningMenu></Settings>");

            Assert.Equal(0, PWSProfile.Update(ProfilePath, "1.1", "1.3"));

            XmlElement Settings = LoadSettings();
            Assert.Equal("1.3", Settings.GetAttribute("Version"));
            // Base 10 gives BaseType "1", so a 1.1 profile also goes through the Device rewrite.
            Assert.Equal("1", ((XmlElement)Settings.SelectSingleNode("Device")).GetAttribute("BaseType"));
            // An interval of 99 is expected to become 0 in each block, while 150 in RevLedRawBase
            // is kept.
            Assert.Equal("0", Settings.SelectSingleNode("RevLed/RpmSliderFlashIntervall").InnerText);
            Assert.Equal("0", Settings.SelectSingleNode("RevLedRaw/RpmSliderRawFlashIntervall").InnerText);
            Assert.Equal("0", Settings.SelectSingleNode("RevLedBase/RpmSliderFlashIntervall").InnerText);
            Assert.Equal("150", Settings.SelectSingleNode("RevLedRawBase/RpmSliderRawFlashIntervall").InnerText);
            // When RevLedRaw already exists, it must keep its single child with no defaults added.
            Assert.Single(Settings.SelectSingleNode("RevLedRaw").ChildNodes);
            Assert.Null(Settings.SelectSingleNode("TuningMenu/LIN"));
            Assert.Equal("7", Settings.SelectSingleNode("TuningMenu").LastChild.InnerText);
            Assert.Equal("FFS", Settings.SelectSingleNode("TuningMenu").LastChild.Name);
        }

        [Fact]
        public void Update_From1_2_KeepsDeviceValuesAndReplacesApm()
        {
            // A 1.2 Device already uses the new names but lists APM first, with the value "True".
            WriteProfile("<Settings Version=\"1.2\"><Device APM=\"True\" BaseType=\"2\" WheelType=\"13\" SWType=\"4\" "
                + "PedalType=\"2\" BME=\"1\" /></Settings>");

            Assert.Equal(0, PWSProfile.Update(ProfilePath, "1.2", "1.3"));

            XmlElement Settings = LoadSettings();
            Assert.Equal("1.3", Settings.GetAttribute("Version"));
            // APM must move to the end and become "False", while the other values stay as they
            // were.
            AssertDevice(Settings, "2", "13", "4", "2", "1", "False");
        }

        [Fact]
        public void Update_ReturnsByVersionAndLeavesFileUntouchedWhenNoStepRuns()
        {
            string Xml = "<Settings Version=\"1.0\"><Device Base=\"13\" Rim=\"4\" Pedal=\"2\" BME=\"1\" /></Settings>";
            WriteProfile(Xml);

            // Equal versions give 0, a newer profile gives 1, and "0" or "0.9" give -1. None of
            // these calls may change the file.
            Assert.Equal(0, PWSProfile.Update(ProfilePath, "1.3", "1.3"));
            Assert.Equal(1, PWSProfile.Update(ProfilePath, "1.4", "1.3"));
            Assert.Equal(-1, PWSProfile.Update(ProfilePath, "0", "1.3"));
            Assert.Equal(-1, PWSProfile.Update(ProfilePath, "0.9", "1.3"));
            Assert.Equal(Xml, File.ReadAllText(ProfilePath));

            // The version strings are parsed as numbers, so "one" must throw FormatException.
            Assert.Throws<FormatException>(() => PWSProfile.Update(ProfilePath, "one", "1.3"));
        }

        /// <summary>
        /// The first case has a Device without Base, and the second has a TuningMenu without LIN.
        /// </summary>
        [Theory]
        [InlineData("1.0", "<Settings Version=\"1.0\"><Device Rim=\"4\" Pedal=\"2\" BME=\"1\" /></Settings>")]
        [InlineData("1.1", "<Settings Version=\"1.1\"><Device Base=\"13\" Rim=\"4\" Pedal=\"2\" BME=\"1\" />"
            + "<TuningMenu><SEN>900</SEN></TuningMenu></Settings>")]
        public void Update_StepThatFails_ReturnsMinusOneAndLeavesFileUnchanged(string Version, string Xml)
        {
            WriteProfile(Xml);

            Assert.Equal(-1, PWSProfile.Update(ProfilePath, Version, "1.3"));
            // The exact text comparison means a failing step must not save a partly rewritten
            // profile.
            Assert.Equal(Xml, File.ReadAllText(ProfilePath));
        }

        [Fact]
        public void Update_BaseCodeOutside10To17_GivesBaseType0()
        {
            // Base 9 lies below the 10 to 17 range, so BaseType must be "0" while WheelType still
            // takes the value 9.
            WriteProfile("<Settings Version=\"1.0\"><Device Base=\"9\" Rim=\"4\" Pedal=\"2\" BME=\"1\" /></Settings>");

            Assert.Equal(0, PWSProfile.Update(ProfilePath, "1.0", "1.3"));
            XmlElement Device = (XmlElement)LoadSettings().SelectSingleNode("Device");
            Assert.Equal("0", Device.GetAttribute("BaseType"));
            Assert.Equal("9", Device.GetAttribute("WheelType"));
        }
    }
}

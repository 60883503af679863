/*
 * Migrates an XML settings profile file in place, one version step at a time, until it matches the
 * version the running program uses. Update compares the two version strings and picks the step for
 * the file's version. It runs that step and then calls itself with the version string the step
 * returns, so 1.0 and 1.1 both go to 1.2 and 1.2 then goes to 1.3. Each step loads the whole file,
 * rewrites the Settings root's Version attribute and the Device attributes, and saves over the
 * same path. A step that throws anywhere returns "0", which makes the next Update call end the
 * chain with -1.
 */
using System;
using System.Xml;
using System.Linq;
using System.Globalization;

namespace ProfileUpdater
{
    /// <summary>
    /// Keeps no state of its own: the only thing shared between steps is the file on disk, which
    /// each step reloads after the previous one saved it.
    /// </summary>
    public static class PWSProfile
    {
        /// <summary>
        /// Returns 0 when Version equals CurrentVersionUsed, either at once or after a successful
        /// chain of steps. Returns 1 when the file's version is newer than the one in use, and -1
        /// for version 0, for a failed step, or for an older version with no step defined. Both
        /// strings must parse as invariant-culture decimals, or Convert.ToDecimal throws before any
        /// branch runs.
        /// </summary>
        public static int Update(string File, string Version, string CurrentVersionUsed)
        {
            decimal ProfileVersion           = Convert.ToDecimal(Version, CultureInfo.InvariantCulture);
            decimal ProfileVersionInUseInPWS = Convert.ToDecimal(CurrentVersionUsed, CultureInfo.InvariantCulture);

            int UpdatePerformed = -1;

            // The exact string match comes before the decimal comparisons. Strings such as "1.20"
            // and "1.2" fail it, yet are neither greater nor smaller as decimals, so they fall
            // through every branch and return -1.
            if (Version == CurrentVersionUsed)
            {
                UpdatePerformed = 0;
            }
            else if (ProfileVersion == 0.0M)
            {
                // A failed step returns "0", so a recursive call that lands here reports that
                // failure; a file that itself claims version 0 is refused the same way.
                UpdatePerformed = -1;
            }
            else if (ProfileVersion > ProfileVersionInUseInPWS)
            {
                // A profile newer than the program's version is left untouched.
                UpdatePerformed = 1;
            }
            else if (ProfileVersion < ProfileVersionInUseInPWS)
            {
                string NewProfileVersion = "0";

                // Decimal equality ignores trailing zeros, so "1" and "1.00" also match 1.0M. An
                // older version that is not 1.0, 1.1 or 1.2, such as 0.9, matches no step and
                // keeps the initial -1.
                if (ProfileVersion == 1.0M)
                {
                    NewProfileVersion = UpdateFrom1_0To1_2(File);
                    // Trace for Version "1.0" and CurrentVersionUsed "1.3": this step returns
                    // "1.2", and the recursive call runs the 1.2 step, which returns "1.3". The
                    // next call then matches the strings and returns 0, which passes back up as
                    // the result.
                    UpdatePerformed = Update(File, NewProfileVersion, CurrentVersionUsed);
                }
                else if (ProfileVersion == 1.1M)
                {
                    NewProfileVersion = UpdateFrom1_1To1_2(File);
                    UpdatePerformed = Update(File, NewProfileVersion, CurrentVersionUsed);
                }
                else if (ProfileVersion == 1.2M)
                {
                    NewProfileVersion = UpdateFrom1_2To1_3(File);
                    UpdatePerformed = Update(File, NewProfileVersion, CurrentVersionUsed);
                }
            }

            return UpdatePerformed;
        }

        /// <summary>
        /// Converts a 1.0 profile to the 1.2 layout: renames the Device attributes, moves LIN to
        /// FFS, and adds two rev-LED sections filled with defaults. Returns "1.2" after saving, or
        /// "0" if anything throws.
        /// </summary>
        private static string UpdateFrom1_0To1_2(string File)
        {
            try
            {
                //Load document
                XmlDocument XmlProfile = new XmlDocument();
                // Nothing is written until Save at the end, so a failure at any earlier point
                // leaves the file as it was.
                XmlProfile.Load(File);

                //Update version attribute
                XmlNode XmlSettingsNode = XmlProfile.SelectSingleNode("Settings");

                //Remove all attribut and append new attribute with version.
                XmlSettingsNode.Attributes.RemoveAll();

                // Removing every Settings attribute first also drops any attribute other than the
                // version, leaving Version as the only one.
                XmlAttribute Atb = XmlProfile.CreateAttribute("Version");
                Atb.Value = "1.2";
                XmlSettingsNode.Attributes.Append(Atb);

                //Modify device node attributes
                XmlNode XmlDeviceNode = XmlSettingsNode.SelectSingleNode("Device");

                // BaseType stays "0" when Base holds a value outside the table below.
                string BaseType = "0";

                // The old values must be read before the RemoveAll below wipes them. A missing
                // Base, Rim, Pedal or BME attribute makes the indexer return null, and the .Value
                // access then throws, ending the step with "0".
                string WheelType = XmlDeviceNode.Attributes["Base"].Value;
                string SWType    = XmlDeviceNode.Attributes["Rim"].Value;
                string PedalType = XmlDeviceNode.Attributes["Pedal"].Value;
                string BME       = XmlDeviceNode.Attributes["BME"].Value;

                // Maps the old Base value to BaseType while the old value itself is kept under the
                // name WheelType; for example Base "13" becomes BaseType "2" with WheelType "13".
                if (WheelType == "10") BaseType = "1";
                else if (WheelType == "11") BaseType = "3";
                else if (WheelType == "12") BaseType = "5";
                else if (WheelType == "13") BaseType = "2";
                else if (WheelType == "14") BaseType = "6";
                else if (WheelType == "15") BaseType = "8";
                else if (WheelType == "16") BaseType = "7";
                else if (WheelType == "17") BaseType = "10";

                //Remove all attributes and append the new ones in their place.
                XmlDeviceNode.Attributes.RemoveAll();

                // Attributes are re-added in this fixed order, with Rim renamed to SWType and
                // Pedal to PedalType.
                Atb = XmlProfile.CreateAttribute("BaseType");
                Atb.Value = BaseType;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("WheelType");
                Atb.Value = WheelType;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("SWType");
                Atb.Value = SWType;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("PedalType");
                Atb.Value = PedalType;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("BME");
                Atb.Value = BME;
                XmlDeviceNode.Attributes.Append(Atb);

                //Modify tuning menu node (FFS rename/ move to just under tuning menu node)
                XmlNode XmlTuningMenuNode = XmlSettingsNode.SelectSingleNode("TuningMenu");

                // A profile without TuningMenu skips this block. One that has TuningMenu but no
                // LIN child gets null here, and the InnerText access throws, failing the step.
                if (XmlTuningMenuNode != null)
                {
                    XmlNode XmlLINNode = XmlTuningMenuNode.SelectSingleNode("LIN");
                    string LIN = XmlLINNode.InnerText;

                    XmlTuningMenuNode.RemoveChild(XmlLINNode);

                    XmlElement XmlElem = XmlProfile.CreateElement("FFS");
                    XmlElem.InnerText = LIN;
                    // FFS is appended after the remaining TuningMenu children rather than at the
                    // position LIN held.
                    XmlTuningMenuNode.AppendChild(XmlElem);
                }

                //Add two new node element under settings
                XmlElement RevLedRaw = XmlProfile.CreateElement("RevLedRaw");

                // The defaults are nine slider thresholds rising by 200 from 6500 to 8100, a flash
                // value of 8200, a range of 1000 to 20000 and an interval of 200.
                XmlElement XmlInnerElem1 = XmlProfile.CreateElement("RpmSliderRaw1");
                XmlElement XmlInnerElem2 = XmlProfile.CreateElement("RpmSliderRaw2");
                XmlElement XmlInnerElem3 = XmlProfile.CreateElement("RpmSliderRaw3");
                XmlElement XmlInnerElem4 = XmlProfile.CreateElement("RpmSliderRaw4");
                XmlElement XmlInnerElem5 = XmlProfile.CreateElement("RpmSliderRaw5");
                XmlElement XmlInnerElem6 = XmlProfile.CreateElement("RpmSliderRaw6");
                XmlElement XmlInnerElem7 = XmlProfile.CreateElement("RpmSliderRaw7");
                XmlElement XmlInnerElem8 = XmlProfile.CreateElement("RpmSliderRaw8");
                XmlElement XmlInnerElem9 = XmlProfile.CreateElement("RpmSliderRaw9");
                XmlElement XmlInnerElem10 = XmlProfile.CreateElement("RpmSliderRawFlash");
                XmlElement XmlInnerElem11 = XmlProfile.CreateElement("RpmSliderRawRpmMin");
                XmlElement XmlInnerElem12 = XmlProfile.CreateElement("RpmSliderRawRpmMax");
                XmlElement XmlInnerElem13 = XmlProfile.CreateElement("RpmSliderRawFlashIntervall");

                XmlInnerElem1.InnerText = "6500";
                XmlInnerElem2.InnerText = "6700";
                XmlInnerElem3.InnerText = "6900";
                XmlInnerElem4.InnerText = "7100";
                XmlInnerElem5.InnerText = "7300";
                XmlInnerElem6.InnerText = "7500";
                XmlInnerElem7.InnerText = "7700";
                XmlInnerElem8.InnerText = "7900";
                XmlInnerElem9.InnerText = "8100";
                XmlInnerElem10.InnerText = "8200";
                XmlInnerElem11.InnerText = "1000"; /* min */
                XmlInnerElem12.InnerText = "20000"; /* max */
                XmlInnerElem13.InnerText = "200";

                XmlElement XmlInnerElem14 = XmlProfile.CreateElement("Rpm");
                XmlInnerElem14.InnerText = "18321838899";
                XmlAttribute XmlRpmDisabledAttribute = XmlProfile.CreateAttribute("Disabled");
                XmlRpmDisabledAttribute.Value = "False";
                XmlInnerElem14.Attributes.Append(XmlRpmDisabledAttribute);

                RevLedRaw.AppendChild(XmlInnerElem1);
                RevLedRaw.AppendChild(XmlInnerElem2);
                RevLedRaw.AppendChild(XmlInnerElem3);
                RevLedRaw.AppendChild(XmlInnerElem4);
                RevLedRaw.AppendChild(XmlInnerElem5);
                RevLedRaw.AppendChild(XmlInnerElem6);
                RevLedRaw.AppendChild(XmlInnerElem7);
                RevLedRaw.AppendChild(XmlInnerElem8);
                RevLedRaw.AppendChild(XmlInnerElem9);
                RevLedRaw.AppendChild(XmlInnerElem10);
                RevLedRaw.AppendChild(XmlInnerElem11);
                RevLedRaw.AppendChild(XmlInnerElem12);
                RevLedRaw.AppendChild(XmlInnerElem13);
                RevLedRaw.AppendChild(XmlInnerElem14);

                // A second full set of elements is created because an XmlNode can have only one
                // parent. Appending the RevLedRaw children again would move them out of RevLedRaw
                // rather than copy them.
                XmlElement RevLedRawBase = XmlProfile.CreateElement("RevLedRawBase");

                XmlInnerElem1  = XmlProfile.CreateElement("RpmSliderRaw1");
                XmlInnerElem2  = XmlProfile.CreateElement("RpmSliderRaw2");
                XmlInnerElem3  = XmlProfile.CreateElement("RpmSliderRaw3");
                XmlInnerElem4  = XmlProfile.CreateElement("RpmSliderRaw4");
                XmlInnerElem5  = XmlProfile.CreateElement("RpmSliderRaw5");
                XmlInnerElem6  = XmlProfile.CreateElement("RpmSliderRaw6");
                XmlInnerElem7  = XmlProfile.CreateElement("RpmSliderRaw7");
                XmlInnerElem8  = XmlProfile.CreateElement("RpmSliderRaw8");
                XmlInnerElem9  = XmlProfile.CreateElement("RpmSliderRaw9");
                XmlInnerElem10 = XmlProfile.CreateElement("RpmSliderRawFlash");
                XmlInnerElem11 = XmlProfile.CreateElement("RpmSliderRawRpmMin");
                XmlInnerElem12 = XmlProfile.CreateElement("RpmSliderRawRpmMax");
                XmlInnerElem13 = XmlProfile.CreateElement("RpmSliderRawFlashIntervall");

                XmlInnerElem1.InnerText = "6500";
                XmlInnerElem2.InnerText = "6700";
                XmlInnerElem3.InnerText = "6900";
                XmlInnerElem4.InnerText = "7100";
                XmlInnerElem5.InnerText = "7300";
                XmlInnerElem6.InnerText = "7500";
                XmlInnerElem7.InnerText = "7700";
                XmlInnerElem8.InnerText = "7900";
                XmlInnerElem9.InnerText = "8100";
                XmlInnerElem10.InnerText = "8200";
                XmlInnerElem11.InnerText = "1000"; /* min */
                XmlInnerElem12.InnerText = "20000"; /* max */
                XmlInnerElem13.InnerText = "200";

                XmlInnerElem14 = XmlProfile.CreateElement("Rpm");
                XmlInnerElem14.InnerText = "18321838899";
                XmlRpmDisabledAttribute = XmlProfile.CreateAttribute("Disabled");
                XmlRpmDisabledAttribute.Value = "False";
                XmlInnerElem14.Attributes.Append(XmlRpmDisabledAttribute);

                RevLedRawBase.AppendChild(XmlInnerElem1);
                RevLedRawBase.AppendChild(XmlInnerElem2);
                RevLedRawBase.AppendChild(XmlInnerElem3);
                RevLedRawBase.AppendChild(XmlInnerElem4);
                RevLedRawBase.AppendChild(XmlInnerElem5);
                RevLedRawBase.AppendChild(XmlInnerElem6);
                RevLedRawBase.AppendChild(XmlInnerElem7);
                RevLedRawBase.AppendChild(XmlInnerElem8);
                RevLedRawBase.AppendChild(XmlInnerElem9);
                RevLedRawBase.AppendChild(XmlInnerElem10);
                RevLedRawBase.AppendChild(XmlInnerElem11);
                RevLedRawBase.AppendChild(XmlInnerElem12);
                RevLedRawBase.AppendChild(XmlInnerElem13);
                RevLedRawBase.AppendChild(XmlInnerElem14);

                //Add new Node to XmlSettingsNode
                XmlSettingsNode.AppendChild(RevLedRaw);
                // Both sections go after all existing Settings children, RevLedRaw first.
                XmlSettingsNode.AppendChild(RevLedRawBase);      

                //Save XML file
                XmlProfile.Save(File);
            }
            catch (System.Exception)
            {
                // Any exception is reported as "0", whether it comes from a missing file,
                // malformed XML, a missing Settings root, node or attribute, or the save itself.
                return "0";
            }

            return "1.2";
        }

        /// <summary>
        /// Converts a 1.1 profile to 1.2 with the same Settings and Device rewrite and LIN-to-FFS
        /// move as the 1.0 step. It also resets a flash interval of 99 to 0 in up to four rev-LED
        /// sections, but it adds no sections.
        /// </summary>
        private static string UpdateFrom1_1To1_2(string File)
        {
            try
            {
                //Load document
                XmlDocument XmlProfile = new XmlDocument();
                XmlProfile.Load(File);

                //Update version attribute
                XmlNode XmlSettingsNode = XmlProfile.SelectSingleNode("Settings");

                //Remove all attribut and append new attribute with version.
                XmlSettingsNode.Attributes.RemoveAll();

                XmlAttribute Atb = XmlProfile.CreateAttribute("Version");
                Atb.Value = "1.2";
                XmlSettingsNode.Attributes.Append(Atb);

                //Modify device node attributes
                XmlNode XmlDeviceNode = XmlSettingsNode.SelectSingleNode("Device");

                string BaseType = "0";

                string WheelType = XmlDeviceNode.Attributes["Base"].Value;
                string SWType = XmlDeviceNode.Attributes["Rim"].Value;
                string PedalType = XmlDeviceNode.Attributes["Pedal"].Value;
                string BME = XmlDeviceNode.Attributes["BME"].Value;

                if (WheelType == "10") BaseType = "1";
                else if (WheelType == "11") BaseType = "3";
                else if (WheelType == "12") BaseType = "5";
                else if (WheelType == "13") BaseType = "2";
                else if (WheelType == "14") BaseType = "6";
                else if (WheelType == "15") BaseType = "8";
                else if (WheelType == "16") BaseType = "7";
                else if (WheelType == "17") BaseType = "10";

                // Same rename as the 1.0 step; the four values above were captured first, so
                // clearing the attributes here loses nothing that is re-added below.
                XmlDeviceNode.Attributes.RemoveAll();

                Atb = XmlProfile.CreateAttribute("BaseType");
                Atb.Value = BaseType;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("WheelType");
                Atb.Value = WheelType;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("SWType");
                Atb.Value = SWType;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("PedalType");
                Atb.Value = PedalType;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("BME");
                Atb.Value = BME;
                XmlDeviceNode.Attributes.Append(Atb);

                //Set value if RevLed
                XmlNode XmlRevLedNode = XmlSettingsNode.SelectSingleNode("RevLed");

                // Each of the four sections is optional, but a section that is present must hold
                // its interval element or the null InnerText access throws and the step returns
                // "0". Only the exact text "99" is changed.
                if (XmlRevLedNode != null)
                {
                    // RevLed and RevLedBase name this element RpmSliderFlashIntervall, while the
                    // two Raw sections use RpmSliderRawFlashIntervall.
                    XmlNode XmlItemNode = XmlRevLedNode.SelectSingleNode("RpmSliderFlashIntervall");

                    if (XmlItemNode.InnerText == "99") XmlItemNode.InnerText = "0";
                }

                //Set value if RevLedRaw
                XmlNode XmlRevLedRawNode = XmlSettingsNode.SelectSingleNode("RevLedRaw");

                if (XmlRevLedRawNode != null)
                {
                    XmlNode XmlItemNode = XmlRevLedRawNode.SelectSingleNode("RpmSliderRawFlashIntervall");

                    if (XmlItemNode.InnerText == "99") XmlItemNode.InnerText = "0";
                }

                //Set value if RevLedBase
                XmlNode XmlRevLedBaseNode = XmlSettingsNode.SelectSingleNode("RevLedBase");

                if (XmlRevLedBaseNode != null)
                {
                    XmlNode XmlItemNode = XmlRevLedBaseNode.SelectSingleNode("RpmSliderFlashIntervall");

                    if (XmlItemNode.InnerText == "99") XmlItemNode.InnerText = "0";
                }
                //Set value if RevLedRawBase
                XmlNode XmlRevLedRawBaseNode = XmlSettingsNode.SelectSingleNode("RevLedRawBase");

                if (XmlRevLedRawBaseNode != null)
                {
                    XmlNode XmlItemNode = XmlRevLedRawBaseNode.SelectSingleNode("RpmSliderRawFlashIntervall");

                    if (XmlItemNode.InnerText == "99") XmlItemNode.InnerText = "0";
                }

                //Modify tuning menu node (FFS rename/ move to just under tuning menu node)
                XmlNode XmlTuningMenuNode = XmlSettingsNode.SelectSingleNode("TuningMenu");

                if (XmlTuningMenuNode != null)
                {
                    // As in the 1.0 step, a TuningMenu without a LIN child throws here.
                    XmlNode XmlLINNode = XmlTuningMenuNode.SelectSingleNode("LIN");
                    string LIN = XmlLINNode.InnerText;

                    XmlTuningMenuNode.RemoveChild(XmlLINNode);

                    XmlElement XmlElem = XmlProfile.CreateElement("FFS");
                    XmlElem.InnerText = LIN;
                    XmlTuningMenuNode.AppendChild(XmlElem);
                }

                //Save XML file
                XmlProfile.Save(File);
            }
            catch (System.Exception)
            {
                // Update turns this "0" into -1, and the file is unchanged because Save runs last.
                return "0";
            }

            return "1.2";
        }

        /// <summary>
        /// Converts 1.2 to 1.3 by changing only the Version attribute and the Device attributes,
        /// adding APM set to "False".
        /// </summary>
        private static string UpdateFrom1_2To1_3(string File)
        {
            try
            {
                //Load document
                XmlDocument XmlProfile = new XmlDocument();
                // Settings and Device are looked up as in the other steps, so a file missing
                // either fails with "0".
                XmlProfile.Load(File);

                //Update version attribute
                XmlNode XmlSettingsNode = XmlProfile.SelectSingleNode("Settings");
               
                //Remove all attribut and append new attribute with version.
                XmlSettingsNode.Attributes.RemoveAll();

                XmlAttribute Atb = XmlProfile.CreateAttribute("Version");
                Atb.Value = "1.3";
                XmlSettingsNode.Attributes.Append(Atb);

                //Modify device node attributes
                XmlNode XmlDeviceNode = XmlSettingsNode.SelectSingleNode("Device");

                // Appending an attribute whose name is already in the collection replaces the old
                // one and puts the new one at the end. These five appends therefore keep each
                // value but move BaseType, WheelType, SWType, PedalType and BME, in that order,
                // after any other Device attributes. The right-hand side reads the old value
                // before Append removes it, and a Device missing any of the five throws here.
                Atb = XmlProfile.CreateAttribute("BaseType");
                Atb.Value = XmlDeviceNode.Attributes["BaseType"].Value;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("WheelType");
                Atb.Value = XmlDeviceNode.Attributes["WheelType"].Value;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("SWType");
                Atb.Value = XmlDeviceNode.Attributes["SWType"].Value;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("PedalType");
                Atb.Value = XmlDeviceNode.Attributes["PedalType"].Value;
                XmlDeviceNode.Attributes.Append(Atb);

                Atb = XmlProfile.CreateAttribute("BME");
                Atb.Value = XmlDeviceNode.Attributes["BME"].Value;
                XmlDeviceNode.Attributes.Append(Atb);

                // APM is always set to "False", replacing any APM attribute already present.
                Atb = XmlProfile.CreateAttribute("APM");
                Atb.Value = "False";
                XmlDeviceNode.Attributes.Append(Atb);

                //Save XML file
                XmlProfile.Save(File);
            }
            catch (System.Exception)
            {
                return "0";
            }

            // Update compares this against CurrentVersionUsed: "1.3" ends the chain with 0, while
            // a newer in-use version such as "1.4" finds no further step and yields -1.
            return "1.3";
        }
    }
}

/*
 * Builds single-line XML strings from domain objects and turns reader XML back into lists. Every
 * writer ends in Text. The FilterPairs and Dispensers fragments are shared by several payloads,
 * and only the filter-pair writer takes flags that change which values it writes. On the way out,
 * scaling factors are divided by Correction and times use one fixed invariant pattern. On the way
 * in, filter and dispenser parsing is handed to InstrumentCmdParser, and report parsing flattens
 * the children of an element into name/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.AscentBase.Instrument;

namespace Brimerel.MIP.Reader.AscentBase.Domain
{
    /// <summary>
    /// Writes the XML payloads of the configuration, dispenser and method commands and reads the configuration and
    /// report payloads back. InstrumentCmdParser reads what is written here, so the element names follow it.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// A 24-hour clock with seconds and no fraction or zone. It is written with the invariant
        /// culture, so the separators never follow the host's locale.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

        // Scaling factors are stored multiplied by 1,000,000 and written as the reader shows them.
        private const decimal Correction = 1000000;

        public static string ConvertToXml(Session session, bool leavePlateIn)
        {
            // XElement writes the bool through XmlConvert as lowercase "true" or "false".
            return Text(new XElement("Method",
                new XElement("Name", session.Name),
                new XElement("LeavePlateIn", leavePlateIn)));
        }

        /// <summary>
        /// Filter pairs as NonVolatileSettings. delete writes both wavelengths as 0; scalingFactors leaves the
        /// wavelengths out. The fourth flag has no effect.
        /// </summary>
        public static string ConvertToXml(IEnumerable<FilterPair> filterPairs, bool skipValidation, bool delete, bool reserved, bool scalingFactors)
        {
            // SkipFilterPairValidation is written ahead of the FilterPairs element.
            return Text(new XElement("NonVolatileSettings",
                new XElement("SkipFilterPairValidation", skipValidation),
                FilterPairsToXml(filterPairs, delete, scalingFactors)));
        }

        public static string ConvertToXmlNonVolatileSettings(IEnumerable<FilterPair> filterPairs, IEnumerable<uint> dispensers)
        {
            // Both flags are false here, so every filter pair is written with its real
            // wavelengths.
            return Text(new XElement("NonVolatileSettings",
                FilterPairsToXml(filterPairs, false, false),
                DispensersToXml(dispensers)));
        }

        public static string ConvertToXmlSelectDispensers(IEnumerable<uint> dispensers)
        {
            // The Dispensers element stands alone, without a NonVolatileSettings wrapper.
            return Text(DispensersToXml(dispensers));
        }

        /// <summary>
        /// The time is written as given, with no conversion of its Kind, so equal clock readings
        /// give equal text.
        /// </summary>
        public static string DateTimeSettingsToXml(DateTime time)
        {
            return Text(new XElement("NonVolatileSettings",
                new XElement("DateTimeSettings",
                    new XElement("CurrentDateTime", time.ToString(TimeFormat, CultureInfo.InvariantCulture)))));
        }

        public static void ConvertFromXml(XElement xml, out List<FilterPair> filterPairs, out List<DispenserParameters> dispensers)
        {
            // The two discarded outputs of GetFilters are not used here.
            InstrumentCmdParser.GetFilters(xml, out filterPairs, out _, out _);
            dispensers = InstrumentCmdParser.GetDispensersFromXml(xml).ToList();
        }

        public static void ConvertFromXml(XElement xml, out List<ReportData> reports)
        {
            // Each direct child becomes one entry, named by its local name (the namespace is
            // dropped). Its value is the concatenated text of all its descendants, so nested
            // elements are flattened, attributes are ignored and an empty child gives an empty
            // string.
            reports = xml.Elements().Select(x => new ReportData { Name = x.Name.LocalName, Value = x.Value }).ToList();
        }

        private static XElement FilterPairsToXml(IEnumerable<FilterPair> filterPairs, bool delete, bool scalingFactors)
        {
            // XElement skips null content, which is how scalingFactors leaves the wavelengths out.
            // A stored factor of 950000 is written as 0.95. An empty sequence gives an empty
            // FilterPairs element.
            return new XElement("FilterPairs", filterPairs.Select(pair => new XElement("FilterPair",
                new XElement("exPosition", pair.ExcitationPosition),
                new XElement("emPosition", pair.EmissionPosition),
                scalingFactors ? null : new XElement("exWavelength", delete ? 0 : pair.ExcitationWavelength),
                scalingFactors ? null : new XElement("emWavelength", delete ? 0 : pair.EmissionWavelength),
                new XElement("scalingFactorNormal", pair.ScalingFactorNormal / Correction),
                new XElement("scalingFactorSmall", pair.ScalingFactorSmall / Correction),
                new XElement("installationDate", pair.InstallationDate.ToString(TimeFormat, CultureInfo.InvariantCulture)))));
        }

        private static XElement DispensersToXml(IEnumerable<uint> dispensers)
        {
            // Each number is wrapped twice, as Dispenser holding dispenser. Order and duplicates
            // are kept as given.
            return new XElement("Dispensers", dispensers.Select(d => new XElement("Dispenser", new XElement("dispenser", d))));
        }

        private static string Text(XElement xml)
        {
            // DisableFormatting gives one line with no indentation, and XElement.ToString writes
            // no XML declaration.
            return xml.ToString(SaveOptions.DisableFormatting);
        }
    }
}

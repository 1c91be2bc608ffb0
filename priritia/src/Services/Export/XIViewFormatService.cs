using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using X2Sdk.Models;
using priritia.Services.Interfaces;

namespace priritia.Services.Export
{
    /// Service for exporting data using selvoDor View table layout format
    /// Uses proper column ordering from ExportConstants.XIViewColumnOrders
    public class XIViewFormatService
    {

        /// Export measurement data using selvoDor View table layout format
        /// Uses proper column ordering from ExportConstants.XIViewColumnOrders
        public async Task<bool> ExportWithXiViewFormat(
            Measurement measurement,
            string workbook,
            string sheet,
            string startCell,
            IExcelCommunicator excelCommunicator)
        {
            try
            {
                // Sensor types without a column mapping are not written at all and report false.
                var sensorType = ExportConstants.GetXiViewSensorType(measurement.SensorKey);

                if (!ExportConstants.XIViewColumnOrders.SensorMappings.ContainsKey(sensorType))
                {
                    return false;
                }

                // columnData maps a column index to its value and unit, so later writes to the
                // same index replace earlier ones.
                var columnOrder = ExportConstants.XIViewColumnOrders.SensorMappings[sensorType];
                var columnData = new Dictionary<int, (string Value, string Unit)>();

                // Process each measurement item and place it in the correct column
                foreach (var item in measurement.Items)
                {
                    var key = item.Key;

                    // Handle specific key mappings for survey type
                    if (key == "DoseRate" && sensorType == "Survey")
                    {
                        // Check unit to determine if it's DoseRatePeak
                        var unit = item.UnscaledValue?.Unit ?? item.ScaledValue?.Unit ?? "";
                        // A survey dose rate whose unit contains "^" is treated as the peak
                        // reading and goes to the DoseRatePeak column instead.
                        if (unit.Contains("^"))
                        {
                            key = "DoseRatePeak";
                        }
                    }

                    if (columnOrder.TryGetValue(key, out int column))
                    {
                        // As in the row layout, the unscaled value is used whenever it is present,
                        // even without a number.
                        var measuredValue = item.UnscaledValue?.HasValue == true ? item.UnscaledValue : item.ScaledValue;

                        if (measuredValue?.HasValue == true && measuredValue.Value != null)
                        {
                            double value = (double)measuredValue.Value;
                            string unit = measuredValue.Unit ?? "";

                            // Convert DoseLengthProduct for CT from Gycm to Gycm2 (Excel format)
                            if (sensorType == "Ct" && key == "DoseLengthProduct")
                            {
                                // CT dose-length product is divided by 1000 and labelled "Gycm",
                                // so a reading of 2500 is written as 2.5 Gycm.
                                value = value / 1000.0; // Windows exports Gycm2 as Gycm
                                unit = "Gycm"; // Windows format for DLP
                            }

                            var formattedValue = FormatMeasurementValue(value, measuredValue.Digits is uint digits ? (int)digits : null);
                            // A later item mapped to the same column overwrites this cell.
                            columnData[column] = (formattedValue, unit);
                        }
                        else if (!string.IsNullOrEmpty(item.Error?.Name))
                        {
                            // Handle error cases - write error text as value
                            var unit = measuredValue?.Unit ?? "";
                            // Convert DoseLengthProduct for CT from Gycm to Gycm2 
                            if (sensorType == "Ct" && key == "DoseLengthProduct")
                            {
                                // The CT dose-length product unit label is forced here too, so
                                // error cells match value cells in the same column.
                                unit = "Gycm"; // Windows format for DLP
                            }
                            columnData[column] = (item.Error.Name, unit);
                        }
                        else
                        {
                            // Also write empty values to preserve unit formatting in Excel
                            var unit = measuredValue?.Unit ?? "";
                            // Convert DoseLengthProduct for CT from Gycm to Gycm2 
                            if (sensorType == "Ct" && key == "DoseLengthProduct")
                            {
                                unit = "Gycm"; // Windows format for DLP
                            }
                            // A cell with neither value nor unit is left out, so whatever the
                            // sheet already holds there stays.
                            if (!string.IsNullOrEmpty(unit))
                            {
                                columnData[column] = ("", unit);
                            }
                        }
                    }
                    else
                    {
                        // Use fallback position for unknown items
                        var fallbackPosition = ExportConstants.GetFallbackColumnPosition(key);

                        // A fallback position of -1 means the item has no column and is dropped.
                        if (fallbackPosition != -1)
                        {
                            var measuredValue = item.UnscaledValue?.HasValue == true ? item.UnscaledValue : item.ScaledValue;

                            if (measuredValue?.HasValue == true && measuredValue.Value != null)
                            {
                                double value = (double)measuredValue.Value;
                                string unit = measuredValue.Unit ?? "";

                                // Convert DoseLengthProduct for CT from Gycm to Gycm2 (Excel format)
                                if (sensorType == "Ct" && key == "DoseLengthProduct")
                                {
                                    value = value / 1000.0; // Windows exports Gycm2 as Gycm
                                    unit = "Gycm"; // Windows format for DLP
                                }

                                var formattedValue = FormatMeasurementValue(value, measuredValue.Digits is uint digits ? (int)digits : null);
                                columnData[fallbackPosition] = (formattedValue, unit);
                            }
                            else
                            {
                                // Also write empty values to preserve unit formatting in Excel
                                var unit = measuredValue?.Unit ?? "";
                                // Convert DoseLengthProduct for CT from Gycm to Gycm2 
                                if (sensorType == "Ct" && key == "DoseLengthProduct")
                                {
                                    // Empty CT dose-length product cells get the same unit label
                                    // as filled ones.
                                    unit = "Gycm"; // Windows format for DLP
                                }
                                if (!string.IsNullOrEmpty(unit))
                                {
                                    columnData[fallbackPosition] = ("", unit);
                                }
                            }
                        }
                    }

                    // Special handling for MAS tube current (in mA to match Windows)
                    if (sensorType == "Mas" && key == "TubeCurrent")
                    {
                        var measuredValue = item.UnscaledValue?.HasValue == true ? item.UnscaledValue : item.ScaledValue;
                        if (measuredValue?.HasValue == true)
                        {
                            var rawValue = measuredValue.Value;
                            if (rawValue != null)
                            {
                                double value = (double)rawValue;
                                var tubeFormattedValue = FormatMeasurementValue(value, measuredValue.Digits is uint digits ? (int)digits : null);
                                // Tube current for Mas is always copied to column 22, in addition
                                // to any mapped column, and overwrites whatever that column held.
                                columnData[22] = (tubeFormattedValue, measuredValue.Unit ?? ""); // Column 22 for Tube current
                            }
                        }
                    }
                }

                // Handle CT Metadata fields (Temperature/Pressure) according to Windows format
                if (sensorType == "Ct")
                {
                    // CT temperature and pressure are added after the items, so they replace any
                    // item value placed in those same columns.
                    AddCtMetadataFields(measurement, columnOrder, columnData);
                }

                // Add metadata fields (common X2 fields)
                if (columnOrder.TryGetValue("Metadata", out int metadataColumn))
                {
                    // Metadata fills consecutive columns starting at the mapped index and
                    // overwrites any earlier cells in that range.
                    AddMetadataToColumnData(measurement, metadataColumn, columnData);
                }

                // Only the columns present in columnData are written, and their order comes from
                // the mapping rather than from the item order.
                await excelCommunicator.WriteDataToSpecificColumns(workbook, sheet, startCell, columnData);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// Formats measurement value using ldigits property from Device exactly (shared helper)
        private string FormatMeasurementValue(double value, int? digits)
        {
            try
            {
                // If the shared helper throws, the value falls back to the invariant-culture
                // general format, for example 0.0123 with 2 digits gives "0.012".
                return priritia.Core.Utilities.NumberFormatHelper.FormatValue(value, digits);
            }
            catch (Exception ex)
            {
                // Fallback to simple formatting
                return digits.HasValue ? value.ToString($"G{digits.Value}", System.Globalization.CultureInfo.InvariantCulture) : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// Add CT Metadata fields (Temperature/Pressure) according to Windows format
        private void AddCtMetadataFields(Measurement measurement, Dictionary<string, int> columnOrder, Dictionary<int, (string Value, string Unit)> columnData)
        {
            try
            {
                if (measurement.Metadata == null) return;

                // Look for Ct Metadata fields (case-insensitive)
                Metadata ctMetadata = null;
                foreach (var metadata in measurement.Metadata)
                {
                    // The match ignores case, so the second test repeats the first and any key
                    // containing "ct" in any case counts, for example "Effect".
                    if (metadata.Key?.Contains("Ct", StringComparison.OrdinalIgnoreCase) == true ||
                        metadata.Key?.Contains("CT", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        ctMetadata = metadata;
                        break;
                    }
                }

                // Only the first matching metadata entry is read for temperature and pressure.
                if (ctMetadata == null) return;

                // Process Temperature (C)
                var tempNamedString = ctMetadata["Temperature"];
                if (tempNamedString != null && columnOrder.TryGetValue("Temperature", out int tempColumn))
                {
                    // Text that cannot be parsed gives an empty value and leaves the column
                    // untouched.
                    var (tempValue, tempUnit) = ParseMetadataValue(tempNamedString.Text);
                    if (!string.IsNullOrEmpty(tempValue))
                    {
                        columnData[tempColumn] = (tempValue, tempUnit);
                    }
                }

                // Process Pressure (hPa)
                var pressureNamedString = ctMetadata["Pressure"];
                if (pressureNamedString != null && columnOrder.TryGetValue("Pressure", out int pressureColumn))
                {
                    var (pressureValue, pressureUnit) = ParseMetadataValue(pressureNamedString.Text);
                    if (!string.IsNullOrEmpty(pressureValue))
                    {
                        columnData[pressureColumn] = (pressureValue, pressureUnit);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// Parse metadata value like "19 C" to extract numeric value and unit
        private (string Value, string Unit) ParseMetadataValue(string metadataText)
        {
            if (string.IsNullOrEmpty(metadataText))
                return ("", "");

            try
            {
                // Parse format like "19 C" or "997,3 hPa"
                var parts = metadataText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // At least a number and a unit separated by spaces are required, so "19C" yields
                // nothing and "19 C" gives value 19 and unit "C".
                if (parts.Length >= 2)
                {
                    // Handle comma as decimal separator (like "997,3")
                    var valueString = parts[0].Replace(',', '.');
                    if (decimal.TryParse(valueString, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal numericValue))
                    {
                        // Precision is left to the helper because metadata carries no digit count.
                        var formattedValue = FormatMeasurementValue((double)numericValue, null);
                        var unit = parts[1];
                        return (formattedValue, unit);
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Any parse failure yields an empty value and unit, which callers take as "do not
            // write".
            return ("", "");
        }

        /// Add metadata to column data dictionary for XI View format
        private void AddMetadataToColumnData(Measurement measurement, int startColumn, Dictionary<int, (string Value, string Unit)> columnData)
        {
            int offset = 0;

            // Index - use measurement's SessionIndex (X2 counts from 1, but we need to add 1 since we subtract it in SensorsViewModel)
            int sortIndex = measurement.HasBaseUnitContext ? (int)measurement.BaseUnitContext.SessionIndex : 0;
            // One is added to the session index, or to 0 when there is no base-unit context, so
            // the index cell starts at 1.
            var systemIndex = (sortIndex + 1).ToString(); // Add 1 because we subtract: (index + 1) - 1 = index
            // The fixed cells follow each other in this order: index, serial, date, time, then one
            // cell per setting.
            columnData[startColumn + offset++] = (systemIndex, "");

            // Sensor SN / Sticker SN
            var sensorSN = GetFormattedSerialNumber(measurement);
            columnData[startColumn + offset++] = (sensorSN, "");

            // Date
            var dateStr = measurement.DateTime.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            columnData[startColumn + offset++] = (dateStr, "");

            // Time
            var timeStr = measurement.DateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            columnData[startColumn + offset++] = (timeStr, "");

            // Settings
            var settings = GetMeasurementSettings(measurement);
            foreach (var setting in settings)
            {
                // The number of settings decides how many columns past the start are filled.
                columnData[startColumn + offset++] = (setting, "");
            }
        }

        /// Get formatted serial number for X2 Excel export
        /// Requirements: Unit serial as second to first value ("SensorSN / StickerSN") 
        private string GetFormattedSerialNumber(Measurement measurement)
        {
            try
            {
                // First try metadata approach (primary device info source)
                string sensorSN = string.Empty;
                if (measurement.Metadata != null)
                {
                    // Look for sensor serial number with # pattern first
                    foreach (var metadata in measurement.Metadata)
                    {
                        if (metadata.Name.Contains("Base Unit") && metadata.Text.Contains("#"))
                        {
                            sensorSN = ExtractSerialFromText(metadata.Text);
                            break;
                        }
                        // Also check for explicit Serial number pattern
                        else if (metadata.Name == "Serial number" && string.IsNullOrEmpty(sensorSN))
                        {
                            sensorSN = metadata.Text;
                        }
                    }
                }



                // Look for sensor/probe serial number (usually second in the pair)
                List<string> allSerialNumbers = new List<string>();

                if (measurement.Metadata != null)
                {
                    foreach (var metadata in measurement.Metadata)
                    {
                        // Check for sensor pattern with # - sensor unit serial often shown as "Sensor (SN123)"
                        if (metadata.Name.Contains("Sensor") && metadata.Text.Contains("#"))
                        {
                            string foundSerial = ExtractSerialFromText(metadata.Text);
                            if (!string.IsNullOrEmpty(foundSerial) && foundSerial != sensorSN)
                            {
                                allSerialNumbers.Add(foundSerial);
                            }
                        }
                        // Also check for general Serial number pattern
                        else if (metadata.Name == "Serial number")
                        {
                            string foundSerial = metadata.Text;
                            if (!string.IsNullOrEmpty(foundSerial) && foundSerial != sensorSN)
                            {
                                allSerialNumbers.Add(foundSerial);
                            }
                        }
                    }
                }

                // Use first non-base unit serial as sensor serial
                string sensorSerial;
                if (allSerialNumbers.Count == 0)
                {
                    // If no sensor serial found, use base unit as both
                    sensorSerial = sensorSN;
                }
                else
                {
                    sensorSerial = allSerialNumbers.First();
                }

                // Format as "SensorSN / StickerSN" for X2 Excel compatibility. The separator is
                // always written, so missing serials give " / " and an exception gives an empty
                // cell.
                return $"{sensorSN} / {sensorSerial}";
            }
            catch (Exception ex)
            {
                return ""; // Safe fallback to empty string
            }
        }

        /// Helper to extract serial number from metadata text
        private string ExtractSerialFromText(string text)
        {
            try
            {
                // Pattern: "SR3128- 3003 (3003-000-especial-250520#SR3128)"
                // Extract part after #
                if (text.Contains("#"))
                {
                    // Only the text between the first and second "#" is kept, as in the row
                    // layout.
                    string[] parts = text.Split("#".ToCharArray());
                    if (parts.Length > 1)
                    {
                        return parts[1].Trim().TrimEnd(')'); // The part after #, without the closing )
                    }
                }

                return text; // Return full string if no # found
            }
            catch
            {
                return text; // Safe fallback
            }
        }



        /// Extract measurement settings as name:value pairs
        private List<string> GetMeasurementSettings(Measurement measurement)
        {
            var settings = new List<string>();

            try
            {
                foreach (var setting in measurement.Settings)
                {
                    // Each setting becomes one "Name:Text" cell, and if enumeration throws, the
                    // entries collected so far are kept.
                    settings.Add($"{setting.Name}:{setting.Text}");
                }
            }
            catch (Exception ex)
            {
            }

            return settings;
        }
    }
}

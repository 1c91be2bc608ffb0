using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using X2Sdk.Devices;
using X2Sdk.Models;
using priritia.Services.Interfaces;

namespace priritia.Services.Export
{
    /// Service for exporting data using X2 App table layout format
    public class X2FormatService
    {
        /// Export measurement data using X2 App table layout format
        /// Layout: Measurement Id | Sensor Type | Date | Time | Value | Unit | Sensor SN | Settings
        public async Task<bool> ExportWithX2Format(
            Measurement measurement,
            string workbook,
            string sheet,
            string cell,
            IExcelCommunicator excelCommunicator,
            MacBaseUnit? measurementSource = null)
        {
            // Any failure while building or writing the row is reported only as false, so the
            // caller cannot tell a conversion error from a spreadsheet write error.
            try
            {
                // Use shared method to create X2 data
                var data = await CreateWindowsCompatibleDataAsync(measurement, measurementSource);

                // Write data directly to the specific cell location using exact dimensions
                await excelCommunicator.WriteDataToSpecificLocation(workbook, sheet, cell, data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// Creates data in exact Windows X2 Excel format
        public async Task<List<List<string>>> CreateWindowsCompatibleDataAsync(Measurement measurement, MacBaseUnit? measurementSource = null)
        {
            // The result always holds exactly one row: either the full data row or, when building
            // it throws, a short error row of id, "ERROR", timestamp and message.
            var rows = new List<List<string>>();

            try
            {
                // Create data row following X2 Excel table structure:
                // [Id, Sensor, Date, Time, Value1, Unit1, Value2, Unit2, ..., Sensor SN, Settings...]
                var dataRow = new List<string>();

                // 1. Measurement ID
                dataRow.Add(measurement.Id);

                // 2. Sensor Type - matches Windows X2 terminology
                string sensorType = ExportConstants.X2SensorTypes.GetWindowsSensorType(measurement.SensorName, measurement.SensorKey);
                dataRow.Add(sensorType);

                // 3. Date and Time
                dataRow.Add(measurement.DateTime.ToString("M/d/yyyy", CultureInfo.InvariantCulture));
                dataRow.Add(measurement.DateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));

                // 4. Measurement Items (Value, Unit pairs in device order)
                var orderedItems = measurementSource != null
                    ? await GetDeviceOrderedValuesAsync(measurement, measurementSource)
                    : measurement.Items.ToList();

                foreach (var item in orderedItems)
                {
                    try
                    {
                        // Skip status messages in X2 format
                        if (ExportConstants.X2SensorTypes.IsStatusMessage(item.Name) || ExportConstants.X2SensorTypes.IsStatusMessage(item.Key))
                        {
                            continue;
                        }

                        // The unscaled value wins whenever it is present, even if it carries no
                        // number, in which case the error or empty branch below runs rather than
                        // falling back to the scaled value.
                        var measuredValue = item.UnscaledValue.HasValue ? item.UnscaledValue : item.ScaledValue;

                        if (measuredValue.HasValue && measuredValue.Value.HasValue)
                        {
                            // The raw value is converted to double before formatting, so values
                            // beyond double precision are rounded here.
                            double rawValue = (double)measuredValue.Value.Value;
                            // Digits arrives as uint and is narrowed to int, and null means the
                            // helper picks its own precision.
                            string formatted = FormatMeasurementValue(rawValue, measuredValue.Digits is uint digits ? (int)digits : null);
                            dataRow.Add(formatted);
                            dataRow.Add(measuredValue.Unit ?? "");
                        }
                        else if (!string.IsNullOrEmpty(item.Error?.Name))
                        {
                            // Handle error cases - write error text as value
                            dataRow.Add(item.Error.Name);
                            // An error cell keeps the item's unit, so the value and unit columns
                            // still line up with rows that carry a reading.
                            dataRow.Add(measuredValue?.Unit ?? ""); // Still use proper unit
                        }
                        else
                        {
                            // Empty value when no data available
                            dataRow.Add("");
                            // Every item that is not a status message always adds exactly two
                            // cells, which keeps the later pairs in step with the header pairs.
                            dataRow.Add("");
                        }
                    }
                    catch (Exception)
                    {
                        // A failure on one item writes "ERROR" in its pair and the loop carries
                        // on, so a single bad item does not lose the whole row.
                        dataRow.Add("ERROR");
                        dataRow.Add("");
                    }
                }

                // 5. Format Sensor Serial Number as expected: "SensorSN / StickerSN"
                string formattedSerialNumber = GetFormattedSerialNumber(measurement);
                // The serial cell comes after all value pairs, so its column moves with the number
                // of exported items.
                dataRow.Add(formattedSerialNumber);

                // 6. Measurement Settings
                var settings = GetMeasurementSettings(measurement);
                // Settings are appended one cell each, so the row length varies with the
                // measurement.
                dataRow.AddRange(settings);

                rows.Add(dataRow);
            }
            catch (Exception ex)
            {
                // Add error row to Excel export
                var errorRow = new List<string>();
                errorRow.Add(measurement.Id);
                errorRow.Add("ERROR");
                // The error row puts date and time in one cell, unlike the separate date and time
                // columns of a normal row.
                errorRow.Add(measurement.DateTime.ToString("M/d/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                errorRow.Add(ex.Message);
                rows.Add(errorRow);
            }

            return rows;
        }

        /// Formats measurement value using ldigits property from NumberFormatHelper
        private string FormatMeasurementValue(double value, int? digits)
        {
            // Values are formatted through the shared helper so both export layouts render numbers
            // the same way.
            return priritia.Core.Utilities.NumberFormatHelper.FormatValue(value, digits);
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
                        // A "Base Unit" entry whose text contains "#" takes priority and ends the
                        // search, and a "Serial number" entry is used only if nothing has been
                        // found yet.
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
                            // Serials equal to the base-unit serial are skipped so the second half
                            // of the pair differs from the first when possible.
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
                // With no other serial found, the base serial fills both halves, for example
                // "SR3128 / SR3128".
                if (allSerialNumbers.Count == 0)
                {
                    // If no sensor serial found, use base unit as both
                    sensorSerial = sensorSN;
                }
                else
                {
                    sensorSerial = allSerialNumbers.First();
                }

                // Format as "SensorSN / StickerSN" for X2 Excel compatibility
                return $"{sensorSN} / {sensorSerial}";
            }
            catch (Exception ex)
            {
                // Any exception, for example a null Name or Text on a metadata entry, turns the
                // whole serial cell empty.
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
                    // Only the text between the first and second "#" is kept, so "A#B#C" gives
                    // "B".
                    string[] parts = text.Split('#');
                    if (parts.Length > 1)
                    {
                        return parts[1].Trim().TrimEnd(')'); // The part after #, without the closing )
                    }
                }

                // Text without "#" is returned whole, so a plain serial passes through unchanged.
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
                    // Each setting becomes one "Name:Text" cell, and a null Text yields "Name:".
                    settings.Add($"{setting.Name}:{setting.Text}");
                }
            }
            catch (Exception ex)
            {
            }

            // If reading the settings throws, the entries collected so far are still returned.
            return settings;
        }

        /// Get measurement items in specific device order
        private async Task<List<MeasurementItem>> GetDeviceOrderedValuesAsync(Measurement measurement, MacBaseUnit measurementSource)
        {
            try
            {
                // Get the SensorKey to determine the corresponding deviceName
                string sensorKey = measurement.SensorKey;

                if (string.IsNullOrEmpty(sensorKey))
                {
                    // Without a sensor key the device order cannot be looked up, so the
                    // measurement's own item order is kept.
                    return measurement.Items.ToList();
                }

                // Get the device's configured value order for this specific sensor
                var deviceValueOrder = await measurementSource.GetDeviceValueOrderAsync(sensorKey);

                if (deviceValueOrder == null || deviceValueOrder.Count == 0)
                {
                    return measurement.Items.ToList(); // Fallback to original order
                }

                // Reorder measurement items according to device configuration
                var orderedItems = new List<MeasurementItem>();
                // ToDictionary throws on a duplicate item key, which sends the method to the catch
                // and back to the original order.
                var itemsByKey = measurement.Items.ToDictionary(item => item.Key, item => item);
                var addedKeys = new HashSet<string>();

                foreach (var deviceValueKey in deviceValueOrder)
                {
                    // Try direct match first
                    if (itemsByKey.TryGetValue(deviceValueKey, out var matchingItem))
                    {
                        // A key already taken, directly or through a compound key, is not added again
                        if (addedKeys.Add(matchingItem.Key))
                            orderedItems.Add(matchingItem);
                    }
                    else if (deviceValueKey.Contains('|'))
                    {
                        // Handle compound keys by checking each parsed key in order
                        var keyParts = deviceValueKey.Split('|');
                        foreach (var keyPart in keyParts)
                        {
                            // Extract just the key part (before colon if present)
                            var actualKey = keyPart.Split(':')[0].Trim();
                            // For a compound key such as "A:x|B:y", the first listed key not
                            // already used wins, and the text after a colon is ignored.
                            if (itemsByKey.TryGetValue(actualKey, out var compoundMatchingItem) && !addedKeys.Contains(compoundMatchingItem.Key))
                            {
                                orderedItems.Add(compoundMatchingItem);
                                addedKeys.Add(compoundMatchingItem.Key);
                                break; // Take first match from compound key
                            }
                        }
                    }
                }

                // Add any remaining items that weren't in the device order (safety net)
                foreach (var item in measurement.Items)
                {
                    // Items the device order does not name are appended at the end in their
                    // original order, so no item is dropped.
                    if (!addedKeys.Contains(item.Key))
                    {
                        orderedItems.Add(item);
                    }
                }



                // Each item appears at most once.
                return orderedItems;
            }
            catch (Exception ex)
            {
                // Fallback to original order if anything fails
                return measurement.Items.ToList();
            }
        }
    }
}

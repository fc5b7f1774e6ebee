/*
 * Loads and saves the overlay settings as indented JSON in Overlays.cfg, inside the user config
 * folder from WorkareaConfigManager. Load uses a built-in default layout when the file is missing,
 * unreadable or deserializes to null, writes that default back to disk, and then calls
 * Settings.Init in both cases. GetText hands a line and an image to OverlayLine.GetText. Settings
 * stays null until Load runs or a caller assigns it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using DraneRia.Images;

namespace DraneRia.Layout.Elements
{
    public class OverlayConfig
    {
        private const string ConfigFileName = "Overlays.cfg";

        public OverlaySettings Settings;

        /// <summary>
        /// The text of one overlay line for an image, all its items read again.
        /// </summary>
        public string GetText(OverlayLine line, TileImage image)
        {
            return line.GetText(image, false);
        }

        private string GetFileName()
        {
            return Path.Combine(WorkareaConfigManager.UserConfigPath(true), ConfigFileName);
        }
        public bool Save()
        {
            // Any write or serialization error is logged and reported as false instead of being
            // thrown.
            try
            {
                File.WriteAllText(GetFileName(), JsonConvert.SerializeObject(Settings, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                AppManager.LogError("Shortcusts saving", ex);
                return false;
            }
        }

        public void Load()
        {
            string fileName = GetFileName();
            OverlaySettings settings = null;
            // A missing file leaves settings null, which leads to the default layout below.
            if (File.Exists(fileName))
            {
                try
                {
                    settings = JsonConvert.DeserializeObject<OverlaySettings>(File.ReadAllText(fileName));
                }
                catch (Exception ex)
                {
                    // A read or parse failure is only logged and then treated like a missing file,
                    // so the file on disk is replaced by the default layout.
                    AppManager.LogError("Shortcusts loading", ex);
                }
            }
            if (settings == null)
            {
                // The default layout is used on first run or after a bad file: 28 lines, Verdana,
                // and the colour as an eight-digit hex string. Its Line numbers and Fields
                // patterns are handed to OverlayLine and OverlaySettings as they are.
                Settings = new OverlaySettings()
                {
                    LineCount = 28,
                    MaxTextHeight = 30,
                    FontName = "Verdana",
                    Color = "FF33B0DE",
                    GroupModality = "MG",
                    LeftAlignLaterality = "R",
                    RightAlignLaterality = "L",
                    Left = new OverlayLine[] {
                        new OverlayLine { Line = 0, Fields = "Acquisition: [AcquisitionDate:Date] [AcquisitionTime:Time]" },
                        new OverlayLine { Line = 1, Fields = "{InstitutionName}|{InstitutionAddress}" },
                        new OverlayLine { Line = 2, Fields = "{StationName}" },
                        new OverlayLine { Line = 3, Fields = "Study Date: {StudyDate:Date} {StudyTime:Time}" },
                        new OverlayLine { Line = 4, Fields = "Accession: {AccessionNumber}" },
                        new OverlayLine { Line = 5, Fields = "Operator: {OperatorsName}" },
                        new OverlayLine { Line = -4, Fields = "{ImageLaterality}|{ViewPosition}", LateralityOnly = true },
                        new OverlayLine { Line = -2, Fields = "Zoom: [Zoom:f2]" },
                        new OverlayLine { Line = -1, Fields = "Image: [ImageNumberInSeries]" }
                    },
                    Right = new OverlayLine[] {
                        new OverlayLine { Line = 0, Fields = "PatientID: {PatientId}" },
                        new OverlayLine { Line = 1, Fields = "{PatientsName}|{PatientsSex}" },
                        new OverlayLine { Line = 2, Fields = "{PatientsBirthDate:Date}|{PatientsAge}" },
                        new OverlayLine { Line = 3, Fields = "{StudyDescription}|{BodyPartExamined}"},
                        new OverlayLine { Line = 5, Fields = "Patient Position: {PatientPosition}" },
                        new OverlayLine { Line = -4, Fields = "{ImageLaterality}|{ViewPosition}" },
                        new OverlayLine { Line = -3, Fields = "Anode Target Material: {AnodeTargetMaterial}|Filter: {FilterMaterial}"},
                        new OverlayLine { Line = -2, Fields = "Exposure: {ExposureTime}|Current: {XRayTubeCurrent}|Kvp: {Kvp}|mAs: [ExposureInMas:f3]"},
                        new OverlayLine { Line = -1, Fields = "[WindowLevel]" },
                    }
                };
                // Saving right away creates the file so the next Load reads it. The result is
                // ignored, so a failed save is only logged.
                Save();
            }
            else
                Settings = settings;
            // Init runs for both loaded and default settings, so whatever it prepares is present
            // either way.
            Settings.Init();
        }
    }
}

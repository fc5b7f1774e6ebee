/*
 * Lists every command that can be bound to a shortcut, grouped by image handling, scrolling,
 * layers, measurements, deletion, screen splitting, hanging protocols, image presets, reporting,
 * annotations and reconstruction. Each member has an explicit value, and the values run from 0 to
 * 113 with no gaps or repeats, so an integer read back maps to exactly one command. Members with a
 * DescriptionAttribute carry their display text there. Invert, Pan, Zoom, Cine and Angle are the
 * only members without one, so they have just their member name.
 */
using System; 
using System.Collections.Generic;
using System.ComponentModel; 

namespace DraneRia.Layout
{ 
    /// <summary>
    /// Values are written out by hand, so a new member should take the next unused number, 114, to
    /// leave every existing number meaning the same command.
    /// </summary>
    public enum ShortCutOperation
    {  
        // Работа с изображением
        Invert = 0,

        Pan = 1,

        /// <summary>
        /// The display text says "Measurement" while the member is Ruler, so a search by display
        /// text and a search by name find different words for this command.
        /// </summary>
        [Description("Measurement")]
        Ruler = 2,

        [Description("Window/Level")]
        WindowLevel = 3,

        [Description("Brightness/Contrast")]
        BrightnessContrast = 4,

        Zoom = 5,

        [Description("1:1 (True Scale)")]
        TrueScale = 6,

        [Description("Magnifying Glass")]
        MagnifyGlass = 7,

        Cine = 8,

        Angle = 9,

        [Description("Cobb Angle")]
        CobbAngle = 10,

        [Description("Flip Horizontally")]
        FlipHorizontal = 11,

        [Description("Flip Vertically")]
        FlipVertical = 12,

        [Description("Reference Lines")]
        ReferenceLines = 13,

        [Description("Quadrant Zoom")]
        QuadrantZoom = 14,

        /// <summary>
        /// SyncView and SyncStackList both display as "Synchronize Stacking…", so only the member
        /// name or its value tells them apart.
        /// </summary>
        [Description("Synchronize Stacking")]
        SyncView = 15,

        [Description("Synchronize Stacking List")]
        SyncStackList = 16,

        /// <summary>
        /// Displayed as "PET-CT Adjustments" even though the member is named Fusion.
        /// </summary>
        [Description("PET-CT Adjustments")]
        Fusion = 17,

        // Прокрутка
        [Description("Next Image")]
        NextInSeries = 18,

        [Description("Previous Image")]
        PreviousInSeries = 19,

        [Description("First Image in Series")]
        FirstInSeries = 20,

        [Description("Last Image in Series ")]
        LastInSeries = 21,

        /// <summary>
        /// NextSeries and PreviousSeries move between series, while NextInSeries and
        /// PreviousInSeries, at 18 and 19, move within one.
        /// </summary>
        [Description("Scroll to Next Series")]
        NextSeries = 22,

        [Description("Scroll to Previous Series")]
        PreviousSeries = 23,

        /// <summary>
        /// RotateLeft and RotateRight sit in the scrolling block by value but act on the image.
        /// </summary>
        [Description("Rotate Left")]
        RotateLeft = 24,

        [Description("Rotate Right")]
        RotateRight = 25,

        // Работа с изображением
        [Description("Reset Position")]
        ResetPosition = 26,

        [Description("Reset Image Adjustments")]
        ResetEffects = 27,

        /// <summary>
        /// ResetAll comes after ResetPosition (26) and ResetEffects (27) and is listed separately
        /// from them.
        /// </summary>
        [Description("Reset All")]
        ResetAll = 28,

        // Отображение слоёв
        [Description("Show/Hide Overlays")]
        Overlays = 29,

        [Description("Show/Hide Annotations")]
        Annotations = 30,

        // Работа с измерениями
        [Description("Path Length")]
        PathLength = 31,

        [Description("Calibrate Measurements")]
        Calibration = 32,

        [Description("Delete Calibration")]
        DeleteCalibration = 33,

        [Description("Reimer Index")]
        Reimer = 34,

        [Description("Acetabular Index")]
        AcetabularIndex = 35,

        [Description("Sharp Angle")]
        SharpAngle = 36,

        [Description("Center Edge Angle")]
        CenterEdgeAngle = 37,

        [Description("Doppler Velocity")]
        DopplerVelocity = 38,

        [Description("Doppler Deceleration")]
        DopplerDeceleration = 39,

        [Description("Doppler Trace")]
        DopplerTrace = 40,

        [Description("Area and Volume")]
        AreaVolume = 41,

        [Description("Doppler Time")]
        DopplerTime = 42,
         
        /// <summary>
        /// Cursor3D and VolumeROI, at 43 and 44, close the measurement block.
        /// </summary>
        [Description("3D Cursor")]
        Cursor3D = 43,

        [Description("ROI Measurements")]
        VolumeROI = 44, 

        // Удаление
        [Description("Delete last Drawing")]
        DeleteLastDraw = 45,

        [Description("Delete all Measurement")]
        DeleteAllMeasurements = 46,
         
        // Расщепление
        [Description("Split Screen to 1×1")]
        SplitScreen1X1 = 47,

        /// <summary>
        /// Each grid shape has a Screen and a Series member at consecutive values: Screen takes the
        /// odd value and Series the even value after it. For example, 2×2 uses SplitScreen2X2 = 53
        /// and SplitSeries2X2 = 54.
        /// </summary>
        [Description("Split Series to 1×1")]
        SplitSeries1X1 = 48,

        [Description("Split Screen to 1×2")]
        SplitScreen1X2 = 49,

        [Description("Split Series to 1×2")]
        SplitSeries1X2 = 50,

        [Description("Split Screen to 1×3")]
        SplitScreen1X3 = 51,

        [Description("Split Series to 1×3")]
        SplitSeries1X3 = 52,

        [Description("Split Screen to 2×2")]
        SplitScreen2X2 = 53,

        [Description("Split Series to 2×2")]
        SplitSeries2X2 = 54,

        [Description("Split Screen to 2×3")]
        SplitScreen2X3 = 55,

        [Description("Split Series to 2×3")]
        SplitSeries2X3 = 56,

        [Description("Split Screen to 3×2")]
        SplitScreen3X2 = 57,

        [Description("Split Series to 3×2")]
        SplitSeries3X2 = 58,

        [Description("Split Screen to 3×3")]
        SplitScreen3X3 = 59,

        [Description("Split Series to 3×3")]
        SplitSeries3X3 = 60,

        [Description("Split Screen to 2×4")]
        SplitScreen2X4 = 61,

        [Description("Split Series to 2×4")]
        SplitSeries2X4 = 62,

        [Description("Split Screen to 4×2")]
        SplitScreen4X2 = 63,

        [Description("Split Series to 4×2")]
        SplitSeries4X2 = 64,

        [Description("Split Screen to 4×4")]
        SplitScreen4X4 = 65,

        [Description("Split Series to 4×4")]
        SplitSeries4X4 = 66,

        /// <summary>
        /// Follows the last split pair (4×4 at 65 and 66) and ends the split block.
        /// </summary>
        [Description("Maximize Tile")]
        MaximizeTile = 67,

        // Протоколы
        [Description("Scroll Hanging Protocol")]
        ProtocolScroll = 68,

        [Description("Previous Hanging Protocol")]
        ProtocolPrev = 69,

        [Description("Previous History Images in Protocol")]
        ProtocolPrevHistory = 70,

        [Description("Next Hanging Protocol")]
        ProtocolNext = 71,

        [Description("Next History Images in Protocol")]
        ProtocolNextHistory = 72,

        /// <summary>
        /// Protocol0 to Protocol9 take 73 to 82, so ProtocolN is 73 + N, while the display text
        /// counts from 1. For example, Protocol4 is 77 and shows "Apply Suited Hanging Protocol 5".
        /// </summary>
        [Description("Apply Suited Hanging Protocol 1")]
        Protocol0 = 73,

        [Description("Apply Suited Hanging Protocol 2")]
        Protocol1 = 74,

        [Description("Apply Suited Hanging Protocol 3")]
        Protocol2 = 75,

        [Description("Apply Suited Hanging Protocol 4")]
        Protocol3 = 76,

        [Description("Apply Suited Hanging Protocol 5")]
        Protocol4 = 77,

        [Description("Apply Suited Hanging Protocol 6")]
        Protocol5 = 78,

        [Description("Apply Suited Hanging Protocol 7")]
        Protocol6 = 79,

        [Description("Apply Suited Hanging Protocol 8")]
        Protocol7 = 80,

        [Description("Apply Suited Hanging Protocol 9")]
        Protocol8 = 81,

        [Description("Apply Suited Hanging Protocol 10")]
        Protocol9 = 82,

        // Стили 
        [Description("Apply Image Presets 1")]
        ImagePresets0 = 83,

        /// <summary>
        /// ImagePresets0 to ImagePresets9 take 83 to 92, so ImagePresetsN is 83 + N, with display
        /// numbering from 1. For example, ImagePresets1 is 84 and shows "Apply Image Presets 2".
        /// </summary>
        [Description("Apply Image Presets 2")]
        ImagePresets1 = 84,

        [Description("Apply Image Presets 3")]
        ImagePresets2 = 85,

        [Description("Apply Image Presets 4")]
        ImagePresets3 = 86,

        [Description("Apply Image Presets 5")]
        ImagePresets4 = 87,

        [Description("Apply Image Presets 6")]
        ImagePresets5 = 88,

        [Description("Apply Image Presets 7")]
        ImagePresets6 = 89,

        [Description("Apply Image Presets 8")]
        ImagePresets7 = 90,

        [Description("Apply Image Presets 9")]
        ImagePresets8 = 91,

        [Description("Apply Image Presets 10")]
        ImagePresets9 = 92,

        // Команды репортинга
        [Description("Submit For Transcription")]
        SubmitForTranscription = 93,

        [Description("Submit Signed Report")]
        SubmitSignReport = 94,

        [Description("Technologist QA Review")]
        TechnologistQAReview = 95,

        /// <summary>
        /// SkipToNext is a separate command from NextEncounterAfterSubmission, which is defined
        /// last at 113.
        /// </summary>
        [Description("Skip to Next Encounter")]
        SkipToNext = 96,
         
        [Description("New Report")]
        NewReport = 97,

        [Description("Edit Report")]
        EditReport = 98,

        [Description("Open Worklist")]
        OpenWorklist = 99,

        [Description("Stack Series")]
        StackSeries = 100,

        [Description("Stack Frames")]
        StackFrames = 101,

        // Аннотации
        [Description("Text Annotation")]
        AnnotationText = 102,

        [Description("Arrow")]
        AnnotationArrow = 103,

        [Description("Ellipse")]
        AnnotationEllipse = 104,

        [Description("Delete all Annotations")]
        DeleteAllAnnotations = 105,

        // Реконструкция
        [Description("No Reconstruction")]
        MPRNoReconstruction = 106,

        [Description("Coronal")]
        MPRCoronal = 107,

        [Description("Sagittal")]
        MPRSagittal = 108,

        [Description("Axial")]
        MPRAxial = 109,

        /// <summary>
        /// The projection order here is maximum, minimum, average, which differs from MPRKind's
        /// Maximum, Average, Minimum. Converting by subtracting 106 works for the planes but not
        /// for the projections: MinIP is 111, and 111 − 106 = 5, which is MPRKind.Average.
        /// </summary>
        [Description("Maximum Intensity Projection")]
        MIP = 110,

        [Description("Minimum Intensity Projection")]
        MinIP = 111,

        [Description("Average Intensity Projection")]
        AvgIP = 112,

        /// <summary>
        /// Highest value in the enum, placed after the reconstruction block although it is a
        /// reporting command.
        /// </summary>
        [Description("Next Encounter After Submission")]
        NextEncounterAfterSubmission = 113
    }
}

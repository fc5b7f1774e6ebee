/*
 * Names the DICOM data element tags the program uses and converts between tag values, their parts
 * and the constant names. Each value packs the group into its high 16 bits and the element into
 * its low 16 bits. GetTagGroup and GetTagElement split a value. GetTagByName and GetTagName
 * reflect over the public static fields, so each constant's C# name is the text those two methods
 * accept and return.
 */
using System;

namespace DraneRia.Images
{
    /// <summary>
    /// This struct only holds constants and static helpers, and its instances carry no data. The
    /// constants are typed uint because values such as 0xFFFAFFFA exceed int's range. They are
    /// listed in ascending tag order, but no method here depends on that order.
    /// </summary>
    public struct DicomTags
    {
        /// <summary>
        /// Group 0x0008 covers instance, study and series identification, dates and times, coded
        /// concept entries and equipment or institution details.
        /// </summary>
        public const uint SpecificCharacterSet = 0x00080005;
        public const uint InstanceCreationDate = 0x00080012;
        public const uint InstanceCreationTime = 0x00080013;
        public const uint InstanceCreatorUid = 0x00080014;
        public const uint SopClassUid = 0x00080016;
        public const uint SopInstanceUid = 0x00080018;
        public const uint StudyDate = 0x00080020;
        public const uint SeriesDate = 0x00080021;
        public const uint AcquisitionDate = 0x00080022;
        public const uint ContentDate = 0x00080023;
        public const uint StudyTime = 0x00080030;
        public const uint SeriesTime = 0x00080031;
        public const uint AcquisitionTime = 0x00080032;
        public const uint ContentTime = 0x00080033;
        public const uint AccessionNumber = 0x00080050;
        public const uint RetrieveAeTitle = 0x00080054;
        public const uint Modality = 0x00080060;
        public const uint Manufacturer = 0x00080070;
        public const uint InstitutionName = 0x00080080;
        public const uint InstitutionAddress = 0x00080081;
        public const uint ReferringPhysiciansName = 0x00080090;
        public const uint CodeValue = 0x00080100;
        public const uint CodingSchemeDesignator = 0x00080102;
        public const uint CodingSchemeVersion = 0x00080103;
        public const uint CodeMeaning = 0x00080104;
        public const uint MappingResource = 0x00080105;
        public const uint CodingSchemeUid = 0x0008010C;
        public const uint CodingSchemeIdentificationSequence = 0x00080110;
        public const uint CodingSchemeRegistry = 0x00080112;
        public const uint CodingSchemeExternalId = 0x00080114;
        public const uint CodingSchemeName = 0x00080115;
        public const uint StationName = 0x00081010;
        public const uint StudyDescription = 0x00081030;
        public const uint SeriesDescription = 0x0008103E;
        public const uint OperatorsName = 0x00081070;
        public const uint ManufacturersModelName = 0x00081090;
        public const uint ReferencedSeriesSequence = 0x00081115;
        public const uint ReferencedImageSequence = 0x00081140;
        public const uint ReferencedSopClassUid = 0x00081150;
        public const uint ReferencedSopInstanceUid = 0x00081155;
        public const uint ReferencedFrameNumber = 0x00081160;
        public const uint ReferencedSopSequence = 0x00081199;
        public const uint StageName = 0x00082120;
        public const uint StageNumber = 0x00082122;
        public const uint ViewName = 0x00082127;
        public const uint ViewNumber = 0x00082128;
        /// <summary>
        /// Group 0x0010 holds patient attributes such as name, identifier, birth date, sex, age,
        /// size and weight.
        /// </summary>
        public const uint PatientsName = 0x00100010;
        public const uint PatientId = 0x00100020;
        public const uint PatientsBirthDate = 0x00100030;
        public const uint PatientsSex = 0x00100040;
        public const uint PatientsAge = 0x00101010;
        public const uint PatientsSize = 0x00101020;
        public const uint PatientsWeight = 0x00101030;
        public const uint ResponsibleOrganization = 0x00102299;
        /// <summary>
        /// Group 0x0018 covers acquisition parameters such as exposure, tube current, pixel spacing
        /// at the imager and patient or view position.
        /// </summary>
        public const uint BodyPartExamined = 0x00180015;
        public const uint SliceThickness = 0x00180050;
        public const uint Kvp = 0x00180060;
        public const uint SpacingBetweenSlices = 0x00180088;
        public const uint DeviceSerialNumber = 0x00181000;
        public const uint SoftwareVersions = 0x00181020;
        public const uint FrameTime = 0x00181063;
        public const uint FrameTimeVector = 0x00181065;
        public const uint RadiopharmaceuticalStartTime = 0x00181072;
        public const uint RadionuclideTotalDose = 0x00181074;
        public const uint RadionuclideHalfLife = 0x00181075;
        public const uint EstimatedRadiographicMagnificationFactor = 0x00181114;
        public const uint ExposureTime = 0x00181150;
        public const uint XRayTubeCurrent = 0x00181151;
        public const uint ImagerPixelSpacing = 0x00181164;
        public const uint AnodeTargetMaterial = 0x00181191;
        public const uint AcquisitionDeviceProcessingDescription = 0x00181400;
        public const uint PatientPosition = 0x00185100;
        public const uint ViewPosition = 0x00185101;
        /// <summary>
        /// These group 0x0018 entries describe ultrasound regions: their bounds, reference pixel,
        /// physical units and physical size per pixel.
        /// </summary>
        public const uint SequenceOfUltrasoundRegions = 0x00186011;
        public const uint RegionSpatialFormat = 0x00186012;
        public const uint RegionDataType = 0x00186014;
        public const uint RegionLocationMinX0 = 0x00186018;
        public const uint RegionLocationMinY0 = 0x0018601A;
        public const uint RegionLocationMaxX1 = 0x0018601C;
        public const uint RegionLocationMaxY1 = 0x0018601E;
        public const uint ReferencePixelX0 = 0x00186020;
        public const uint ReferencePixelY0 = 0x00186022;
        public const uint PhysicalUnitsXDirection = 0x00186024;
        public const uint PhysicalUnitsYDirection = 0x00186026;
        public const uint PhysicalDeltaX = 0x0018602C;
        public const uint PhysicalDeltaY = 0x0018602E;
        public const uint FilterMaterial = 0x00187050;
        /// <summary>
        /// Group 0x0020 holds study, series and instance identifiers, image position and
        /// orientation, and laterality.
        /// </summary>
        public const uint StudyInstanceUid = 0x0020000D;
        public const uint SeriesInstanceUid = 0x0020000E;
        public const uint StudyId = 0x00200010;
        public const uint SeriesNumber = 0x00200011;
        public const uint InstanceNumber = 0x00200013;
        public const uint ImagePositionPatient = 0x00200032;
        public const uint ImageOrientationPatient = 0x00200037;
        public const uint FrameOfReferenceUid = 0x00200052;
        public const uint Laterality = 0x00200060;
        public const uint ImageLaterality = 0x00200062;
        public const uint SliceLocation = 0x00201041;
        public const uint FrameLaterality = 0x00209072;
        public const uint MeasurementLaterality = 0x00240113;
        /// <summary>
        /// Group 0x0028 holds pixel layout, such as samples, frames, rows, columns, spacing and bit
        /// depth, plus display window and rescale details.
        /// </summary>
        public const uint SamplesPerPixel = 0x00280002;
        public const uint NumberOfFrames = 0x00280008;
        public const uint Rows = 0x00280010;
        public const uint Columns = 0x00280011;
        public const uint PixelSpacing = 0x00280030;
        public const uint PixelAspectRatio = 0x00280034;
        public const uint BitsAllocated = 0x00280100;
        public const uint WindowCenter = 0x00281050;
        public const uint WindowWidth = 0x00281051;
        public const uint RescaleType = 0x00281054;
        public const uint WindowCenterWidthExplanation = 0x00281055;
        public const uint MeasurementUnitsCodeSequence = 0x004008EA;
        /// <summary>
        /// This run of group 0x0040 entries holds structured report content items: relationships,
        /// value types, coded and numeric values, verification and completion flags, and content
        /// sequences.
        /// </summary>
        public const uint RelationshipType = 0x0040A010;
        public const uint VerifyingOrganization = 0x0040A027;
        public const uint VerificationDateTime = 0x0040A030;
        public const uint ObservationDateTime = 0x0040A032;
        public const uint ValueType = 0x0040A040;
        public const uint ConceptNameCodeSequence = 0x0040A043;
        public const uint ContinuityOfContent = 0x0040A050;
        public const uint VerifyingObserverSequence = 0x0040A073;
        public const uint VerifyingObserverName = 0x0040A075;
        public const uint VerifyingObserverIdentificationCodeSequence = 0x0040A088;
        public const uint Datetime = 0x0040A120;
        public const uint Date = 0x0040A121;
        public const uint Time = 0x0040A122;
        public const uint PersonName = 0x0040A123;
        public const uint Uid = 0x0040A124;
        public const uint TemporalRangeType = 0x0040A130;
        public const uint ReferencedSamplePositions = 0x0040A132;
        public const uint ReferencedTimeOffsets = 0x0040A138;
        public const uint ReferencedDatetime = 0x0040A13A;
        public const uint TextValue = 0x0040A160;
        public const uint ConceptCodeSequence = 0x0040A168;
        public const uint MeasuredValueSequence = 0x0040A300;
        public const uint NumericValueQualifierCodeSequence = 0x0040A301;
        public const uint NumericValue = 0x0040A30A;
        public const uint PredecessorDocumentsSequence = 0x0040A360;
        public const uint CurrentRequestedProcedureEvidenceSequence = 0x0040A375;
        public const uint PertinentOtherEvidenceSequence = 0x0040A385;
        public const uint CompletionFlag = 0x0040A491;
        public const uint CompletionFlagDescription = 0x0040A492;
        public const uint VerificationFlag = 0x0040A493;
        public const uint PreliminaryFlag = 0x0040A496;
        public const uint ContentTemplateSequence = 0x0040A504;
        public const uint IdenticalDocumentsSequence = 0x0040A525;
        public const uint ContentSequence = 0x0040A730;
        public const uint TemplateIdentifier = 0x0040DB00;
        public const uint ReferencedContentItemIdentifier = 0x0040DB73;
        /// <summary>
        /// Group 0x0042 holds encapsulated documents and their MIME type.
        /// </summary>
        public const uint DocumentTitle = 0x00420010;
        public const uint EncapsulatedDocument = 0x00420011;
        public const uint MimeTypeOfEncapsulatedDocument = 0x00420012;
        public const uint Units = 0x00541001;
        public const uint DecayCorrection = 0x00541102;
        /// <summary>
        /// Group 0x0070 holds presentation state attributes for graphic and text annotations,
        /// graphic layers and groups, displayed area and presentation sizing.
        /// </summary>
        public const uint GraphicAnnotationSequence = 0x00700001;
        public const uint GraphicLayer = 0x00700002;
        public const uint BoundingBoxAnnotationUnits = 0x00700003;
        public const uint AnchorPointAnnotationUnits = 0x00700004;
        public const uint GraphicAnnotationUnits = 0x00700005;
        public const uint UnformattedTextValue = 0x00700006;
        public const uint TextObjectSequence = 0x00700008;
        public const uint GraphicObjectSequence = 0x00700009;
        public const uint BoundingBoxTopLeftHandCorner = 0x00700010;
        public const uint BoundingBoxBottomRightHandCorner = 0x00700011;
        public const uint BoundingBoxTextHorizontalJustification = 0x00700012;
        public const uint AnchorPoint = 0x00700014;
        public const uint AnchorPointVisibility = 0x00700015;
        public const uint GraphicDimensions = 0x00700020;
        public const uint NumberOfGraphicPoints = 0x00700021;
        /// <summary>
        /// In the standard, GraphicData lists a graphic's points as column and row pairs, so a
        /// two-point line has four values.
        /// </summary>
        public const uint GraphicData = 0x00700022;
        public const uint GraphicType = 0x00700023;
        public const uint GraphicFilled = 0x00700024;
        public const uint DisplayedAreaTopLeftHandCorner = 0x00700052;
        public const uint DisplayedAreaBottomRightHandCorner = 0x00700053;
        public const uint DisplayedAreaSelectionSequence = 0x0070005A;
        public const uint GraphicLayerSequence = 0x00700060;
        public const uint GraphicLayerOrder = 0x00700062;
        public const uint GraphicLayerDescription = 0x00700068;
        public const uint ContentLabel = 0x00700080;
        public const uint ContentDescription = 0x00700081;
        public const uint PresentationCreationDate = 0x00700082;
        public const uint PresentationCreationTime = 0x00700083;
        public const uint ContentCreatorsName = 0x00700084;
        public const uint PresentationSizeMode = 0x00700100;
        public const uint PresentationPixelSpacing = 0x00700101;
        public const uint PresentationPixelAspectRatio = 0x00700102;
        public const uint GraphicGroupLabel = 0x00700207;
        public const uint GraphicGroupDescription = 0x00700208;
        public const uint GraphicGroupSequence = 0x00700234;
        public const uint GraphicGroupId = 0x00700295;
        /// <summary>
        /// The last constants fall outside the groups above: storage media (0x0088), referenced
        /// frame of reference (0x3006), MAC parameters (0x4FFE) and digital signatures (0xFFFA).
        /// </summary>
        public const uint StorageMediaFileSetId = 0x00880130;
        public const uint StorageMediaFileSetUid = 0x00880140;
        public const uint ReferencedFrameOfReferenceUid = 0x30060024;
        public const uint MacParametersSequence = 0x4FFE0001;
        public const uint DigitalSignaturesSequence = 0xFFFAFFFA;

        /// <summary>
        /// Returns the high 16 bits: 0x00280010 (Rows) gives group 0x0028.
        /// </summary>
        public static ushort GetTagGroup(uint key)
        {
            return (ushort)((key & 0xffff0000) >> 16);
        }
        /// <summary>
        /// Returns the low 16 bits: 0x00280010 gives element 0x0010.
        /// </summary>
        public static ushort GetTagElement(uint key)
        {
            return (ushort)((key & 0x0000ffff));
        }
        /// <summary>
        /// Looks a constant up by its exact, case-sensitive C# name, so "Rows" gives 0x00280010.
        /// GetField returns null for an unknown name, so the chained GetValue call then throws
        /// NullReferenceException.
        /// </summary>
        public static uint GetTagByName(string tagName)
        {
            return (uint)typeof(DicomTags).GetField(tagName).GetValue(null);
        }
        /// <summary>
        /// Scans every public static field linearly; here each one is a uint constant, so the cast
        /// holds. Returns the first name whose value matches, or null if none does. GetFields
        /// guarantees no order, which would matter only if two constants shared a value.
        /// </summary>
        public static string GetTagName(uint tagValue)
        {
            var fields = typeof(DicomTags).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            foreach (var field in fields)
            {
                if (tagValue == (uint)field.GetValue(null))
                    return field.Name;
            }
            return null;
        }

    }
}

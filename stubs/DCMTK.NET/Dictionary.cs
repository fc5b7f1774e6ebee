// Stand-in for DCMTK.NET (the .NET wrapper of the DICOM toolkit DCMTK): the data dictionary.
// A small dictionary of the tags the product reads and writes, giving each tag's VR for implicit VR
// files and for text put into binary elements; unknown tags read from implicit VR files are UN.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DCMTK
{
    /// <summary>One dictionary entry: tag number, VR and keyword.</summary>
    public class TagInfo
    {
        public TagInfo(uint tag, string vr, string name)
        {
            ValueI = tag;
            VR = vr;
            Name = name;
        }

        public uint ValueI { get; private set; }
        public ushort Group { get { return (ushort)(ValueI >> 16); } }
        public ushort Element { get { return (ushort)(ValueI & 0xFFFF); } }
        public string VR { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>Named tags and the dictionary lookup.</summary>
    public static class Tags
    {
        private static readonly Dictionary<uint, TagInfo> _byTag = new Dictionary<uint, TagInfo>();

        /// <summary>
        /// This table holds only a small part of the standard DICOM data dictionary, while DCMTK's
        /// dictionary lists every standard tag. A standard tag that is missing here gets no entry,
        /// so Find gives null for it and GetVR falls back to the group and element rules below.
        /// </summary>
        private const string Table =
            "00020000 UL FileMetaInformationGroupLength;00020001 OB FileMetaInformationVersion;00020002 UI MediaStorageSOPClassUID;" +
            "00020003 UI MediaStorageSOPInstanceUID;00020010 UI TransferSyntaxUID;00020012 UI ImplementationClassUID;" +
            "00020013 SH ImplementationVersionName;00020016 AE SourceApplicationEntityTitle;00020100 UI PrivateInformationCreatorUID;00020102 OB PrivateInformation;" +
            "00080005 CS SpecificCharacterSet;00080008 CS ImageType;00080012 DA InstanceCreationDate;00080013 TM InstanceCreationTime;" +
            "00080014 UI InstanceCreatorUID;00080016 UI SOPClassUID;00080018 UI SOPInstanceUID;00080020 DA StudyDate;00080021 DA SeriesDate;" +
            "00080022 DA AcquisitionDate;00080023 DA ContentDate;0008002A DT AcquisitionDateTime;00080030 TM StudyTime;00080031 TM SeriesTime;" +
            "00080032 TM AcquisitionTime;00080033 TM ContentTime;00080050 SH AccessionNumber;00080054 AE RetrieveAETitle;00080060 CS Modality;" +
            "00080064 CS ConversionType;00080070 LO Manufacturer;00080080 LO InstitutionName;00080090 PN ReferringPhysicianName;" +
            "00080100 SH CodeValue;00080102 SH CodingSchemeDesignator;00080103 SH CodingSchemeVersion;00080104 LO CodeMeaning;" +
            "00080105 CS MappingResource;0008010C UI CodingSchemeUID;00080110 SQ CodingSchemeIdentificationSequence;00080112 LO CodingSchemeRegistry;" +
            "00080114 ST CodingSchemeExternalID;00080115 ST CodingSchemeName;00080116 ST CodingSchemeResponsibleOrganization;00081010 SH StationName;00081030 LO StudyDescription;" +
            "0008103E LO SeriesDescription;00081050 PN PerformingPhysicianName;00081060 PN NameOfPhysiciansReadingStudy;00081090 LO ManufacturerModelName;" +
            "00081111 SQ ReferencedPerformedProcedureStepSequence;00081115 SQ ReferencedSeriesSequence;00081140 SQ ReferencedImageSequence;" +
            "00081150 UI ReferencedSOPClassUID;00081155 UI ReferencedSOPInstanceUID;00081160 IS ReferencedFrameNumber;00081199 SQ ReferencedSOPSequence;" +
            "00082111 ST DerivationDescription;00082120 SH StageName;00082122 IS StageNumber;00082127 SH ViewName;00082128 IS ViewNumber;" +
            "00100010 PN PatientName;00100020 LO PatientID;00100030 DA PatientBirthDate;00100040 CS PatientSex;00101010 AS PatientAge;" +
            "00101020 DS PatientSize;00101030 DS PatientWeight;00102299 LO ResponsibleOrganization;" +
            "00180010 LO ContrastBolusAgent;00180015 CS BodyPartExamined;00180040 IS CineRate;00180050 DS SliceThickness;00180060 DS KVP;" +
            "00180020 CS ScanningSequence;00180022 CS ScanOptions;00180023 CS MRAcquisitionType;00180024 SH SequenceName;" +
            "00180080 DS RepetitionTime;00180081 DS EchoTime;00180087 DS MagneticFieldStrength;00180090 DS DataCollectionDiameter;" +
            "00181100 DS ReconstructionDiameter;00181110 DS DistanceSourceToDetector;00181111 DS DistanceSourceToPatient;" +
            "00181120 DS GantryDetectorTilt;00181150 IS ExposureTime;00181151 IS XRayTubeCurrent;00181152 IS Exposure;" +
            "00181160 SH FilterType;00181210 SH ConvolutionKernel;00181314 DS FlipAngle;00082144 IS RecommendedDisplayFrameRate;" +
            "00080081 ST InstitutionAddress;00081040 LO InstitutionalDepartmentName;00081048 PN PhysiciansOfRecord;00102180 SH Occupation;" +
            "001021B0 LT AdditionalPatientHistory;00100021 LO IssuerOfPatientID;00101000 LO OtherPatientIDs;00101040 LO PatientAddress;" +
            "00180088 DS SpacingBetweenSlices;00181000 LO DeviceSerialNumber;00181020 LO SoftwareVersions;00181030 LO ProtocolName;" +
            "00181063 DS FrameTime;00181065 DS FrameTimeVector;00181066 DS FrameDelay;00181072 TM RadiopharmaceuticalStartTime;" +
            "00181074 DS RadionuclideTotalDose;00181075 DS RadionuclideHalfLife;00181114 DS EstimatedRadiographicMagnificationFactor;" +
            "00181164 DS ImagerPixelSpacing;00181400 LO AcquisitionDeviceProcessingDescription;00185100 CS PatientPosition;00185101 CS ViewPosition;" +
            "00186011 SQ SequenceOfUltrasoundRegions;00186012 US RegionSpatialFormat;00186014 US RegionDataType;00186016 UL RegionFlags;" +
            "00186018 UL RegionLocationMinX0;0018601A UL RegionLocationMinY0;0018601C UL RegionLocationMaxX1;0018601E UL RegionLocationMaxY1;" +
            "00186020 SL ReferencePixelX0;00186022 SL ReferencePixelY0;00186024 US PhysicalUnitsXDirection;00186026 US PhysicalUnitsYDirection;" +
            "00186028 FD ReferencePixelPhysicalValueX;0018602A FD ReferencePixelPhysicalValueY;0018602C FD PhysicalDeltaX;0018602E FD PhysicalDeltaY;" +
            "00186030 UL TransducerFrequency;" +
            "0020000D UI StudyInstanceUID;0020000E UI SeriesInstanceUID;00200010 SH StudyID;00200011 IS SeriesNumber;00200012 IS AcquisitionNumber;" +
            "00200013 IS InstanceNumber;00200020 CS PatientOrientation;00200032 DS ImagePositionPatient;00200037 DS ImageOrientationPatient;" +
            "00200052 UI FrameOfReferenceUID;00200060 CS Laterality;00200062 CS ImageLaterality;00201041 DS SliceLocation;00204000 LT ImageComments;" +
            "00209072 CS FrameLaterality;00240113 CS MeasurementLaterality;" +
            "00280002 US SamplesPerPixel;00280004 CS PhotometricInterpretation;00280006 US PlanarConfiguration;00280008 IS NumberOfFrames;" +
            "00280009 AT FrameIncrementPointer;00280010 US Rows;00280011 US Columns;00280030 DS PixelSpacing;00280034 IS PixelAspectRatio;" +
            "00280100 US BitsAllocated;00280101 US BitsStored;00280102 US HighBit;00280103 US PixelRepresentation;" +
            "00280106 US SmallestImagePixelValue;00280107 US LargestImagePixelValue;00281050 DS WindowCenter;00281051 DS WindowWidth;" +
            "00281052 DS RescaleIntercept;00281053 DS RescaleSlope;00281054 LO RescaleType;00281055 LO WindowCenterWidthExplanation;" +
            "00281056 CS VOILUTFunction;00281101 US RedPaletteColorLookupTableDescriptor;00281102 US GreenPaletteColorLookupTableDescriptor;" +
            "00281103 US BluePaletteColorLookupTableDescriptor;00281201 OW RedPaletteColorLookupTableData;00281202 OW GreenPaletteColorLookupTableData;" +
            "00281203 OW BluePaletteColorLookupTableData;00282110 CS LossyImageCompression;00283000 SQ ModalityLUTSequence;" +
            "00283002 US LUTDescriptor;00283003 LO LUTExplanation;00283004 LO ModalityLUTType;00283006 US LUTData;00283010 SQ VOILUTSequence;" +
            "00321032 PN RequestingPhysician;00321060 LO RequestedProcedureDescription;" +
            "004008EA SQ MeasurementUnitsCodeSequence;0040A010 CS RelationshipType;0040A027 LO VerifyingOrganization;0040A030 DT VerificationDateTime;" +
            "0040A032 DT ObservationDateTime;0040A040 CS ValueType;0040A043 SQ ConceptNameCodeSequence;0040A050 CS ContinuityOfContent;" +
            "0040A073 SQ VerifyingObserverSequence;0040A075 PN VerifyingObserverName;0040A088 SQ VerifyingObserverIdentificationCodeSequence;" +
            "0040A0B0 US ReferencedWaveformChannels;0040A120 DT DateTime;0040A121 DA Date;0040A122 TM Time;0040A123 PN PersonName;0040A124 UI UID;" +
            "0040A130 CS TemporalRangeType;0040A132 UL ReferencedSamplePositions;0040A138 DS ReferencedTimeOffsets;0040A13A DT ReferencedDateTime;" +
            "0040A160 UT TextValue;0040A168 SQ ConceptCodeSequence;0040A300 SQ MeasuredValueSequence;0040A301 SQ NumericValueQualifierCodeSequence;" +
            "0040A30A DS NumericValue;0040A360 SQ PredecessorDocumentsSequence;0040A370 SQ ReferencedRequestSequence;0040A372 SQ PerformedProcedureCodeSequence;" +
            "0040A375 SQ CurrentRequestedProcedureEvidenceSequence;0040A385 SQ PertinentOtherEvidenceSequence;0040A491 CS CompletionFlag;" +
            "0040A492 LO CompletionFlagDescription;0040A493 CS VerificationFlag;0040A496 CS PreliminaryFlag;0040A504 SQ ContentTemplateSequence;" +
            "0040A525 SQ IdenticalDocumentsSequence;0040A730 SQ ContentSequence;0040DB00 CS TemplateIdentifier;0040DB73 UL ReferencedContentItemIdentifier;" +
            "00420010 ST DocumentTitle;00420011 OB EncapsulatedDocument;00420012 LO MIMETypeOfEncapsulatedDocument;" +
            "00540016 SQ RadiopharmaceuticalInformationSequence;00540081 US NumberOfSlices;00541001 CS Units;00541102 CS DecayCorrection;" +
            "00541300 DS FrameReferenceTime;00541321 DS DecayFactor;" +
            "00700001 SQ GraphicAnnotationSequence;00700002 CS GraphicLayer;00700003 CS BoundingBoxAnnotationUnits;00700004 CS AnchorPointAnnotationUnits;" +
            "00700005 CS GraphicAnnotationUnits;00700006 ST UnformattedTextValue;00700008 SQ TextObjectSequence;00700009 SQ GraphicObjectSequence;" +
            "00700010 FL BoundingBoxTopLeftHandCorner;00700011 FL BoundingBoxBottomRightHandCorner;00700012 CS BoundingBoxTextHorizontalJustification;" +
            "00700014 FL AnchorPoint;00700015 CS AnchorPointVisibility;00700020 US GraphicDimensions;00700021 US NumberOfGraphicPoints;" +
            "00700022 FL GraphicData;00700023 CS GraphicType;00700024 CS GraphicFilled;00700052 SL DisplayedAreaTopLeftHandCorner;" +
            "00700053 SL DisplayedAreaBottomRightHandCorner;0070005A SQ DisplayedAreaSelectionSequence;00700060 SQ GraphicLayerSequence;" +
            "00700062 IS GraphicLayerOrder;00700066 US GraphicLayerRecommendedDisplayGrayscaleValue;00700068 LO GraphicLayerDescription;" +
            "00700080 CS ContentLabel;00700081 LO ContentDescription;00700082 DA PresentationCreationDate;00700083 TM PresentationCreationTime;" +
            "00700084 PN ContentCreatorName;00700100 CS PresentationSizeMode;00700101 DS PresentationPixelSpacing;00700102 IS PresentationPixelAspectRatio;" +
            "00700103 FL PresentationPixelMagnificationRatio;00700207 LO GraphicGroupLabel;00700208 ST GraphicGroupDescription;" +
            "00700234 SQ GraphicGroupSequence;00700295 UL GraphicGroupID;" +
            "00880130 SH StorageMediaFileSetID;00880140 UI StorageMediaFileSetUID;30060024 UI ReferencedFrameOfReferenceUID;" +
            "4FFE0001 SQ MACParametersSequence;7FE00010 OW PixelData;FFFAFFFA SQ DigitalSignaturesSequence";

        static Tags()
        {
            foreach (string entry in Table.Split(';'))
            {
                string[] parts = entry.Split(' ');
                uint tag = uint.Parse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                _byTag[tag] = new TagInfo(tag, parts[1], parts[2]);
            }
            Columns = _byTag[0x00280011];
            Rows = _byTag[0x00280010];
            PixelSpacing = _byTag[0x00280030];
            ImageOrientationPatient = _byTag[0x00200037];
            ImagePatientPosition = _byTag[0x00200032];
        }

        public static readonly TagInfo Columns;
        public static readonly TagInfo Rows;
        public static readonly TagInfo PixelSpacing;
        public static readonly TagInfo ImageOrientationPatient;
        public static readonly TagInfo ImagePatientPosition;

        /// <summary>The entry of a tag, or null when the dictionary lacks it.</summary>
        internal static TagInfo Find(uint tag)
        {
            TagInfo info;
            return _byTag.TryGetValue(tag, out info) ? info : null;
        }

        /// <summary>The VR of a tag as the dictionary gives it: group lengths UL, private creators LO,
        /// overlay data OW, unknown tags UN.</summary>
        internal static string GetVR(uint tag)
        {
            TagInfo info = Find(tag);
            if (info != null)
                return info.VR;
            ushort group = (ushort)(tag >> 16), element = (ushort)tag;
            if (element == 0)
                return "UL";
            if ((group & 1) != 0 && element >= 0x0010 && element <= 0x00FF)
                return "LO";
            // Only six overlay elements get a VR here. Other repeating overlay elements, such as
            // OverlayDescription (60xx,0022), come out as UN in this stub, while DCMTK's
            // dictionary has entries for them.
            if ((group & 0xFF00) == 0x6000)
            {
                if (element == 0x3000) return "OW";
                if (element == 0x0010 || element == 0x0011 || element == 0x0100 || element == 0x0102) return "US";
                if (element == 0x0050) return "SS";
                if (element == 0x0040) return "CS";
            }
            return "UN";
        }
    }
}

using DCMTK.NET;
using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.Layout;

namespace DraneRia.Images
{
  /// <summary>
  /// Основной класс для обработки файлов типа Dicom-SR, и отрисовки его в растровых изображениях
  /// </summary>
  public class DicomSR
  {
    /// <summary>Ширина листа отрисуемого изображения</summary>
    private const int _paperWidth = 1700;
    /// <summary>Высота листа отрисуемого изображения</summary>
    private const int _paperHeight = 2200;
    /// <summary>Отступ по вертикали</summary>
    private const int _borderY = 50;
    /// <summary>Отступ по горизонтали</summary>
    private int _borderLeft = 50;
    /// <summary>
    /// Fixed right margin, and the step _borderLeft moves by for each nesting level of content
    /// items.
    /// </summary>
    private const int _borderX = 50;
    private const string _fontFamily = "Arial";

    #region Свойства
    /// <summary>
    /// Собственно шрифт
    /// </summary>
    private System.Drawing.Font _fontName;
    private System.Drawing.Font _fontData;
    /// <summary>
    /// Данные изображения
    /// </summary>
    private System.Drawing.Graphics _currentGraphics;
    /// <summary>
    /// Список битовых изображения
    /// </summary>
    private List<System.Drawing.Bitmap> _bitmaps;

    private System.Drawing.Brush _titleColor;

    /// <summary>
    /// Цвет шрифта для обычных строк
    /// </summary>
    private System.Drawing.Brush _lineColor;

    /// <summary>
    /// Цвет фона заголовка 1-го уровня
    /// </summary>
    private System.Drawing.Brush _mainBgColor;
    /// <summary>
    /// Цвет фона заголовка контейнеров 2-го уровня и ниже
    /// </summary>
    private System.Drawing.Brush _containterBgColor;
    /// <summary>
    /// Цвет фона отрисуемого изображения
    /// </summary>
    private System.Drawing.Brush _pageColor;

    #endregion Свойства

    #region Структура для хранения данный документа Dicom-SR
    /// <summary>
    /// Соответствия кода типа Dicom-документа коду его SOPClassUID, 
    /// признаку, относится ли он к устройствам и отображаемыми именами
    /// </summary>
    public static DocumentTypeNameMap[] DocumentTypeNameMaps =
    { new DocumentTypeNameMap(E_DocumentType.DT_invalid, null, false, null, "invalid document type")
    , new DocumentTypeNameMap(E_DocumentType.DT_BasicTextSR, "1.2.840.10008.5.1.4.1.1.88.11", false, "SR", "Basic Text SR")
    , new DocumentTypeNameMap(E_DocumentType.DT_EnhancedSR, "1.2.840.10008.5.1.4.1.1.88.22", false, "SR", "Enhanced SR")
    , new DocumentTypeNameMap(E_DocumentType.DT_ComprehensiveSR, "1.2.840.10008.5.1.4.1.1.88.33", false, "SR", "Comprehensive SR")
    , new DocumentTypeNameMap(E_DocumentType.DT_KeyObjectSelectionDocument, "1.2.840.10008.5.1.4.1.1.88.59", false, "KO", "Key Object Selection Document")
    , new DocumentTypeNameMap(E_DocumentType.DT_MammographyCadSR, "1.2.840.10008.5.1.4.1.1.88.50", false, "SR", "Mammography CAD SR")
    , new DocumentTypeNameMap(E_DocumentType.DT_ChestCadSR, "1.2.840.10008.5.1.4.1.1.88.65", false, "SR", "Chest CAD SR")
    , new DocumentTypeNameMap(E_DocumentType.DT_ColonCadSR, "1.2.840.10008.5.1.4.1.1.88.69", true, "SR", "Colon CAD SR")
    , new DocumentTypeNameMap(E_DocumentType.DT_ProcedureLog, "1.2.840.10008.5.1.4.1.1.88.40", false, "SR", "Procedure Log")
    , new DocumentTypeNameMap(E_DocumentType.DT_XRayRadiationDoseSR, "1.2.840.10008.5.1.4.1.1.88.67", true, "SR", "X-Ray Radiation Dose SR")
    , new DocumentTypeNameMap(E_DocumentType.DT_SpectaclePrescriptionReport, "1.2.840.10008.5.1.4.1.1.78.6", true, "SR", "Spectacle Prescription Report")
    , new DocumentTypeNameMap(E_DocumentType.DT_MacularGridThicknessAndVolumeReport, "1.2.840.10008.5.1.4.1.1.79.1", true, "SR", "Macular Grid Thickness and Volume Report")
    , new DocumentTypeNameMap(E_DocumentType.DT_ImplantationPlanSRDocument, "1.2.840.10008.5.1.4.1.1.88.70", true, "SR", "Implantation Plan SR Document") };

    /// <summary>
    /// Соответствия кода типа узла дерева документа DICOM-SR типу его значения
    /// </summary>
    /// типу его значения, отображаемым именем, именем тэгов XML-файла, которые поддерживаются в настоящей реализации
    public static ValueTypeNameMap[] ValueTypeNameMaps =
    { new ValueTypeNameMap(E_ValueType.VT_invalid, string.Empty, "item", "invalid/unknown value type")
    , new ValueTypeNameMap(E_ValueType.VT_Text, "TEXT", "text", "Text")
    , new ValueTypeNameMap(E_ValueType.VT_Code, "CODE", "code", "Code")
    , new ValueTypeNameMap(E_ValueType.VT_Num, "NUM", "num", "Number")
    , new ValueTypeNameMap(E_ValueType.VT_DateTime, "DATETIME", "datetime", "Date/Time")
    , new ValueTypeNameMap(E_ValueType.VT_Date, "DATE", "date", "Date")
    , new ValueTypeNameMap(E_ValueType.VT_Time, "TIME", "time", "Time")
    , new ValueTypeNameMap(E_ValueType.VT_UIDRef, "UIDREF", "uidref", "UID Reference")
    , new ValueTypeNameMap(E_ValueType.VT_PName, "PNAME", "pname", "Person Name")
    , new ValueTypeNameMap(E_ValueType.VT_SCoord, "SCOORD", "scoord", "Spatial Coordinates")
    , new ValueTypeNameMap(E_ValueType.VT_SCoord3D, "SCOORD3D", "scoord3d", "Spatial Coordinates (3D)")
    , new ValueTypeNameMap(E_ValueType.VT_TCoord, "TCOORD", "tcoord", "Temporal Coordinates")
    , new ValueTypeNameMap(E_ValueType.VT_Composite, "COMPOSITE", "composite", "Composite Object")
    , new ValueTypeNameMap(E_ValueType.VT_Image, "IMAGE", "image", "Image")
    , new ValueTypeNameMap(E_ValueType.VT_Waveform, "WAVEFORM", "waveform", "Waveform")
    , new ValueTypeNameMap(E_ValueType.VT_Container, "CONTAINER", "container", "Container")
    , new ValueTypeNameMap(E_ValueType.VT_byReference, "(by-reference)", "reference", "(by-reference)") };

    /// <summary>
    /// Соответствия кода типа отношения <see cref="DicomSR.DSRDocumentTreeNode"/> дерева документа DICOM-SR 
    /// определенному и отображаемому его значению
    /// </summary>
    public static RelationshipTypeNameMap[] RelationshipTypeNameMaps =
    { new RelationshipTypeNameMap(E_RelationshipType.RT_invalid, string.Empty, "invalid relationship type")
    , new RelationshipTypeNameMap(E_RelationshipType.RT_unknown, string.Empty, "unknown relationship type")
    , new RelationshipTypeNameMap(E_RelationshipType.RT_isRoot, string.Empty, string.Empty)
    , new RelationshipTypeNameMap(E_RelationshipType.RT_contains, "CONTAINS", "contains")
    , new RelationshipTypeNameMap(E_RelationshipType.RT_hasObsContext, "HAS OBS CONTEXT", "has obs context")
    , new RelationshipTypeNameMap(E_RelationshipType.RT_hasAcqContext, "HAS ACQ CONTEXT", "has acq context")
    , new RelationshipTypeNameMap(E_RelationshipType.RT_hasConceptMod, "HAS CONCEPT MOD", "has concept mod")
    , new RelationshipTypeNameMap(E_RelationshipType.RT_hasProperties, "HAS PROPERTIES", "has properties")
    , new RelationshipTypeNameMap(E_RelationshipType.RT_inferredFrom, "INFERRED FROM", "inferred from")
    , new RelationshipTypeNameMap(E_RelationshipType.RT_selectedFrom, "SELECTED FROM", "selected from") };

    /// <summary>
    /// Соответствия кода типа непрерывности контента <see cref="DicomSR.DSRContainerTreeNode"/> дерева документа DICOM-SR 
    /// его определенному значению
    /// </summary>
    public static ContinuityOfContentNameMap[] ContinuityOfContentNameMaps =
    { new ContinuityOfContentNameMap(E_ContinuityOfContent.COC_invalid, string.Empty)
    , new ContinuityOfContentNameMap(E_ContinuityOfContent.COC_Separate, "SEPARATE")
    , new ContinuityOfContentNameMap(E_ContinuityOfContent.COC_Continuous, "CONTINUOUS") };

    /// <summary>
    /// Соответствия кода графического типа <see cref="DicomSR.DSRSCoordTreeNode"/> дерева документа DICOM-SR 
    /// перечисленному и отображаемому его значению
    /// </summary>
    public static GraphicTypeNameMap[] GraphicTypeNameMaps =
    { new GraphicTypeNameMap(E_GraphicType.GT_invalid, string.Empty, "invalid/unknown graphic type")
    , new GraphicTypeNameMap(E_GraphicType.GT_Point, "POINT", "Point")
    , new GraphicTypeNameMap(E_GraphicType.GT_Multipoint, "MULTIPOINT", "Multiple Points")
    , new GraphicTypeNameMap(E_GraphicType.GT_Polyline, "POLYLINE", "Polyline")
    , new GraphicTypeNameMap(E_GraphicType.GT_Circle, "CIRCLE", "Circle")
    , new GraphicTypeNameMap(E_GraphicType.GT_Ellipse, "ELLIPSE", "Ellipse") };

    /// <summary>
    /// Соответствия кода графического типа <see cref="DicomSR.DSRSCoord3DTreeNode"/> дерева документа DICOM-SR 
    /// перечисленному и отображаемому его значению
    /// </summary>
    public static GraphicType3DNameMap[] GraphicType3DNameMaps =
    { new GraphicType3DNameMap(E_GraphicType3D.GT3_invalid, string.Empty, "invalid/unknown graphic type")
    , new GraphicType3DNameMap(E_GraphicType3D.GT3_Point, "POINT", "Point")
    , new GraphicType3DNameMap(E_GraphicType3D.GT3_Multipoint, "MULTIPOINT", "Multiple Points")
    , new GraphicType3DNameMap(E_GraphicType3D.GT3_Polyline, "POLYLINE", "Polyline")
    , new GraphicType3DNameMap(E_GraphicType3D.GT3_Polygon, "POLYGON", "Polygon")
    , new GraphicType3DNameMap(E_GraphicType3D.GT3_Ellipse, "ELLIPSE", "Ellipse")
    , new GraphicType3DNameMap(E_GraphicType3D.GT3_Ellipsoid, "ELLIPSOID", "Ellipsoid") };

    /// <summary>
    /// Соответствия кода типа временного интервала<see cref="DicomSR.DSRTCoordTreeNode"/> дерева документа DICOM-SR 
    /// перечисленному и отображаемому его значению
    /// </summary>
    public static TemporalRangeTypeNameMap[] TemporalRangeTypeNameMaps =
    { new TemporalRangeTypeNameMap(E_TemporalRangeType.TRT_invalid, string.Empty, string.Empty)
    , new TemporalRangeTypeNameMap(E_TemporalRangeType.TRT_Point, "POINT", "Point")
    , new TemporalRangeTypeNameMap(E_TemporalRangeType.TRT_Multipoint, "MULTIPOINT", "Multiple Points")
    , new TemporalRangeTypeNameMap(E_TemporalRangeType.TRT_Segment, "SEGMENT", "Segment")
    , new TemporalRangeTypeNameMap(E_TemporalRangeType.TRT_Multisegment, "MULTISEGMENT", "Multiple Segments")
    , new TemporalRangeTypeNameMap(E_TemporalRangeType.TRT_Begin, "BEGIN", "Begin")
    , new TemporalRangeTypeNameMap(E_TemporalRangeType.TRT_End, "END", "End") };
    #endregion Структура для хранения данный документа Dicom-SR

    #region Вспомогательные функции
    /// <summary>
    /// Sets the out element to null first, so callers always get an assigned value even when the
    /// tag is not found.
    /// </summary>
    private static OFCondition getElementFromDataset(DcmItem dataset, uint tag, out DcmElement element)
    {
      element = null;
      return dataset.findAndGetElement(new DcmTag(tag), ref element, false, false);
    }

    /// <summary>
    /// Проверка элемента из <see cref="DcmDataset"/> на его наличие и/или проверка его значения
    /// </summary>
    /// <param name="delem">Элемент из эта <see cref="DcmDataset"/></param>
    /// <param name="vm">Кратность элемента</param> 
    /// <param name="type">Условие для проверки</param>
    /// <param name="searchCond">Результат поиска элемента в <see cref="DcmDataset"/></param>
    /// <returns>Возращаемое значение</returns>
    private static bool checkElementValue(DcmElement delem, string vm, string type, OFCondition searchCond)
    {
      int value;
      bool retVal = true;
      if (searchCond.bad())
      {
        return false;
      }

      // Never reached with a failed search, because the check above has already returned.
      if (type == "1" || type == "2")
      {
        if (searchCond.bad()) // Если не было найдено, завершение
        {
          retVal = false;
          return retVal;
        }
      }

      // delem is dereferenced here, so this point is reached only after a good search, when the
      // element exists.
      if (delem.isEmpty(true))
      {
        if ((type == "1" || type == "1C") && searchCond.good())
        {
          retVal = false;
        }
      }
      else
      {
        OFCondition cond = delem.checkValue(vm, true);
        value = cond.code();
        if (value == 30)
        {
          retVal = false;
        }
        else if (value == 31)
        {
          retVal = false;
        }
        else if (value == 32)
        {
          retVal = false;
        }
      }

      return retVal;
    }

    /// <summary>
    /// Поиск и проверка элемента в <see cref="DcmDataset"/> 
    /// </summary>
    /// <param name="dataset">Поиск элемента в эта <see cref="DcmDataset"/></param>
    /// <param name="tag">Тэг искомого элемента</param>
    /// <param name="vm">Ожидаемая кратность искомого элемента</param>
    /// <param name="type">Тип искомого элемента (допустимость его отсутствия, а также возможность без проверки кратности)</param>
    /// <param name="element">Элемент из эта <see cref="DcmDataset"/></param>
    /// <returns>Результат поиска с проверкой искомого элемента</returns>
    private static bool getAndCheckElementFromDataset(DcmItem dataset, uint tag, string vm, string type, out DcmElement element)
    {
      OFCondition searchCond = getElementFromDataset(dataset, tag, out element);
      return checkElementValue(element, vm, type, searchCond);
    }

    /// <summary>
    /// Поиск и проверка строкового элемента в <see cref="DcmDataset"/> 
    /// </summary>
    /// <param name="dataset">Поиск строкового элемента в эта <see cref="DcmDataset"/></param>
    /// <param name="tag">Тэг искомого строкового элемента</param>
    /// <param name="vm">Ожидаемая кратность искомого строкового элемента</param>
    /// <param name="type">Тип искомого строкового элемента (допустимость его отсутствия, а также возможность без проверки кратности)</param>
    /// <param name="value">Строковой элемент из эта <see cref="DcmDataset"/></param>
    /// <returns>Результат поиска с проверки строкового искомого элемента</returns>
    private static OFCondition getAndCheckStringValueFromDataset(DcmItem dataset, uint tag, string vm, string type, out string value)
    {
      DcmElement element = null;
      OFCondition searchCond = getElementFromDataset(dataset, tag, out element);
      value = null;
      if (checkElementValue(element, vm, type, searchCond))
      {
        // Only the first value (index 0) is read, even for multi-valued elements.
        searchCond = element.getOFString(ref value, 0, false);
      }

      return searchCond;
    }

    /// <summary>
    /// Получение строкового элемента из <see cref="DcmElement"/> 
    /// </summary>
    /// <param name="delem">Строковой элемент</param>
    /// <returns>Результат получения строкового элемента</returns>
    private static string getStringValueFromElement(DcmElement delem)
    {
      string value = null;
      if (!delem.getOFString(ref value, 0, false).bad())
      {
        return value;
      }

      return null;
    }

    /// <summary>
    /// Преобразование объявленного идентификатора SOP-класса в тип документа Dicom-SR
    /// </summary>
    /// <param name="sopClassUID">Объявленного идентификатора SOP-класса</param>
    /// <returns>Возвращаемое значение</returns>
    private E_DocumentType sopClassUIDToDocumentType(string sopClassUID)
    {
      // An unknown or null SOP Class UID gives DT_invalid. A null UID would match the DT_invalid
      // row, whose SOPClassUID is null, and gives the same result.
      var relationship = DocumentTypeNameMaps.FirstOrDefault(t => t.SOPClassUID == sopClassUID);
      return relationship == null ? E_DocumentType.DT_invalid : relationship.Type;
    }

    /// <summary>
    /// Получить код модальности, по которой относить документ к одной из групп устройств
    /// </summary>
    /// <param name="type">Тип документа</param>
    /// <returns>Возвращаемое значение</returns>
    private string documentTypeToModality(E_DocumentType type)
    {
      // Returns null for a type that is not in the table, and also for DT_invalid, whose modality
      // is null.
      var map = DocumentTypeNameMaps.FirstOrDefault(t => t.Type == type);
      return map == null ? null : map.Modality;
    }

    /// <summary>
    /// Создание узла дерева документа по типу его значения
    /// </summary>
    /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
    /// <param name="valueType">Тип узла</param>
    /// <returns>Созданный узел или null для неизвестного типа</returns>
    private static DSRDocumentTreeNode createDocumentTreeNode(E_RelationshipType relationshipType, E_ValueType valueType)
    {
      switch (valueType)
      {
        case E_ValueType.VT_Text:
          return new DSRTextTreeNode(relationshipType);
        case E_ValueType.VT_Code:
          return new DSRCodeTreeNode(relationshipType);
        case E_ValueType.VT_Num:
          return new DSRNumTreeNode(relationshipType);
        case E_ValueType.VT_DateTime:
          return new DSRDateTimeTreeNode(relationshipType);
        case E_ValueType.VT_Date:
          return new DSRDateTreeNode(relationshipType);
        case E_ValueType.VT_Time:
          return new DSRTimeTreeNode(relationshipType);
        case E_ValueType.VT_UIDRef:
          return new DSRUIDRefTreeNode(relationshipType);
        case E_ValueType.VT_PName:
          return new DSRPNameTreeNode(relationshipType);
        case E_ValueType.VT_SCoord:
          return new DSRSCoordTreeNode(relationshipType);
        case E_ValueType.VT_SCoord3D:
          return new DSRSCoord3DTreeNode(relationshipType);
        case E_ValueType.VT_TCoord:
          return new DSRTCoordTreeNode(relationshipType);
        case E_ValueType.VT_Composite:
          return new DSRCompositeTreeNode(relationshipType);
        case E_ValueType.VT_Image:
          return new DSRImageTreeNode(relationshipType);
        case E_ValueType.VT_Waveform:
          return new DSRWaveformTreeNode(relationshipType);
        case E_ValueType.VT_Container:
          return new DSRContainerTreeNode(relationshipType, E_ContinuityOfContent.COC_invalid);
        case E_ValueType.VT_byReference:
          return new DSRByReferenceTreeNode(relationshipType);
        default:
          return null;
      }
    }

    /// <summary>
    /// Поиск строкового значения в <see cref="DcmDataset"/> по тэгу
    /// </summary>
    /// <param name="item"><see cref="DcmDataset"/> для поиска</param>
    /// <param name="tag">Тэг объекта</param>
    /// <returns>Возвращаемое значение</returns>
    private static string getStringTagValue(DcmItem item, uint tag)
    {
      // Any failed lookup, such as a missing tag, gives null, so every header property below may
      // be null and is then drawn as an empty value.
      string value = null;
      if (!item.findAndGetString(new DcmTag(tag), ref value, false).good())
      {
        return null;
      }

      return value;
    }
    #endregion Вспомогательные функции

    #region Параметры документа
    public string SOPClassUID { get; private set; }
    public string SOPInstanceUID { get; private set; }
    public string SpecificCharacterSet { get; private set; }
    public string InstanceCreationDate { get; private set; }
    public string InstanceCreationTime { get; private set; }
    public string InstanceCreatorUID { get; private set; }
    public string StudyInstanceUID { get; private set; }
    public string StudyDate { get; private set; }
    public string StudyTime { get; private set; }
    public string ReferringPhysicianName { get; private set; }
    public string StudyID { get; private set; }
    public string AccessionNumber { get; private set; }
    public string StudyDescription { get; private set; }
    public string PatientName { get; private set; }
    public string PatientID { get; private set; }
    public string PatientBirthDate { get; private set; }
    public string PatientSex { get; private set; }
    public string Manufacturer { get; private set; }
    public string ManufacturerModelName { get; private set; }
    public string DeviceSerialNumber { get; private set; }
    public string SoftwareVersions { get; private set; }
    public string Modality { get; private set; }
    public string SeriesInstanceUID { get; private set; }
    public string SeriesNumber { get; private set; }
    public string SeriesDescription { get; private set; }
    public string InstanceNumber { get; private set; }
    public string ContentDate { get; private set; }
    public string ContentTime { get; private set; }
    public string PreliminaryFlag { get; private set; }
    public string CompletionFlag { get; private set; }
    public string CompletionFlagDescription { get; private set; }
    public string VerificationFlag { get; private set; }
    public VerifyingObserver[] VerifyingObservers { get; private set; }
    public List<SRCodingScheme> CodingSchemeItems { get; private set; }
    public DSRSOPInstanceReferenceList PredecessorDocuments { get; private set; }
    public DSRSOPInstanceReferenceList PertinentOtherEvidences { get; private set; }
    public DSRSOPInstanceReferenceList IdenticalDocuments { get; private set; }
    public DSRSOPInstanceReferenceList CurrentRequestedProcedureEvidences { get; private set; }
    public DocumentTree Tree { get; private set; }
    public E_DocumentType DocumentType { get; private set; }
    #endregion Параметры документа

    /// <summary>
    /// Чтение файла
    /// </summary>
    /// <param name="dataset"><see cref="DcmFile"/> чтнемый с диска</param>
    /// <returns>Возвращаемое значение</returns>
    public bool Read(DcmDataset dataset)
    {
      E_DocumentType documentType = E_DocumentType.DT_invalid; // Тип документа в кодах DCMTK
      DcmElement delem;
      if (getAndCheckElementFromDataset(dataset, (uint)E_DatasetTag.DT_SOPClassUID, "1", "1", out delem))
      {
        documentType = sopClassUIDToDocumentType(getStringValueFromElement(delem));
      }

      // From here on, DocumentType and Tree are assigned only for a recognised type, and
      // CreateImages relies on DocumentType having a matching row in DocumentTypeNameMaps.
      if (documentType != E_DocumentType.DT_invalid)
      {
        // Чтение основных параметров документа Dicom-SR
        SOPClassUID = getStringTagValue(dataset, (uint)E_DatasetTag.DT_SOPClassUID);
        SOPInstanceUID = getStringTagValue(dataset, (uint)E_DatasetTag.DT_SOPInstanceUID);
        SpecificCharacterSet = getStringTagValue(dataset, (uint)E_DatasetTag.DT_SpecificCharacterSet);
        InstanceCreationDate = getStringTagValue(dataset, (uint)E_DatasetTag.DT_InstanceCreationDate);
        InstanceCreationTime = getStringTagValue(dataset, (uint)E_DatasetTag.DT_InstanceCreationTime);
        InstanceCreatorUID = getStringTagValue(dataset, (uint)E_DatasetTag.DT_InstanceCreatorUID);
        DcmSequenceOfItems codingSchemeIdentificationSeq = null;
        OFCondition searchCond = dataset.findAndGetSequence(new DcmTagKey(0x00080110u), ref codingSchemeIdentificationSeq);
        // CodingSchemeItems stays null when the sequence is absent, and holds an empty list when
        // the sequence has no items.
        if (searchCond.good())
        {
          if (checkElementValue(codingSchemeIdentificationSeq, "1-n", "3", searchCond))
          {
            CodingSchemeItems = new List<SRCodingScheme>(); // Инициализация списка
            for (uint i = 0; i < codingSchemeIdentificationSeq.card(); i++)
            {
              DcmItem item = codingSchemeIdentificationSeq.getItem(i);
              if (item != null)
              {
                CodingSchemeItems.Add(new SRCodingScheme(item));
              }
            }
          }
        }

        StudyInstanceUID = getStringTagValue(dataset, (uint)E_DatasetTag.DT_StudyInstanceUID);
        StudyDate = getStringTagValue(dataset, (uint)E_DatasetTag.DT_StudyDate);
        StudyTime = getStringTagValue(dataset, (uint)E_DatasetTag.DT_StudyTime);
        ReferringPhysicianName = getStringTagValue(dataset, (uint)E_DatasetTag.DT_ReferringPhysicianName);
        StudyID = getStringTagValue(dataset, (uint)E_DatasetTag.DT_StudyID);
        AccessionNumber = getStringTagValue(dataset, (uint)E_DatasetTag.DT_AccessionNumber);
        StudyDescription = getStringTagValue(dataset, (uint)E_DatasetTag.DT_StudyDescription);
        PatientName = getStringTagValue(dataset, (uint)E_DatasetTag.DT_PatientName);
        PatientID = getStringTagValue(dataset, (uint)E_DatasetTag.DT_PatientID);
        PatientBirthDate = getStringTagValue(dataset, (uint)E_DatasetTag.DT_PatientBirthDate);
        PatientSex = getStringTagValue(dataset, (uint)E_DatasetTag.DT_PatientSex);

        Manufacturer = getStringTagValue(dataset, (uint)E_DatasetTag.DT_Manufacturer);
        ManufacturerModelName = getStringTagValue(dataset, (uint)E_DatasetTag.DT_ManufacturerModelName);
        DeviceSerialNumber = getStringTagValue(dataset, (uint)E_DatasetTag.DT_DeviceSerialNumber);
        SoftwareVersions = getStringTagValue(dataset, (uint)E_DatasetTag.DT_SoftwareVersions);

        Modality = getStringTagValue(dataset, (uint)E_DatasetTag.DT_Modality);
        SeriesInstanceUID = getStringTagValue(dataset, (uint)E_DatasetTag.DT_SeriesInstanceUID);
        SeriesNumber = getStringTagValue(dataset, (uint)E_DatasetTag.DT_SeriesNumber);
        SeriesDescription = getStringTagValue(dataset, (uint)E_DatasetTag.DT_SeriesDescription);
        InstanceNumber = getStringTagValue(dataset, (uint)E_DatasetTag.DT_InstanceNumber);

        ContentDate = getStringTagValue(dataset, (uint)E_DatasetTag.DT_ContentDate);
        ContentTime = getStringTagValue(dataset, (uint)E_DatasetTag.DT_ContentTime);

        // Key Object Selection documents have no flags, verifying observers, predecessor or
        // pertinent-evidence lists. Those properties stay null for them, and CreateImages skips
        // drawing them for the same type.
        if (documentType != E_DocumentType.DT_KeyObjectSelectionDocument)
        {
          PreliminaryFlag = getStringTagValue(dataset, (uint)E_DatasetTag.DT_PreliminaryFlag);
          CompletionFlag = getStringTagValue(dataset, (uint)E_DatasetTag.DT_CompletionFlag);
          CompletionFlagDescription = getStringTagValue(dataset, (uint)E_DatasetTag.DT_CompletionFlagDescription);
          VerificationFlag = getStringTagValue(dataset, (uint)E_DatasetTag.DT_VerificationFlag);

          DcmSequenceOfItems VerifyingObserverSeq = null;
          // Есть ли верифицированные наблюдатели
          if (dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_VerifyingObserverSeq), ref VerifyingObserverSeq, false, false).good())
          {
            var card = VerifyingObserverSeq.card();
            // VerifyingObservers stays null for an empty sequence, so CreateImages draws no
            // observer block. A slot whose item cannot be fetched is left null in the array.
            if (card > 0)
            {
              VerifyingObservers = new VerifyingObserver[card];
              for (uint i = 0; i < card; i++)
              {
                DcmItem item = VerifyingObserverSeq.getItem(i);
                if (item != null)
                {
                  VerifyingObservers[i] = new VerifyingObserver()
                  {
                    DateTime = getStringTagValue(item, (uint)E_DatasetTag.DT_VODateTime),
                    Name = getStringTagValue(item, (uint)E_DatasetTag.DT_VOName),
                    Code = new DSRCodedEntryValue(item, (uint)E_DatasetTag.DT_VOCodeSeq, "2"),
                    Organization = getStringTagValue(item, (uint)E_DatasetTag.DT_VOOrganizationName),
                  };
                }
              }
            }
          }

          // Чтение "Predecessor Document Macro"
          PredecessorDocuments = new DSRSOPInstanceReferenceList();
          // Each list's StudyList stays null when its sequence is missing. CreateImages checks for
          // null before drawing.
          PredecessorDocuments.Read(dataset, (uint)E_SequenceTag.ST_PredecessorDocumentsSeq);

          PertinentOtherEvidences = new DSRSOPInstanceReferenceList();
          PertinentOtherEvidences.Read(dataset, (uint)E_SequenceTag.ST_PertinentOtherEvidenceSeq);
        }

        // Чтение "Identical Document Macro"
        IdenticalDocuments = new DSRSOPInstanceReferenceList();
        IdenticalDocuments.Read(dataset, (uint)E_SequenceTag.ST_IdenticalDocumentsSeq);

        // Чтение "Requested Procedure Evidence Macro"
        CurrentRequestedProcedureEvidences = new DSRSOPInstanceReferenceList();
        CurrentRequestedProcedureEvidences.Read(dataset, (uint)E_SequenceTag.ST_CurrentRequestedProcedureEvidenceSeq);

        // Set together with Tree, so a document always has either both or neither.
        DocumentType = documentType;
        // Tree.RootNode stays null unless the dataset's root value type is CONTAINER.
        Tree = new DocumentTree(dataset, documentType); // Чтение основных полей Dicom-SR
      }

      return documentType != E_DocumentType.DT_invalid;
    }

    /// <summary>
    /// Отрисовка заголовка
    /// </summary>
    /// <param name="title">Заголовок</param>
    /// <param name="font">Шрифт заголовка</param>
    /// <param name="background">Цвет фона</param>
    /// <param name="top">Отступ</param>
    private void DrawTitle(string title, System.Drawing.Font font, System.Drawing.Brush background, ref int top)
    {
      var size = _currentGraphics.MeasureString(title, font);

      // Если вдруг строчка не влезает на страницу, завершаем текущую и начинаем новую!
      CheckPage(size.Height, ref top);

      var rect = new System.Drawing.RectangleF(_borderLeft, top, _paperWidth - _borderLeft - _borderX, size.Height + 4);

      _currentGraphics.FillRectangle(background, rect);

      top += (int)rect.Height;
      // Pulls the text rectangle in by _borderX on each side and by 2 pixels vertically, so the
      // title sits inside the coloured band rather than on its edges.
      rect.Inflate(-_borderX, -2);

      _currentGraphics.DrawString(title, font, _titleColor, rect);
    }

    /// <summary>
    /// Отрисовка строки
    /// </summary>
    /// <param name="name">Отображаемое имя параметра</param>
    /// <param name="data">Значение параметра</param>
    /// <param name="top">Отступ</param>
    private void DrawLine(string name, string data, ref int top)
    {
      System.Drawing.SizeF size;
      if (!string.IsNullOrEmpty(name))
      {
        name += ":";

        size = _currentGraphics.MeasureString(name, _fontName);
      }
      else
      {
        // With no name, the height of one line of text is still needed for the page-break check,
        // and a zero width lets the value start at _borderLeft.
        size = _currentGraphics.MeasureString("A", _fontName);
        size.Width = 0;
      }
      // Если вдруг строчка не влезает на страницу, завершаем текущую и начинаем новую!
      CheckPage(size.Height, ref top);

      System.Drawing.RectangleF rand;

      if (!string.IsNullOrEmpty(name))
      {
        size = _currentGraphics.MeasureString(name, _fontName);

        rand = new System.Drawing.RectangleF(_borderLeft, top, size.Width, size.Height);
        _currentGraphics.DrawString(name, _fontName, _lineColor, rand);
      }

      if (!string.IsNullOrEmpty(data))
      {
        // Wrap width is what remains between the name and the right margin. Example: _borderLeft
        // 100 and a name 300 wide give 1700 - 100 - 50 - 300 = 1250 pixels.
        var dataSize = _currentGraphics.MeasureString(data, _fontName, (int)(_paperWidth - _borderLeft - _borderX - size.Width));

        rand = new System.Drawing.RectangleF(_borderLeft + (int)size.Width, top, dataSize.Width, dataSize.Height);

        _currentGraphics.DrawString(data, _fontData, _lineColor, rand);
        // After a value is drawn, the line height is taken from the value, so a wrapped value
        // pushes the next line down by all its lines.
        size = dataSize;
      }

      top += (int)size.Height;
    }

    /// <summary>
    /// Отрисовка параметра типа <see cref="DicomSR.DSRSOPInstanceReferenceList"/>
    /// </summary>
    /// <param name="refList">Параметр <see cref="DicomSR.DSRSOPInstanceReferenceList"/></param>
    /// <param name="top">Отступ</param>
    private void DrawReferenceList(DSRSOPInstanceReferenceList refList, ref int top)
    {
      var number = 0;
      // Inner lists may be null when their sequences were not readable; only StudyList is checked
      // by the callers.
      foreach (var study in refList.StudyList)
      {
        if (study.SeriesList == null)
        {
          continue;
        }

        foreach (var series in study.SeriesList)
        {
          if (series.InstanceList == null)
          {
            continue;
          }

          foreach (var instance in series.InstanceList)
          {
            if (!string.IsNullOrEmpty(instance.InstanceUID) &&
                !string.IsNullOrEmpty(instance.SOPClassUID))
            {
              var map = DocumentTypeNameMaps.FirstOrDefault(t => t.SOPClassUID == instance.SOPClassUID);

              number++;
              DrawLine(number + ")", map == null ? instance.SOPClassUID : map.ReadableName, ref top);
            }
          }
        }
      }
    }

    /// <summary>
    /// Отрисовка дочерних параметров
    /// </summary>
    /// <param name="node">Узел <see cref="DicomSR.DSRDocumentTreeNode"/> дерева отрисовываемого документа DICOM-SR</param>
    /// <param name="nestingLevel">Уровень вложенности</param>
    /// <param name="top">Отступ</param>
    private void DrawChildNodes(DSRDocumentTreeNode node, int nestingLevel, ref int top)
    {
      _borderLeft += _borderX;

      // A null first child ends the recursion, so leaf nodes add no output here.
      while (node != null)
      {
        DrawContentItem(node, nestingLevel, ref top);

        node = node.Next;
      }

      _borderLeft -= _borderX;
    }

    /// <summary>
    /// Отрисовка параметра
    /// </summary>
    /// <param name="node">Параметр случая типа <see cref="DicomSR.DSRDocumentTreeNode"/></param>
    /// <param name="nestingLevel">Уровень вложенности</param>
    /// <param name="top">Отступ</param>
    private void DrawContentItem(DSRDocumentTreeNode node, int nestingLevel, ref int top)
    {
      switch (node.ValueType)
      {
        case E_ValueType.VT_Text:
          {
            DrawLine(node.ConceptName.Meaning, ((DSRTextTreeNode)node).Value, ref top);
            break;
          }
        case E_ValueType.VT_Code:
          {
            DrawLine(node.ConceptName.Meaning, ((DSRCodeTreeNode)node).Value.Meaning, ref top);
            break;
          }
        case E_ValueType.VT_Num:
          {
            DSRNumTreeNode num = (DSRNumTreeNode)node;
            string value = null;
            // "empty" is shown only when both the number and the unit are missing. When only the
            // unit is missing, the else branch is taken and dereferences MeasurementUnit.
            if (string.IsNullOrEmpty(num.NumericValue) && (num.MeasurementUnit == null || num.MeasurementUnit.IsEmpty()))
            {
              value = "empty";
            }
            else
            {
              // Example: value "12.5" with unit meaning "mm" gives "12.5 mm".
              value = num.NumericValue + " " + num.MeasurementUnit.Meaning;
            }

            if (num.ValueQualifier != null && !num.ValueQualifier.IsEmpty())
            {
              // Example: a qualifier meaning "Not a number" is appended as "12.5 mm [Not a
              // number]".
              value += " [" + num.ValueQualifier.Meaning + "]";
            }

            DrawLine(node.ConceptName.Meaning, value, ref top);
            break;
          }
        case E_ValueType.VT_DateTime:
          {
            DrawLine(node.ConceptName.Meaning, ((DSRDateTimeTreeNode)node).Value, ref top);
            break;
          }
        case E_ValueType.VT_Date:
          {
            DrawLine(node.ConceptName.Meaning, ((DSRDateTreeNode)node).Value, ref top);
            break;
          }
        case E_ValueType.VT_Time:
          {
            DrawLine(node.ConceptName.Meaning, ((DSRTimeTreeNode)node).Value, ref top);
            break;
          }
        case E_ValueType.VT_UIDRef:
          {
            DrawLine(node.ConceptName.Meaning, ((DSRUIDRefTreeNode)node).Value, ref top);
            break;
          }
        case E_ValueType.VT_PName:
          {
            DrawLine(node.ConceptName.Meaning, ((DSRPNameTreeNode)node).Value, ref top);
            break;
          }
        case E_ValueType.VT_SCoord:
          {
            DSRSCoordTreeNode sCoordNode = (DSRSCoordTreeNode)node;

            // First() needs a matching table row; every E_GraphicType set by the reader, including
            // GT_invalid, has one.
            DrawLine(node.ConceptName.Meaning, GraphicTypeNameMaps.First(t => t.Type == sCoordNode.GraphicType).ReadableName, ref top);

            if (sCoordNode.Points != null)
            {
              // Points is the flat list of coordinate values, joined with commas.
              DrawLine("Graphic Data", string.Join(", ", sCoordNode.Points), ref top);
            }

            break;
          }
        case E_ValueType.VT_SCoord3D:
          {
            DSRSCoord3DTreeNode sCoord3DNode = (DSRSCoord3DTreeNode)node;
            DrawLine(node.ConceptName.Meaning, GraphicType3DNameMaps.First(t => t.Type == sCoord3DNode.GraphicType3D).ReadableName, ref top);
            if (sCoord3DNode.Points != null)
            {
              DrawLine("Graphic Data", string.Join(", ", sCoord3DNode.Points), ref top);
            }

            break;
          }
        case E_ValueType.VT_TCoord:
          {
            DSRTCoordTreeNode tCoordNode = (DSRTCoordTreeNode)node;
            DrawLine(node.ConceptName.Meaning, TemporalRangeTypeNameMaps.First(t => t.Type == tCoordNode.TemporalRangeType).ReadableName, ref top);
            // Only one list is shown, chosen in the order sample positions, time offsets,
            // date-times, whichever is present first.
            if (tCoordNode.SamplePositionList != null)
            {
              DrawLine("Reference Sample Positions", string.Join(", ", tCoordNode.SamplePositionList), ref top);
            }
            else if (tCoordNode.TimeOffsetList != null)
            {
              DrawLine("Referenced Time Offsets", string.Join(", ", tCoordNode.TimeOffsetList), ref top);
            }
            else
            {
              // Reached when neither of the other lists was read. DateTimeList may then also be
              // null.
              DrawLine("Referenced DateTime", string.Join(", ", tCoordNode.DateTimeList), ref top);
            }

            break;
          }
        case E_ValueType.VT_Composite:
          {
            DSRCompositeTreeNode composite = (DSRCompositeTreeNode)node;
            DrawLine(node.ConceptName.Meaning, composite.SOPInstanceUID, ref top);
            break;
          }
        case E_ValueType.VT_Image:
          {
            DSRImageTreeNode image = (DSRImageTreeNode)node;
            DrawLine(node.ConceptName.Meaning, image.SOPInstanceUID, ref top);
            break;
          }
        case E_ValueType.VT_Waveform:
          {
            DSRWaveformTreeNode waveform = (DSRWaveformTreeNode)node;
            DrawLine(node.ConceptName.Meaning, waveform.SOPInstanceUID, ref top);
            break;
          }
        case E_ValueType.VT_Container:
          {
            // Leaves a gap of _borderY above each container heading.
            top += _borderY;
            // The heading shrinks by 4 points per level. Example: the root at level 1 gets 48,
            // level 2 gets 44, and level 3 gets 40.
            DrawTitle(node.ConceptName.Meaning, new System.Drawing.Font(_fontFamily, 52 - 4 * nestingLevel, System.Drawing.FontStyle.Bold), _containterBgColor, ref top);
            if (!string.IsNullOrEmpty(node.ObservationDateTime))
            {
              DrawLine("Observed", node.ObservationDateTime, ref top);
            }

            break;
          }
        case E_ValueType.VT_byReference:
          {
            // By-reference nodes draw nothing themselves; only their children, if any, are drawn.
            break;
          }
      }

      // Every value type falls through to here, so children of any node are drawn, not only
      // children of containers.
      DrawChildNodes(node.FirstNode, nestingLevel + 1, ref top);
    }

    /// <summary>
    /// Добавление новой страницы
    /// </summary>
    private void CreatePage()
    {
      var bitmap = new System.Drawing.Bitmap(_paperWidth, _paperHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
      _bitmaps.Add(bitmap);

      if (_currentGraphics != null)
      {
        _currentGraphics.Dispose();
      }

      _currentGraphics = System.Drawing.Graphics.FromImage(bitmap);

      _currentGraphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
      _currentGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
      _currentGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

      // A new 24-bit bitmap is not filled with the page colour, so every page is painted here
      // before anything is drawn on it.
      _currentGraphics.FillRectangle(_pageColor, 0, 0, _paperWidth, _paperHeight);
    }

    /// <summary>
    /// Проверка на перенос на новую страницу
    /// </summary>
    /// <param name="height">Высота отрисуемой строки</param>
    /// <param name="top">Отступ</param>
    private void CheckPage(float height, ref int top)
    {
      if (top + height + _borderY > _paperHeight)
      {
        CreatePage();
        top = _borderY;
      }
    }

    /// <summary>
    /// Подготовка битовых изображения
    /// </summary>
    /// <returns>Битовые изображения</returns>
    public List<System.Drawing.Bitmap> CreateImages()
    {
      int top = _borderY;
      _bitmaps = new List<System.Drawing.Bitmap>();

      // The brushes must be chosen before CreatePage, because CreatePage fills the first page with
      // _pageColor.
      if (AppManager.Instance.ToolbarViewModel.InvertDocumentImages)
      {
        _pageColor = System.Drawing.Brushes.Black;
        _lineColor = System.Drawing.Brushes.White;
        // Titles use the page colour, so their text shows against the coloured bands in both
        // colour schemes.
        _titleColor = System.Drawing.Brushes.Black;
        _mainBgColor = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(171, 73, 32));
        _containterBgColor = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(198, 74, 181));
      }
      else
      {
        _pageColor = System.Drawing.Brushes.White;
        _lineColor = System.Drawing.Brushes.Black;
        _titleColor = System.Drawing.Brushes.White;
        _mainBgColor = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(84, 182, 223));
        _containterBgColor = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(57, 181, 74));
      }

      CreatePage();

      // Both fonts must exist before the first DrawLine call; each is 28 points and they differ
      // only in weight.
      _fontName = new System.Drawing.Font(_fontFamily, 28, System.Drawing.FontStyle.Bold);
      _fontData = new System.Drawing.Font(_fontFamily, 28, System.Drawing.FontStyle.Regular);

      var fontBigName = new System.Drawing.Font(_fontFamily, 52, System.Drawing.FontStyle.Bold);

      DrawTitle("Patient Information", fontBigName, _mainBgColor, ref top);
      DrawLine("Name", PatientName, ref top);
      DrawLine("PatientID", PatientID, ref top);
      DrawLine("Birth Date", PatientBirthDate, ref top);
      DrawLine("Sex", PatientSex, ref top);

      // Fixed 25-pixel gap between header sections.
      top += 25;

      // Study
      DrawTitle("Study Information", fontBigName, _mainBgColor, ref top);
      DrawLine("Referring Physician", ReferringPhysicianName, ref top);
      DrawLine("Study Instance UID", StudyInstanceUID, ref top);
      DrawLine("Study Description", StudyDescription, ref top);
      // A missing date or time leaves only a stray space, not an error.
      DrawLine("Study Date", StudyDate + " " + StudyTime, ref top);
      DrawLine("Study ID", StudyID, ref top);
      DrawLine("Accession Number", AccessionNumber, ref top);
      DrawLine("Model / Manufacturer / Device Serial Number", ManufacturerModelName + " / " + Manufacturer + " / " + DeviceSerialNumber, ref top);

      top += 25;

      // SR Document Info
      DrawTitle("SR Document Information", fontBigName, _mainBgColor, ref top);
      // First() throws if DocumentType has no row; every type Read can set has one.
      DrawLine("Type", DocumentTypeNameMaps.First(t => t.Type == DocumentType).ReadableName, ref top);
      if (DocumentType != E_DocumentType.DT_KeyObjectSelectionDocument)
      {
        DrawLine("Preliminary Flag", PreliminaryFlag, ref top);
        DrawLine("Completion Flag", CompletionFlag + (string.IsNullOrEmpty(CompletionFlagDescription) ? string.Empty : " - " + CompletionFlagDescription), ref top);
        // Predecessor documents are drawn only when at least one study was read.
        if (PredecessorDocuments != null && PredecessorDocuments.StudyList != null && PredecessorDocuments.StudyList.Any())
        {
          DrawTitle("Predecessor Documents", fontBigName, _mainBgColor, ref top);
          DrawReferenceList(PredecessorDocuments, ref top);
        }
      }

      if (IdenticalDocuments != null && IdenticalDocuments.StudyList != null && IdenticalDocuments.StudyList.Any())
      {
        DrawTitle("Identical Documents", fontBigName, _mainBgColor, ref top);
        DrawReferenceList(IdenticalDocuments, ref top);
      }

      if (DocumentType != E_DocumentType.DT_KeyObjectSelectionDocument)
      {
        DrawLine("Verification Flag", VerificationFlag, ref top);
        if (VerifyingObservers != null)
        {

          var index = 0;
          // A heading line with no value, followed by one numbered line for each observer.
          DrawLine("Verifying Observers", null, ref top);
          foreach (var observer in VerifyingObservers)
          {
            index++;

            var value = string.Empty;
            // Example: "20200101120000 -  (X, Y [1], "Meaning"), Org". The scheme version in
            // brackets appears only when it is present.
            value += observer.DateTime + " -  (" + observer.Code.Value + ", " + observer.Code.SchemeDesignator;
            if (!string.IsNullOrEmpty(observer.Code.SchemeVersion))
            {
              value += " [" + observer.Code.SchemeVersion + "]";
            }

            value += ", \"" + observer.Code.Meaning + "\"), " + observer.Organization;

            DrawLine(index + ".", value, ref top);
          }
        }
      }

      DrawLine("Content Date/Time", ContentDate + " " + ContentTime, ref top);

      top += 25;
      // A document whose root is not a container has only its header sections drawn.
      if (Tree != null && Tree.RootNode != null)
      {
        DrawContentItem(Tree.RootNode, 1, ref top);
      }

      // Disposes the Graphics of the last page only; earlier ones were disposed by CreatePage.
      _currentGraphics.Dispose();
      return _bitmaps;
    }

    /// <summary>
    /// Чтение файла Dicom-SR
    /// </summary>
    /// <param name="file">Файл Dicom-SR</param>
    /// <param name="action">Действие над выходными изображениями</param>
    public static bool InitImages(ViewerDicomFile file, Action<ViewerImageSource> action)
    {
      string message = null;
      try
      {
        DicomSR sr = new DicomSR();

        if (sr.Read(file.GetDataset()))
        {
          var bitmaps = sr.CreateImages();

          foreach (var bitmap in bitmaps)
          {
            // Each bitmap goes to a new ViewerDatasetSR together with the source file.
            action(new ViewerDatasetSR(bitmap, file));
          }

          return true;
        }
        else
        {
          message = "SR reading is failed";
        }
      }
      catch (Exception ex)
      {
        AppManager.LogError(null, ex);
        message = ex.Message;
      }

      AppManager.LogInfo("Wrong Dicom-file " + file.FileName + " - " + message);
      return false;
    }

    #region Классы данных
    /// <summary>
    /// Структура определенного (defined) значения
    /// </summary>
    public class DSRCodedEntryValue
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <param name="tag">Тэг элемента</param>
      /// <param name="type">Тип кодируемого значения</param>
      public DSRCodedEntryValue(DcmItem dataset, uint tag, string type)
      {
        DcmSequenceOfItems codeSeq = null;
        OFCondition searchCond = dataset.findAndGetSequence(new DcmTagKey(tag), ref codeSeq);
        if (checkElementValue(codeSeq, "1", type, searchCond))
        {
          DcmItem item = codeSeq.card() > 0 ? codeSeq.getItem(0) : null;
          if (item != null)
          {
            Value = getStringTagValue(item, (uint)E_DatasetTag.DT_CodeValue);
            SchemeDesignator = getStringTagValue(item, (uint)E_DatasetTag.DT_CodingSchemeDesignator);
            SchemeVersion = getStringTagValue(item, (uint)E_DatasetTag.DT_CodingSchemeVersion);
            Meaning = getStringTagValue(item, (uint)E_DatasetTag.DT_CodeMeaning);
          }
        }
      }

      /// <summary>Абстрактное представление для конкретной схемы кодирования</summary>
      public string Value { get; private set; }

      /// <summary>Назначенная уникальная ссылка для схемы кодирования</summary>
      public string SchemeDesignator { get; private set; }

      /// <summary>Версия схемы кодирования</summary>
      public string SchemeVersion { get; private set; }

      /// <summary>Удобочитаемая расшифровка значения <see cref="DicomSR.DSRCodedEntryValue.Value"/></summary>
      public string Meaning { get; private set; }

      /// <summary>
      /// Проверка пустых параметров <see cref="DicomSR.DSRCodedEntryValue"/>
      /// </summary>
      /// <returns>Возвращаемое значение</returns>
      public bool IsEmpty()
      {
        // True only when all four parts are null or empty; one filled part makes the code
        // non-empty.
        return string.IsNullOrEmpty(Value) && string.IsNullOrEmpty(SchemeDesignator) &&
               string.IsNullOrEmpty(SchemeVersion) && string.IsNullOrEmpty(Meaning);
      }
    }

    #region Содержание документа
    /// <summary>
    /// Один из узлов дерева документа типа DICOM-SR. Базовый класс для всех остальных видов узлов.
    /// </summary>
    public abstract class DSRDocumentTreeNode
    {
      private DcmSequenceOfItems _macParameters;
      private DcmSequenceOfItems _digitalSignatures;

      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      /// <param name="valueType">Тип узла</param>
      public DSRDocumentTreeNode(E_RelationshipType relationshipType, E_ValueType valueType)
      {
        RelationshipType = relationshipType;
        ValueType = valueType;
      }

      /// <summary>Взаимоотношение с предыдущим узлом, код</summary>
      public E_RelationshipType RelationshipType { get; private set; } // Взаимоотношение с предыдущим узлом

      /// <summary>
      /// Получение отображаемого значения взаимоотношений с предыдущим узлом
      /// </summary>
      /// <returns>Возвращаемое значение</returns>
      public string GetRelationshipTypeText()
      {
        switch (RelationshipType)
        {
          case E_RelationshipType.RT_contains:
            return "Contains";
          case E_RelationshipType.RT_hasObsContext:
            return "Observation Context";
          case E_RelationshipType.RT_hasAcqContext:
            return "Acquisition Context";
          case E_RelationshipType.RT_hasConceptMod:
            return "Concept Modifier";
          case E_RelationshipType.RT_hasProperties:
            return "Properties";
          case E_RelationshipType.RT_inferredFrom:
            return "Inferred from";
          case E_RelationshipType.RT_selectedFrom:
            return "Selected from";
          default:
            return null;
        }
      }

      /// <summary>Тип узла, код</summary>
      public E_ValueType ValueType { get; private set; }

      /// <summary>
      /// Получение отображаемого значения узла
      /// </summary>
      /// <returns>Возвращаемое значение</returns>
      public string GetReadableValueType()
      {
        var map = ValueTypeNameMaps.FirstOrDefault(t => t.Type == ValueType);
        return map == null ? null : map.ReadableName;
      }

      /// <summary>Заголовок узла</summary>
      public DSRCodedEntryValue ConceptName { get; private set; }

      /// <summary>Наблюдаемое дата/время</summary>
      public string ObservationDateTime { get; private set; }

      /// <summary>Идентификатор шаблона DICOM-SR</summary>
      public string TemplateIdentifier { get; private set; }

      /// <summary>Идентификатор кодовой схемы шаблона Template Identifier</summary>
      public string MappingResource { get; private set; }

      /// <summary>Предыдущий узел</summary>
      public DSRDocumentTreeNode Prev { get; private set; }

      /// <summary>Следующий узел</summary>
      public DSRDocumentTreeNode Next { get; private set; }

      /// <summary>Первый дочерний узел</summary>
      public DSRDocumentTreeNode FirstNode { get; private set; }

      #region Чтение <see cref="DicomSR.DSRDocumentTreeNode"/>
      /// <summary>
      /// Чтение параметров Document Relationship Macro и Document Content Macro
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      public bool Read(DcmItem dataset)
      {
        return readDocumentRelationshipMacro(dataset) && readDocumentContentMacro(dataset);
      }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item) <see cref="DicomSR.DSRDocumentTreeNode"/>
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected abstract bool readContentItem(DcmItem dataset);

      /// <summary>
      /// Создание и вставка в выбранный лист нового узла
      /// </summary>
      /// <param name="previousNode">Ссылка на исходный узел</param>
      /// <param name="relationshipType">Тип взаимоотношения</param>
      /// <param name="valueType">Тип узла</param>
      /// <returns>Возвращаемое значение</returns>
      protected bool createAndAppendNewNode(ref DSRDocumentTreeNode previousNode, E_RelationshipType relationshipType, E_ValueType valueType)
      {
        if (relationshipType == E_RelationshipType.RT_unknown || relationshipType != E_RelationshipType.RT_invalid)
        {
          DSRDocumentTreeNode node = createDocumentTreeNode(relationshipType, valueType);
          if (node != null)
          {
            if (previousNode == null)
            {
              FirstNode = node;
            }
            else
            {
              previousNode.Next = node;
              node.Prev = previousNode;
            }

            previousNode = node;
            return true;
          }
        }

        return false;
      }

      /// <summary>
      /// Чтение параметра Content Sequence <see cref="DicomSR.DSRDocumentTreeNode"/>
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected bool readContentSequence(DcmItem dataset)
      {
        bool retVal = true;
        DcmSequenceOfItems contentSeq = null;
        if (dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_ContentSeq), ref contentSeq, false, false).good())
        {
          string tmpString;
          E_ValueType valueType = E_ValueType.VT_invalid;
          E_RelationshipType relType = E_RelationshipType.RT_invalid;
          DSRDocumentTreeNode node = null;
          uint card = contentSeq.card();
          DcmItem item = null;
          for (uint j = 0; j < card && retVal; j++)
          {
            item = contentSeq.getItem(j);
            if (item != null)
            {
              // Проверка типа отношения на корректность
              if (getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_CK_ReferencedPart1, "1", "1", out tmpString).good())
              {
                RelationshipTypeNameMap relationship = RelationshipTypeNameMaps.FirstOrDefault(t => t.DefinedTerm == tmpString);
                relType = (relationship == null) ? E_RelationshipType.RT_unknown : relationship.Type;
                // Проверка ссылки на ранее содержащийся узел
                DcmElement delem;
                // An item carrying referenced content item identifiers becomes a by-reference
                // node, and its value type is not consulted.
                if (getAndCheckElementFromDataset(item, (uint)E_DatasetTag.DT_CK_ReferencedPart2, "1-n", "1C", out delem))
                {
                  retVal = createAndAppendNewNode(ref node, relType, E_ValueType.VT_byReference);
                  if (retVal)
                  {
                    // Only readContentItem is called, so by-reference nodes never read a concept
                    // name or children of their own.
                    retVal = node.readContentItem(item);
                  }
                }
                else if (getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_CK_ValueType, "1", "1", out tmpString).good())
                {
                  ValueTypeNameMap valueMap = ValueTypeNameMaps.FirstOrDefault(t => t.DefinedTerm == tmpString);
                  valueType = (valueMap == null) ? E_ValueType.VT_invalid : valueMap.Type;
                  if (valueType != E_ValueType.VT_invalid)
                  {
                    retVal = createAndAppendNewNode(ref node, relType, valueType);
                    if (retVal)
                    {
                      // Full Read, so this child's own children are read recursively before the
                      // loop moves on.
                      retVal = node.Read(item);
                    }
                  }
                }
              }
            }
          }
        }

        return true;
      }

      /// <summary>
      /// Чтение Document Relationship Macro (Параграф А.9.3 стандарта DICOM)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected bool readDocumentRelationshipMacro(DcmItem dataset)
      {
        // Lookup failures are ignored; these fields simply stay null.
        dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_MACParametersSeq), ref _macParameters);
        dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_DigitalSignatureSeq), ref _digitalSignatures);

        ObservationDateTime = getStringTagValue(dataset, (uint)E_DatasetTag.DT_ObservationDateTime);
        DcmItem item = null;
        // Only the first Content Template item is read.
        if (dataset.findAndGetSequenceItem(new DcmTag((uint)E_DatasetTag.DT_ContentTemplateSeq), ref item, 0, false).good())
        {
          MappingResource = getStringTagValue(item, (uint)E_DatasetTag.DT_MappingResource);
          TemplateIdentifier = getStringTagValue(item, (uint)E_DatasetTag.DT_TemplateIdentifier);
        }

        return readContentSequence(dataset); // Чтение параметра Content Sequence  
      }

      /// <summary>
      /// Чтение Document Content Macro (Параграф А.9.4 стандарта DICOM)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected bool readDocumentContentMacro(DcmItem dataset)
      {
        // Чтение <see cref="DicomSR.DSRCodedEntryValue"/>
        ConceptName = new DSRCodedEntryValue(dataset, (uint)E_DatasetTag.DT_ConceptNameCodeSeq, RelationshipType == E_RelationshipType.RT_isRoot ? "1" : "1C");
        return readContentItem(dataset);
      }
      #endregion Чтение <see cref="DicomSR.DSRDocumentTreeNode"/>
    }

    /// <summary>
    /// Класс узла VT_Container (Исходные данные различных типов)
    /// </summary>
    public class DSRContainerTreeNode : DSRDocumentTreeNode
    {
      private E_ContinuityOfContent _continuityOfContent;

      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      /// <param name="continuityOfContent">Непрерывность контента</param>
      public DSRContainerTreeNode(E_RelationshipType relationshipType, E_ContinuityOfContent continuityOfContent)
        : base(relationshipType, E_ValueType.VT_Container)
      {
        _continuityOfContent = continuityOfContent;
      }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        string tmpString;
        OFCondition searchCond = getAndCheckStringValueFromDataset(dataset, (uint)E_DatasetTag.DT_ContinuityOfContent, "1", "1", out tmpString);
        if (searchCond.good())
        {
          var content = ContinuityOfContentNameMaps.FirstOrDefault(t => t.EnumeratedValue == tmpString);
          _continuityOfContent = content == null ? E_ContinuityOfContent.COC_invalid : content.Type;
          if (_continuityOfContent == E_ContinuityOfContent.COC_invalid)
          {
            return false;
          }
        }

        // Внутреннее содержание VT_Container читается после чтения <see cref="DicomSR.DSRDocumentTreeNode"/>
        return searchCond.good();
      }
    }

    /// <summary>
    /// Класс узла VT_Text (текстовая информация)
    /// </summary>
    public class DSRTextTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRTextTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_Text)
      {
      }

      /// <summary>
      /// Текстовое значение <see cref="DicomSR.DSRTextTreeNode"/>
      /// </summary>
      public string Value { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        Value = getStringTagValue(dataset, (uint)E_DatasetTag.DT_TextValue);
        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_Code (кодированное значение)
    /// </summary>
    public class DSRCodeTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRCodeTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_Code)
      {
      }

      /// <summary>
      ///  Значение параметра <see cref="DicomSR.DSRCodeTreeNode"/>
      /// </summary>
      public DSRCodedEntryValue Value { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        // A missing or empty concept code leaves a non-null Value whose fields are all null, so
        // the renderer shows an empty value.
        Value = new DSRCodedEntryValue(dataset, (uint)E_DatasetTag.DT_ConceptCodeSeq, "1");
        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_Num (числовая информация)
    /// </summary>
    public class DSRNumTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRNumTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_Num)
      {
      }

      /// <summary>
      /// Числовое значение элемента <see cref="DicomSR.DSRNumTreeNode"/>
      /// </summary>
      public string NumericValue { get; private set; }

      /// <summary>
      /// Значение элемента <see cref="DicomSR.DSRNumTreeNode"/>
      /// </summary>
      public DSRCodedEntryValue MeasurementUnit { get; private set; }

      /// <summary>
      /// Квалифицированный параметр <see cref="DicomSR.DSRNumTreeNode"/>
      /// </summary>
      public DSRCodedEntryValue ValueQualifier { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        DcmSequenceOfItems measuredSeq = null;
        OFCondition searchCond = dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_MeasuredValueSeq), ref measuredSeq, false, false);
        if (checkElementValue(measuredSeq, "1", "2", searchCond) && measuredSeq.card() > 0)
        {
          DcmItem item0 = measuredSeq.getItem(0);
          if (item0 != null)
          {
            string tmpString = null;
            searchCond = getAndCheckStringValueFromDataset(item0, (uint)E_DatasetTag.DT_NumericValue, "1", "1", out tmpString);
            NumericValue = tmpString;
            if (searchCond.good())
            {
              MeasurementUnit = new DSRCodedEntryValue(item0, (uint)E_DatasetTag.DT_MeasurementUnits, "1");
            }
          }
        }

        // Always assigned, so ValueQualifier is never null after a read.
        ValueQualifier = new DSRCodedEntryValue(dataset, (uint)E_DatasetTag.DT_NumericValueQualifier, "3");
        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_DateTime (Дата и время)
    /// </summary>
    public class DSRDateTimeTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRDateTimeTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_DateTime)
      {
        Value = null;
      }

      /// <summary>
      /// Дата и время
      /// </summary>
      public string Value { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        Value = getStringTagValue(dataset, (uint)E_DatasetTag.DT_Datetime); 
        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_Date (дата)
    /// </summary>
    public class DSRDateTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRDateTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_Date)
      {
      }

      /// <summary>
      /// Дата
      /// </summary>
      public string Value { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        Value = getStringTagValue(dataset, (uint)E_DatasetTag.DT_Date);
        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_Time (время)
    /// </summary>
    public class DSRTimeTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRTimeTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_Time)
      {
      }

      /// <summary>
      /// Время
      /// </summary>
      public string Value { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        Value = getStringTagValue(dataset, (uint)E_DatasetTag.DT_Time);
        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_UIDRef (уникальный идентификационный ключ)
    /// </summary>
    public class DSRUIDRefTreeNode : DSRDocumentTreeNode
    {
      public DSRUIDRefTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_UIDRef)
      {
      }

      /// <summary>
      /// Значение <see cref="DicomSR.DSRUIDRefTreeNode"/>
      /// </summary>
      public string Value { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        Value = getStringTagValue(dataset, (uint)E_DatasetTag.DT_UID);
        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_PName (имя и фамилия лица)
    /// </summary>
    public class DSRPNameTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRPNameTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_PName)
      {
      }

      /// <summary>
      /// Значение узла <see cref="DicomSR.DSRPNameTreeNode"/>
      /// </summary>
      public string Value { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        Value = getStringTagValue(dataset, (uint)E_DatasetTag.DT_PN);
        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_SCoord (Spatial Coordinates)
    /// </summary>
    public class DSRSCoordTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRSCoordTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_SCoord)
      {
      }

      /// <summary>
      /// Вид графического дизайна <see cref="DicomSR.DSRSCoordTreeNode"/>
      /// </summary>
      public E_GraphicType GraphicType { get; private set; }

      /// <summary>
      /// Координаты двумерных точек в двумерном пространстве
      /// </summary>
      public float[] Points { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        string tmpString;
        if (getAndCheckStringValueFromDataset(dataset, (uint)E_DatasetTag.DT_GraphicType, "1", "1", out tmpString).good())
        {
          var graphicType = GraphicTypeNameMaps.FirstOrDefault(t => t.EnumeratedValue == tmpString);
          GraphicType = graphicType == null ? E_GraphicType.GT_invalid : graphicType.Type;
          DcmElement delem = null;
          if (getAndCheckElementFromDataset(dataset, (uint)E_DatasetTag.DT_GraphicData, "2-2n", "1", out delem))
          {
            uint dim = delem.getVM();
            Points = new float[dim]; 
            for (uint j = 0; j < dim; j++)
            {
              // The result of each value read is not used; a value that fails to read stays 0.
              delem.getFloat32(ref Points[j], j).good();
            }
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_SCoord3D (Spatial Coordinates 3D)
    /// </summary>
    public class DSRSCoord3DTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRSCoord3DTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_SCoord3D)
      {
      }

      /// <summary>
      /// Уникальный идентификатор в пространственной эвклидовой системе координат
      /// </summary>
      public string FrameOfReferenceUID { get; private set; }

      /// <summary>
      /// Тип графического элемента <see cref="DicomSR.DSRSCoord3DTreeNode"/>
      /// </summary>
      public E_GraphicType3D GraphicType3D { get; private set; }

      /// <summary>
      /// Координаты точек в трёхмерном пространстве
      /// </summary>
      public float[] Points { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        string tmpString;
        // Without a Frame of Reference UID, neither the graphic type nor the points are read, and
        // GraphicType3D stays GT3_invalid.
        OFCondition searchCond = getAndCheckStringValueFromDataset(dataset, (uint)E_DatasetTag.DT_FrameOfReferenceUID, "1", "1", out tmpString);
        FrameOfReferenceUID = tmpString;
        if (searchCond.good() && getAndCheckStringValueFromDataset(dataset, (uint)E_DatasetTag.DT_GraphicType, "1", "1", out tmpString).good())
        {
          var graphicType3D = GraphicType3DNameMaps.FirstOrDefault(t => t.EnumeratedValue == tmpString);
          GraphicType3D = graphicType3D == null ? E_GraphicType3D.GT3_invalid : graphicType3D.Type;
          DcmElement delem = null;
          if (getAndCheckElementFromDataset(dataset, (uint)E_DatasetTag.DT_GraphicData, "2-2n", "1", out delem))
          {
            uint dim = delem.getVM();
            Points = new float[dim];
            for (uint i = 0; i < dim; i++)
            {
              delem.getFloat32(ref Points[i], i).good();
            }
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_TCoord (Временной интервал)
    /// </summary>
    public class DSRTCoordTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRTCoordTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_TCoord)
      {
      }

      /// <summary>
      /// Тип <see cref="DicomSR.DSRTCoordTreeNode"/>
      /// </summary>
      public E_TemporalRangeType TemporalRangeType { get; private set; }

      /// <summary>
      /// Список позиций выборки в исходном наборе данных
      /// </summary>
      public uint[] SamplePositionList { get; private set; }

      /// <summary>
      /// Список отсчетов времени в исходном наборе данных
      /// </summary>
      public double[] TimeOffsetList { get; private set; }

      /// <summary>
      /// Список времени в исходном наборе данных
      /// </summary>
      public string[] DateTimeList { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        // Each of the three reference lists stays null when its element is missing or has no
        // values. An unknown range type becomes TRT_invalid, but the lists are still read.
        string tmpString;
        if (getAndCheckStringValueFromDataset(dataset, (uint)E_DatasetTag.DT_TemporalRangeType, "1", "1", out tmpString).good())
        {
          var temporalRangeType = TemporalRangeTypeNameMaps.FirstOrDefault(t => t.EnumeratedValue == tmpString);
          TemporalRangeType = temporalRangeType == null ? E_TemporalRangeType.TRT_invalid : temporalRangeType.Type;

          DcmElement delem;

          if (getAndCheckElementFromDataset(dataset, (uint)E_DatasetTag.DT_ReferencedSamplePositions, "1-n", "1C", out delem))
          {
            uint dim = delem.getVM();
            if (dim > 0)
            {
              SamplePositionList = new uint[dim];
              for (uint j = 0; j < dim; j++)
              {
                delem.getUint32(ref SamplePositionList[j], j).good();
              }
            }
          }

          if (getAndCheckElementFromDataset(dataset, (uint)E_DatasetTag.DT_ReferencedTimeOffsets, "1-n", "1C", out delem))
          {
            uint dim = delem.getVM();
            if (dim > 0)
            {
              TimeOffsetList = new double[dim];
              for (uint j = 0; j < dim; j++)
              {
                delem.getFloat64(ref TimeOffsetList[j], j).good();
              }
            }
          }

          if (getAndCheckElementFromDataset(dataset, (uint)E_DatasetTag.DT_ReferencedDateTime, "1-n", "1C", out delem))
          {
            uint dim = delem.getVM();
            if (dim > 0)
            {
              DateTimeList = new string[dim];
              for (uint j = 0; j < dim; j++)
              {
                delem.getOFString(ref DateTimeList[j], j, false).good();
              }
            }
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_Composite (дублированное исходное хранилище)
    /// </summary>
    public class DSRCompositeTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRCompositeTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_Composite)
      {
      }

      /// <summary>
      /// Уникальный идентификатор экземпляра, относящегося к объекту продублированной информации <see cref="DicomSR.DSRCompositeTreeNode"/>
      /// </summary>
      public string SOPInstanceUID { get; private set; }

      /// <summary>
      /// Объявленной уникальный идентификатор IOD для продублированного экземпляра <see cref="DicomSR.DSRCompositeTreeNode"/>
      /// </summary>
      public string SOPClassUID { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        DcmSequenceOfItems refSOPSeq = null;
        OFCondition searchCond = dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_ReferencedSOPSeq), ref refSOPSeq, false, false);
        // Only the first item of the Referenced SOP Sequence is read. The instance UID is read
        // only when the class UID was found. Both can stay null, and the method still returns
        // true.
        if (checkElementValue(refSOPSeq, "1", "1", searchCond))
        {
          string tmpString;
          DcmItem item = refSOPSeq.getItem(0);
          if (item != null)
          {
            searchCond = getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_ReferencedSOPClassUID, "1", "1", out tmpString);
            SOPClassUID = tmpString;
            if (searchCond.good())
            {
              searchCond = getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_ReferencedSOPInstanceUID, "1", "1", out tmpString);
              SOPInstanceUID = tmpString;
            }
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_Image (дублированное исходное хранилище)
    /// </summary>
    public class DSRImageTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRImageTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_Image)
      {
      }

      /// <summary>
      /// Уникальный идентификатор экземпляра, относящегося к объекту продублированной информации <see cref="DicomSR.DSRImageTreeNode"/>
      /// </summary>
      public string SOPInstanceUID { get; private set; }

      /// <summary>
      /// Объявленной уникальный идентификатор IOD для продублированного экземпляра <see cref="DicomSR.DSRImageTreeNode"/>
      /// </summary>
      public string SOPClassUID { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        DcmSequenceOfItems refSOPSeq = null;
        OFCondition searchCond = dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_ReferencedSOPSeq), ref refSOPSeq, false, false);
        if (checkElementValue(refSOPSeq, "1", "1", searchCond))
        {
          string tmpString;
          DcmItem item = refSOPSeq.getItem(0);
          if (item != null)
          {
            searchCond = getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_ReferencedSOPClassUID, "1", "1", out tmpString);
            SOPClassUID = tmpString;
            if (searchCond.good())
            {
              searchCond = getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_ReferencedSOPInstanceUID, "1", "1", out tmpString);
              SOPInstanceUID = tmpString;
            }
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_Waveform (форма сигнала)
    /// </summary>
    public class DSRWaveformTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRWaveformTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_Waveform)
      {
      }

      /// <summary>
      /// Уникальный идентификатор экземпляра, относящегося к объекту продублированной информации <see cref="DicomSR.DSRWaveformTreeNode"/>
      /// </summary>
      public string SOPInstanceUID { get; private set; }

      /// <summary>
      /// Объявленной уникальный идентификатор IOD для продублированного экземпляра <see cref="DicomSR.DSRWaveformTreeNode"/>
      /// </summary>
      public string SOPClassUID { get; private set; }

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        DcmSequenceOfItems refSOPSeq = null;
        OFCondition searchCond = dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_ReferencedSOPSeq), ref refSOPSeq, false, false);
        if (checkElementValue(refSOPSeq, "1", "1", searchCond))
        {
          string tmpString;
          DcmItem item = refSOPSeq.getItem(0);
          if (item != null)
          {
            searchCond = getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_ReferencedSOPClassUID, "1", "1", out tmpString);
            SOPClassUID = tmpString;
            if (searchCond.good())
            {
              searchCond = getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_ReferencedSOPInstanceUID, "1", "1", out tmpString);
              SOPInstanceUID = tmpString;
            }
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Класс узла VT_byReference (ссылка на ранее содержащийся в документе узел)
    /// </summary>
    public class DSRByReferenceTreeNode : DSRDocumentTreeNode
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="relationshipType">Взаимоотношение с предыдущим узлом</param>
      public DSRByReferenceTreeNode(E_RelationshipType relationshipType) : base(relationshipType, E_ValueType.VT_byReference)
      {
      }

      /// <summary>
      /// Ссылка на <see cref="DicomSR.DSRDocumentTreeNode"/>
      /// </summary>
      public string ReferencedContentItem { get; private set; }

      /// <summary>
      /// ID ссылка на <see cref="DicomSR.DSRDocumentTreeNode"/>
      /// </summary>
      public uint ReferencedNodeID { get; private set; } 

      /// <summary>
      /// Чтение содержимого элемента  (Content Item)
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <returns>Возвращаемое значение</returns>
      protected override bool readContentItem(DcmItem dataset)
      {
        ReferencedContentItem = null;
        ReferencedNodeID = 0;
        DcmElement delem = null;

        if (getAndCheckElementFromDataset(dataset, (uint)E_DatasetTag.DT_CK_ReferencedPart2, "1-n", "1C", out delem))
        {
          uint val = 0; // Для кратности 1-n
          uint dim = delem.getVM();
          for (uint j = 0; j < dim; j++)
          {
            if (delem.getUint32(ref val, j).good())
            {
              // The dot depends on the index j, not on whether an earlier value succeeded, so a
              // failed first value makes the string start with a dot.
              ReferencedContentItem += (j > 0 ? "." : string.Empty) + val;
            }
          }
        }

        return true;
      }
    }
    #endregion Содержание документа

    /// <summary>
    /// Структура для хранения <see cref="DicomSR.DocumentTypeNameMaps"/>
    /// </summary>
    public class DocumentTypeNameMap
    {
      /// <summary>Тип SR-документа в кодах DCMTK</summary>
      public E_DocumentType Type;
      public string SOPClassUID;
      /// <summary>Указывает, отнести ли SR документ к оборудованию information object definitions (IODs), входящих в Enhanced Equipment Module</summary>
      public bool EnhancedEquipmentModule; 
      public string Modality;
      /// <summary>Тип SR документа</summary>
      public string ReadableName;

      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="type">Тип SR-документа в кодах DCMTK</param>
      /// <param name="sopClassUID">Код типа SR документа</param>
      /// <param name="enhancedEquipmentModule">Признак, отнести ли SR документ к оборудованию information object definitions (IODs),
      /// входящих в Enhanced Equipment Module</param>
      /// <param name="modality">Название устройства, который к нему относится</param>
      /// <param name="readableName">Тип SR документа</param>
      public DocumentTypeNameMap(E_DocumentType type, string sopClassUID, bool enhancedEquipmentModule, string modality, string readableName)
      {
        Type = type;
        SOPClassUID = sopClassUID;
        EnhancedEquipmentModule = enhancedEquipmentModule;
        Modality = modality;
        ReadableName = readableName;
      }
    }

    /// <summary>
    /// Структура для хранения <see cref="DicomSR.ValueTypeNameMaps"/>
    /// </summary>
    public class ValueTypeNameMap
    {
      /// <summary>
      /// Код типа
      /// </summary>
      public E_ValueType Type;
      /// <summary>
      /// Определенный термин
      /// </summary>
      public string DefinedTerm;
      /// <summary>
      /// Имя XML-тэга
      /// </summary>
      public string XMLTagName;
      /// <summary>
      /// Отображаемое имя
      /// </summary>
      public string ReadableName;

      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="type">Код типа</param>
      /// <param name="definedTerm">Определенный термин</param>
      /// <param name="xmlTagName">Имя XML-тэга</param>
      /// <param name="readableName">Отображаемое имя</param>
      public ValueTypeNameMap(E_ValueType type, string definedTerm, string xmlTagName, string readableName)
      {
        Type = type;
        DefinedTerm = definedTerm;
        XMLTagName = xmlTagName;
        ReadableName = readableName;
      }
    }

    /// <summary>
    /// Структура для хранения <see cref="DicomSR.RelationshipTypeNameMaps"/>
    /// </summary>
    public class RelationshipTypeNameMap
    {
      /// <summary>
      /// Код типа
      /// </summary>
      public E_RelationshipType Type;
      /// <summary>
      /// Определенный термин
      /// </summary>
      public string DefinedTerm;
      /// <summary>
      /// Отображаемое имя
      /// </summary>
      public string ReadableName;

      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="type">Код типа</param>
      /// <param name="definedTerm">Определенный термин</param>
      /// <param name="readableName">Отображаемое имя</param>
      public RelationshipTypeNameMap(E_RelationshipType type, string definedTerm, string readableName)
      {
        Type = type;
        DefinedTerm = definedTerm;
        ReadableName = readableName;
      }
    }

    /// <summary>
    /// Структура для хранения <see cref="DicomSR.ContinuityOfContentNameMaps"/>
    /// </summary>
    public class ContinuityOfContentNameMap
    {
      /// <summary>
      /// Код типа непрерывности контента
      /// </summary>
      public E_ContinuityOfContent Type;
      /// <summary>
      /// Перечисленные значения
      /// </summary>
      public string EnumeratedValue;
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="type">Код типа непрерывности контента</param>
      /// <param name="enumeratedValue">Перечисленные значения</param>
      public ContinuityOfContentNameMap(E_ContinuityOfContent type, string enumeratedValue)
      {
        Type = type;
        EnumeratedValue = enumeratedValue;
      }
    }

    /// <summary>
    /// Структура для хранения <see cref="DicomSR.GraphicTypeNameMaps"/>
    /// </summary>
    public class GraphicTypeNameMap
    {
      /// <summary>
      /// Код типа 
      /// </summary>
      public E_GraphicType Type;
      /// <summary>
      /// Перечисленные значения
      /// </summary>
      public string EnumeratedValue;
      /// <summary>
      /// Отображаемое имя
      /// </summary>
      public string ReadableName;

      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="type">Код типа </param>
      /// <param name="enumeratedValue">Перечисленные значения</param>
      /// <param name="readableName">Отображаемое имя</param>
      public GraphicTypeNameMap(E_GraphicType type, string enumeratedValue, string readableName)
      {
        Type = type;
        EnumeratedValue = enumeratedValue;
        ReadableName = readableName;
      }
    }

    /// <summary>
    /// Структура для хранения <see cref="DicomSR.GraphicType3DNameMaps"/>
    /// </summary>
    public class GraphicType3DNameMap
    {
      /// <summary>
      /// Код типа 
      /// </summary>
      public E_GraphicType3D Type;
      /// <summary>
      /// Перечисленные значения
      /// </summary>
      public string EnumeratedValue;
      /// <summary>
      /// Отображаемое имя
      /// </summary>
      public string ReadableName;

      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="type">Код типа</param>
      /// <param name="enumeratedValue">Перечисленные значения</param>
      /// <param name="readableName">Отображаемое имя</param>
      public GraphicType3DNameMap(E_GraphicType3D type, string enumeratedValue, string readableName)
      {
        Type = type;
        EnumeratedValue = enumeratedValue;
        ReadableName = readableName;
      }
    }

    /// <summary>
    /// Структура для хранения  <see cref="DicomSR.TemporalRangeTypeNameMaps"/>
    /// </summary>
    public class TemporalRangeTypeNameMap
    {
      /// <summary>
      /// Код типа 
      /// </summary>
      public E_TemporalRangeType Type;
      /// <summary>
      /// Перечисленные значения
      /// </summary>
      public string EnumeratedValue;
      /// <summary>
      /// Отображаемое имя
      /// </summary>
      public string ReadableName;

      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="type">Код типа</param>
      /// <param name="enumeratedValue">Перечисленные значения</param>
      /// <param name="readableName">Отображаемое имя</param>
      public TemporalRangeTypeNameMap(E_TemporalRangeType type, string enumeratedValue, string readableName)
      {
        Type = type;
        EnumeratedValue = enumeratedValue;
        ReadableName = readableName;
      }
    }

    /// <summary>
    /// Класс дерева документа типа Dicom-SR
    /// </summary>
    public class DocumentTree
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <param name="documentType">Тип документа</param>
      public DocumentTree(DcmDataset dataset, E_DocumentType documentType)
      {
        // Получаем тип корневого узла (а тип документа можно получить через DicomSR.SOPClassUID)
        string valueType = getStringTagValue(dataset, (uint)E_DatasetTag.DT_CK_ValueType); // Тип значения
        var valueMap = ValueTypeNameMaps.FirstOrDefault(t => t.DefinedTerm == valueType);
        // Верно для Dicom 3.0 Structured Report IODs, in which the root node of the content tree is always 
        // a container node with Description equal to the scheme designator of the document title and a ValueType equal to ‘CONTAINER.
        if (valueMap == null || valueMap.Type != E_ValueType.VT_Container)
        {
          return;
        }

        // The root is created as SEPARATE before reading, and readContentItem then replaces that
        // with the dataset's value. The result of Read is not used, so a partly read tree is still
        // kept.
        RootNode = new DSRContainerTreeNode(E_RelationshipType.RT_isRoot, E_ContinuityOfContent.COC_Separate);
        RootNode.Read(dataset);
      }

      /// <summary>
      /// Свойство доступа к корневому узлу
      /// </summary>
      public DSRDocumentTreeNode RootNode { get; private set; }
    }

    #region Для обработки содержимого документа DICOM-SR
    /// <summary>
    /// Класс для хранения кодов кодирования
    /// </summary>
    public class SRCodingScheme
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="data">Исходные данные</param>
      public SRCodingScheme(DcmItem data)
      {
        CodingSchemeRegistry = getStringTagValue(data, (uint)E_DatasetTag.DT_CodingSchemeRegistry);
        CodingSchemeUID = getStringTagValue(data, (uint)E_DatasetTag.DT_CodingSchemeUID);
        CodingSchemeExternalID = getStringTagValue(data, (uint)E_DatasetTag.DT_CodingSchemeExternalID);
        CodingSchemeName = getStringTagValue(data, (uint)E_DatasetTag.DT_CodingSchemeName);
        CodingSchemeVersion = getStringTagValue(data, (uint)E_DatasetTag.DT_CodingSchemeVersion);
        ResponsibleOrganization = getStringTagValue(data, (uint)E_DatasetTag.DT_CodingSchemeResponsibleOrganization);
      }

      /// <summary>Идентификатор схемы кодирования, от которой получен код, используемый идентификатора объекта</summary>
      public string CodingSchemeRegistry { get; private set; }

      /// <summary>Уникальный идентификатор схемы кодирования</summary>
      public string CodingSchemeUID { get; private set; }

      /// <summary>Отображаемый внешний тег схемы кодирования</summary>
      public string CodingSchemeExternalID { get; private set; }

      /// <summary>Назначенное имя схемы кодирования</summary>
      public string CodingSchemeName { get; private set; }

      /// <summary>Версия схемы кодирования</summary>
      public string CodingSchemeVersion { get; private set; }

      /// <summary>Ответственная организация схемы кодирования</summary>
      public string ResponsibleOrganization { get; private set; }
    }

    /// <summary>
    /// Класс для хранения Referenced Instance Sequence
    /// </summary>
    public class SRReferencedSOP
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="data">Исходные данные</param>
      public SRReferencedSOP(DcmItem data)
      {
        ReferencedSOPClassUID = getStringTagValue(data, (uint)E_DatasetTag.DT_ReferencedSOPClassUID);
        ReferencedSOPInstanceUID = getStringTagValue(data, (uint)E_DatasetTag.DT_ReferencedSOPInstanceUID);
      }

      /// <summary>Объявленной уникальный идентификатор IOD экземпляра</summary>
      public string ReferencedSOPClassUID { get; private set; }

      /// <summary>Уникальный идентификатор экземпляра, ссылающегося на продублированную информацию</summary>
      public string ReferencedSOPInstanceUID { get; private set; }
    }

    /// <summary>
    /// Класс для хранения Referenced Series Sequence
    /// </summary>
    public class SRReferencedSeriesSequence
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="data">Исходные данные</param>
      public SRReferencedSeriesSequence(DcmItem data)
      {
        SeriesInstanceUID = getStringTagValue(data, (uint)E_DatasetTag.DT_SeriesInstanceUID);
        RetrieveAETitle = getStringTagValue(data, (uint)E_DatasetTag.DT_RetrieveAETitle);
        StorageMediaFileSetID = getStringTagValue(data, (uint)E_DatasetTag.DT_StorageMediaFileSetID);
        StorageMediaFileSetUID = getStringTagValue(data, (uint)E_DatasetTag.DT_StorageMediaFileSetUID);

        DcmSequenceOfItems refSOPSeq = null;
        // ReferencedSOPs stays null when the sequence is absent.
        if (data.findAndGetSequence(new DcmTagKey((uint)E_DatasetTag.DT_ReferencedSOPSeq), ref refSOPSeq).good())
        {
          ReferencedSOPs = new List<SRReferencedSOP>(); // Инициализация списка
          for (uint i = 0; i < refSOPSeq.card(); i++)
          {
            DcmItem item = refSOPSeq.getItem(i);
            if (item != null)
            {
              ReferencedSOPs.Add(new SRReferencedSOP(item));
            }
          }
        }
      }

      /// <summary>Уникальный идентификатор экземпляра</summary>
      public string SeriesInstanceUID { get; private set; }

      /// <summary>Назначенный объём передачи для экземпляра</summary>
      public string RetrieveAETitle { get; private set; }

      /// <summary>Идентификатор хранимой медиа-группы, содержащей этот экземпляр</summary>
      public string StorageMediaFileSetID { get; private set; }

      /// <summary>Уникальный идентификатор хранимой медиа-группы, содержащий этот экземпляр</summary>
      public string StorageMediaFileSetUID { get; private set; }

      /// <summary>Список Referenced Instance Sequence</summary>
      public List<SRReferencedSOP> ReferencedSOPs { get; private set; } // Список Referenced Instance Sequence 
    }

    /// <summary>
    /// Класс для хранения заключения DSRSOPInstanceReferenceList
    /// </summary>
    public class DSRSOPInstanceReferenceList
    {
      /// <summary>
      /// Структура данных в классе <see cref="DicomSR.DSRSOPInstanceReferenceList"/>
      /// </summary>
      public class InstanceStruct
      {
        /// <summary>
        /// Объявленной уникальный идентификатор IOD для продублированного экземпляра
        /// </summary>
        public string SOPClassUID;
        /// <summary>
        /// Уникальный идентификатор экземпляра, относящегося к объекту продублированной информации
        /// </summary>
        public string InstanceUID;
      }

      /// <summary>
      /// Структура данных в классе <see cref="DicomSR.DSRSOPInstanceReferenceList"/>
      /// </summary>
      public class SeriesStruct
      {
        /// <summary>
        /// Уникальный идентификатор группы для второй версии DICOM
        /// </summary>
        public string SeriesUID;
        /// <summary>
        /// Объём передачи только для второй версии DICOM
        /// </summary>
        public string RetrieveAETitle;
        /// <summary>
        /// Незначительное улучшение имени только для второй версии DICOM
        /// </summary>
        public string StorageMediaFileSetID;
        /// <summary>
        /// Уникальный идентификатор хранимой медиа-группы только для второй версии DICOM
        /// </summary>
        public string StorageMediaFileSetUID;
        /// <summary>
        /// Список параметров типа <see cref="DicomSR.DSRSOPInstanceReferenceList.InstanceStruct"/>
        /// </summary>
        public List<InstanceStruct> InstanceList;

        /// <summary>
        /// Чтение параметра типа <see cref="DicomSR.DSRSOPInstanceReferenceList.SeriesStruct"/>
        /// </summary>
        /// <param name="dataset">Исходные данные</param>
        /// <returns>Возвращаемое значение</returns>
        public bool Read(DcmItem dataset)
        {
          // RetrieveAETitle эта <see cref="DicomSR.DSRSOPInstanceReferenceList"/> имеет кратность 1-n и E_Condition.EC_Optional, поэтому игнорируем проверку searchCond
          string tmp; // RetrieveAETitle эта <see cref="DicomSR.DSRSOPInstanceReferenceList"/> не является обязательным параметром
          getAndCheckStringValueFromDataset(dataset, (uint)E_DatasetTag.DT_RetrieveAETitle, "1-n", "3", out tmp);
          RetrieveAETitle = tmp;

          // StorageMediaFileSetID эта <see cref="DicomSR.DSRSOPInstanceReferenceList"/> и StorageMediaFileSetUID эта <see cref="DicomSR.DSRSOPInstanceReferenceList"/> должны очищаться одновременно
          getAndCheckStringValueFromDataset(dataset, (uint)E_DatasetTag.DT_StorageMediaFileSetID, "1", "3", out tmp);
          StorageMediaFileSetID = tmp;
          getAndCheckStringValueFromDataset(dataset, (uint)E_DatasetTag.DT_StorageMediaFileSetUID, "1", "3", out tmp);
          StorageMediaFileSetUID = tmp;

          // Инициализация образца списка
          DcmSequenceOfItems instanceSeq = null; // имеет кратность 1-n и E_Condition.EC_Required 
          OFCondition searchCond = dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_ReferencedSOPSeq), ref instanceSeq);
          // InstanceList stays null when the sequence is missing or fails the check. Items lacking
          // either UID are skipped.
          if (checkElementValue(instanceSeq, "1-n", "1", searchCond))
          {
            uint card = instanceSeq.card();
            InstanceList = new List<InstanceStruct>();
            for (uint j = 0; j < card; j++)
            {
              DcmItem item = instanceSeq.getItem(j);
              string sopClassUID = null;
              string instanceUID = null;
              if (item != null)
              {
                if (getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_ReferencedSOPClassUID, "1", "1", out sopClassUID).good())
                {
                  if (getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_ReferencedSOPInstanceUID, "1", "1", out instanceUID).good())
                  {
                    InstanceList.Add(new InstanceStruct() { SOPClassUID = sopClassUID, InstanceUID = instanceUID });
                  }
                }
              }
            }
          }

          // Always true, whatever was read.
          return true;
        }
      }

      /// <summary>
      /// Группа данных в классе DSRSOPInstanceReferenceList
      /// </summary>
      public class StudyStruct
      {
        /// <summary>
        /// Уникальный идентификатор группы
        /// </summary>
        public string StudyUID;
        /// <summary>
        /// Список параметров типа <see cref="DicomSR.DSRSOPInstanceReferenceList.SeriesStruct"/>
        /// </summary>
        public List<SeriesStruct> SeriesList;

        /// <summary>
        /// Чтение исходных данных параметра типа <see cref="DicomSR.DSRSOPInstanceReferenceList.StudyStruct"/>
        /// </summary>
        /// <param name="dataset">Исходные данные</param>
        /// <returns>Возвращаемое значение</returns>
        public bool Read(DcmItem dataset)
        {
          DcmSequenceOfItems seriesSeq = null;
          OFCondition searchCond = dataset.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_ReferencedSeriesSeq), ref seriesSeq);
          // SeriesList stays null when the sequence is missing. Only series with a Series Instance
          // UID are added, and each one is added before its own instances are read.
          if (checkElementValue(seriesSeq, "1-n", "1", searchCond))
          {
            uint card = seriesSeq.card();
            SeriesList = new List<SeriesStruct>();
            for (uint j = 0; j < card; j++)
            {
              DcmItem item = seriesSeq.getItem(j);
              string seriesUID;
              if (item != null && getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_SeriesInstanceUID, "1", "1", out seriesUID).good())
              {
                SeriesStruct series = new SeriesStruct() { SeriesUID = seriesUID };
                SeriesList.Add(series);
                series.Read(item);
              }
            }
          }

          return true;
        }
      }

      /// <summary>Группы параметров <see cref="DicomSR.DSRSOPInstanceReferenceList"/></summary>
      public List<StudyStruct> StudyList;

      /// <summary>
      /// Чтение параметра типа <see cref="DicomSR.DSRSOPInstanceReferenceList"/>
      /// </summary>
      /// <param name="dataset">Исходные данные</param>
      /// <param name="tag">Тэг типа Referenced элемента <see cref="DicomSR.DSRSOPInstanceReferenceList"/></param>
      /// <returns>Возвращаемое значение</returns>
      public bool Read(DcmItem dataset, uint tag)
      {
        DcmSequenceOfItems studySeq = null;
        OFCondition searchCond = dataset.findAndGetSequence(new DcmTag(tag), ref studySeq);
        // StudyList stays null when the sequence is missing, which is how CreateImages tells that
        // there is nothing to draw. Studies without a Study Instance UID are skipped.
        if (checkElementValue(studySeq, "1-n", "1C", searchCond))
        {
          uint card = studySeq.card();
          StudyList = new List<StudyStruct>();
          for (uint i = 0; i < card; i++)
          {
            DcmItem item = studySeq.getItem(i);
            string studyUID;
            if (item != null && getAndCheckStringValueFromDataset(item, (uint)E_DatasetTag.DT_StudyInstanceUID, "1", "1", out studyUID).good())
            {
              var study = new StudyStruct() { StudyUID = studyUID };
              study.Read(item);
              StudyList.Add(study);
            }
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Класс для хранения Current Requested Procedure Evidence или Referenced Series Sequence
    /// </summary>
    public class SRInstanceReferenceList
    {
      /// <summary>
      /// Конструктор класса
      /// </summary>
      /// <param name="data">Исходные данные</param>
      public SRInstanceReferenceList(DcmItem data)
      {
        StudyInstanceUID = getStringTagValue(data, (uint)E_DatasetTag.DT_StudyInstanceUID);

        DcmSequenceOfItems refSeriesSeq = null;
        // ReferencedSeries stays null when the sequence is absent.
        if (data.findAndGetSequence(new DcmTag((uint)E_DatasetTag.DT_ReferencedSeriesSeq), ref refSeriesSeq).good())
        {
          ReferencedSeries = new List<SRReferencedSeriesSequence>(); // Создание экземпляра
          for (uint j = 0; j < refSeriesSeq.card(); j++)
          {
            DcmItem item = refSeriesSeq.getItem(j);
            if (item != null)
            {
              ReferencedSeries.Add(new SRReferencedSeriesSequence(item));
            }
          }
        }
      }

      /// <summary>Уникальный идентификатор группы</summary>
      public string StudyInstanceUID { get; private set; }
      public List<SRReferencedSeriesSequence> ReferencedSeries;
    }

    /// <summary>
    /// Класс для хранения Verifying Observer Sequence
    /// </summary>
    public class VerifyingObserver
    {
      /// <summary>Время верификации</summary>
      public string DateTime;
      /// <summary>Имя верифицированного наблюдателя</summary>
      public string Name;
      /// <summary>Тип верифицированного наблюдателя</summary>
      public DSRCodedEntryValue Code;
      /// <summary>Организация верифицированного наблюдателя</summary>
      public string Organization;
    }
    #endregion Для обработки содержимого документа DICOM-SR

    #endregion Классы данных
  }
}

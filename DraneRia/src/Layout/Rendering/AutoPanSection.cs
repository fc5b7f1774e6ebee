/*
 * Reads an application configuration section of modality elements. Each modality has a required
 * name and pan type, an optional text info attribute, and a default collection of named DICOM tag
 * elements, each carrying a value string. The configuration runtime builds each collection through
 * CreateNewElement and stores its elements by the key from GetElementKey. Callers then look up
 * modalities or tags by name with the string indexers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace DraneRia.Layout.Rendering
{
    public class AutoPanSection : ConfigurationSection
    {
        /// <summary>
        /// The empty property name makes the modality elements direct children of the section
        /// element rather than children of a named wrapper element.
        /// </summary>
        [ConfigurationPropertyAttribute("", IsDefaultCollection = true)]
        public ModalityCollection Modalities => base[""] as ModalityCollection;

        public class Modality : ConfigurationElement
        {
            private const string ElementName = "name";
            private const string PanTypeAttributeName = "pan";
            private const string TextInfoAttributeName = "textInfo";

            [ConfigurationPropertyAttribute(ElementName, IsRequired = true)]
            public string Name => (string)this[ElementName];

            [ConfigurationPropertyAttribute(PanTypeAttributeName, IsRequired = true)]
            public string PanType => (string)this[PanTypeAttributeName];

            [ConfigurationPropertyAttribute(TextInfoAttributeName, IsRequired = false)]
            public string TextInfo => (string)this[TextInfoAttributeName];

            /// <summary>
            /// As with the section, the tags appear directly inside the modality element.
            /// </summary>
            [ConfigurationPropertyAttribute("", IsDefaultCollection = true)]
            public DicomTagCollection DicomTags => base[""] as DicomTagCollection;
        }

        [ConfigurationCollection(typeof(DicomTag), AddItemName = "modality")]
        public class ModalityCollection : ConfigurationElementCollection
        {
            protected override ConfigurationElement CreateNewElement()
            {
                return new Modality();
            }

            /// <summary>
            /// Anonymous types compare by value, so the key is the name and pan type together; two
            /// modalities may share a name as long as their pan types differ.
            /// </summary>
            protected override object GetElementKey(ConfigurationElement element)
            {
                return new { ((Modality)element).Name, ((Modality)element).PanType };
            }

            /// <summary>
            /// Returns every modality whose name matches, case-insensitive under the current
            /// culture, because several can share a name. When nothing matches, the result is an
            /// empty sequence, not null.
            /// </summary>
            public IEnumerable<Modality> this[string value]
            {
                get => Enumerable
                    .Cast<object>(this)
                    .Select(variable => variable as Modality)
                    .Where(modality => modality != null && string.Equals(modality.Name, value, StringComparison.CurrentCultureIgnoreCase));
            }
        }

        /// <summary>
        /// A tag entry has a required name and a required value; only the name is the key.
        /// </summary>
        public class DicomTag : ConfigurationElement
        {
            private const string Key = "name";
            private const string Value = "value";

            [ConfigurationPropertyAttribute(Key, IsRequired = true, IsKey = true)]
            public string Name => (string)this[Key];

            [ConfigurationPropertyAttribute(Value, IsRequired = true, IsKey = false)]
            public string Values => (string)this[Value];
        }

        [ConfigurationCollection(typeof(DicomTag), AddItemName = "dicomTag")]
        public class DicomTagCollection : ConfigurationElementCollection
        {
            protected override ConfigurationElement CreateNewElement()
            {
                return new DicomTag();
            }

            protected override object GetElementKey(ConfigurationElement element)
            {
                // Keyed by name alone, so within one modality the tag names identify the entries.
                return ((DicomTag)element).Name;
            }

            /// <summary>
            /// Returns the first tag whose name matches, case-insensitive under the current
            /// culture, or null when there is none, so callers must check for null.
            /// </summary>
            public DicomTag this[string value]
            {
                get => Enumerable
                    .Cast<object>(this)
                    .Select(variable => variable as DicomTag)
                    .FirstOrDefault(dicomTag => dicomTag != null && string.Equals(dicomTag.Name, value, StringComparison.CurrentCultureIgnoreCase));
            }
        }
    }
}

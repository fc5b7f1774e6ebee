using System;

namespace CyveRia
{
    public class TextInsertionCriteria
    {
        /// <summary>
        /// El espaciado post-puntuacion entre oraciones.
        /// El valor por defecto es 1.
        /// </summary>
        public const int DEFAULT_NUM_SPACES_AFTER_SENTENCE = 1;

        /// <summary>
        /// Conjunto de caracteres de nueva linea entre parrafos.
        /// </summary>
        public const int DEFAULT_NUM_NEW_LINES_AFTER_PARAGRAPH = 1;

        /// <summary>
        /// Conjunto de espacios entre elementos de lista
        /// </summary>
        public const int DEFAULT_NUM_SPACES_AFTER_LISTITEM = 1;

        public int[] LeftQuotes { get; private set; }
        public int[] RightQuotes { get; private set; }

        public bool IsContextFromUnsupportedTextEditor { get; set; }

        public bool IsAutoCapitalizationEnabled { get; set; }
        public bool IsAutoSpacingEnabled { get; set; }
        public bool IsAutoAdjustmentEnabled
        {
            get
            {
                return IsAutoCapitalizationEnabled || IsAutoSpacingEnabled;
            }
        }

        public bool AutoCapExistingTextAfterPeriod { get; set; }
        public bool AutoLowercaseTextPreviouslyAtBeginOfSentence { get; set; }


        /// <summary>
        /// Gets the actual text being inserted at the current position
        /// </summary>
        public string InsertText { get; private set; }


        private string _adjustedInsertText;

        /// <summary>
        /// Gets/sets the text being inserted after all auto adjustments
        /// </summary>
        public string AdjustedInsertText
        {
            // The getter has three sources: the raw text when no adjustment runs, the stored value
            // for unsupported editors, otherwise the joined per-word adjusted values.
            get
            {
                // Force it to use InsertText when no adjustment, since it doesn't modify InsertTextWords
                if (!IsAutoAdjustmentEnabled)
                    return InsertText;

                // With adjustment on but no words, for example whitespace-only input without a
                // word splitter, the result is empty even if InsertText is not.
                if (!HasInsertTextWords)
                    return string.Empty;

                if (IsContextFromUnsupportedTextEditor)
                    return _adjustedInsertText;

                // Words are joined without separators, so any spacing must already be inside each
                // AdjustedValue.
                string result = string.Empty;
                foreach (Text word in InsertTextWords)
                {
                    result += word.AdjustedValue;
                }
                return result;
            }
            set
            {
                // Only unsupported editors keep a stored value; elsewhere the text is always
                // derived from the words, so setting it is rejected.
                if(!IsContextFromUnsupportedTextEditor)
                    throw new InvalidOperationException("Cannot set AdjustedInsertText unless IsContextFromUnsupportedTextEditor==true");

                _adjustedInsertText = value;
            }
        }

        /// <summary>
        /// Gets the words being inserted at the current position
        /// </summary>
        public Text[] InsertTextWords { get; set; }

        public bool HasInsertTextWords
        {
            get
            {
                return InsertTextWords != null && InsertTextWords.Length >= 1;
            }
        }


        // The text before the current insertion position
        public Text LeftContext { get; private set; }

        // The text after the current insertion position
        public Text RightContext { get; private set; }

        /// <summary>
        /// The conjunction of spaces after a sentence ending in punctuation.
        /// Defaults to DEFAULT_NUM_SPACES_AFTER_SENTENCE.
        /// </summary>
        public int NumSpacesAfterSentence { get; set; }

        /// <summary>
        /// The conjunction of newlines after a paragraph.
        /// Defaults to DEFAULT_NUM_NEW_LINES_AFTER_PARAGRAPH.
        /// </summary>
        public int NumNewLinesAfterParagraph { get; set; }

        /// <summary>
        /// The number of spaces after a bullet or number.
        /// Defaults to DEFAULT_NUM_SPACES_AFTER_LISTITEM.
        /// </summary>
        public int NumSpacesAfterListItem { get; set; }

        public delegate string[] GetWordsDelegate(string text);


        public TextInsertionCriteria(string insertText)
            : this(insertText, null, string.Empty, string.Empty, null, null)
        {
        }

        public TextInsertionCriteria(string insertText, GetWordsDelegate getWords, string leftContext, string rightContext)
            : this(insertText, getWords, leftContext, rightContext, null, null)
        {
        }

        public TextInsertionCriteria(string insertText, GetWordsDelegate getWords, 
                                     string leftContext, string rightContext, 
                                     int[] leftQuotes, int[] rightQuotes)
        {
            // Now need to manually set this to be true if it should be by default
            IsContextFromUnsupportedTextEditor = false;
            IsAutoCapitalizationEnabled = true;
            IsAutoSpacingEnabled = true;

            // The words are built from the text after quote replacement, so the quote positions
            // must index the original text.
            SetInsertText(insertText, leftContext, getWords, leftQuotes, rightQuotes);

            SetLeftContext(leftContext);
            SetRightContext(rightContext);

            NumSpacesAfterSentence = DEFAULT_NUM_SPACES_AFTER_SENTENCE;
            NumNewLinesAfterParagraph = DEFAULT_NUM_NEW_LINES_AFTER_PARAGRAPH;
            NumSpacesAfterListItem = DEFAULT_NUM_SPACES_AFTER_LISTITEM;
        }

        public void SetInsertText(string text, string leftText, GetWordsDelegate getWords, int[] leftQuotes, int[] rightQuotes)
        {
            // Each position must be inside the text, or the array write throws; a position in both
            // lists ends with the right quote because those are written last.
            if (leftQuotes != null || rightQuotes != null)
            {
                // replace quotes at the given positions with typographic quotes to get proper TextInserter behaviors
                char[] newStr = text.ToCharArray();
                if (leftQuotes != null)
                {
                    foreach (int loc in leftQuotes)
                    {
                        newStr[loc] = '“';
                    }
                }
                if (rightQuotes != null)
                {
                    foreach (int loc in rightQuotes)
                    {
                        newStr[loc] = '”';
                    }
                }
                text = new string(newStr);
            }

            InsertText = text;
            InsertTextWords = null;
            LeftQuotes = leftQuotes;
            RightQuotes = rightQuotes;
           
            // The splitter's result is used as it stands, so a null array throws here and empty
            // strings become words.
            if (getWords != null)
            {
                string[] words = getWords(text);
                InsertTextWords = new Text[words.Length];
                for (int i = 0; i < words.Length; i++)
                    InsertTextWords[i] = new Text(words[i]);
            }
            else
            {
                // There should only be at most 1 word if it's not from dictation
                text = (text ?? string.Empty).Trim(' ');
                if (!string.IsNullOrEmpty(text))
                    InsertTextWords = new Text[] { new Text(text) };
            }
        }

        public void SetLeftContext(string text)
        {
            // An existing Text object is reused and reset, so callers holding a reference see the
            // new value.
            if (LeftContext == null)
                LeftContext = new Text(text);
            else
                LeftContext.Initialize(text);
        }

        public void SetRightContext(string text)
        {
            if (RightContext == null)
                RightContext = new Text(text);
            else
                RightContext.Initialize(text);
        }

        /// <summary>
        /// Makes line breaks visible as the two-character sequences \r and \n; null gives an empty
        /// string.
        /// </summary>
        public static string EscapeCRLF(string text)
        {
            if (text == null)
                return string.Empty;
            return text.Replace("\r", @"\r").Replace("\n", @"\n");
        }

        public class Text
        {
            /// <summary>
            /// This single shared instance has settable members, so changing it affects every user
            /// of Text.Empty.
            /// </summary>
            public static Text Empty = new Text(string.Empty);

            public string Value { get; private set; }


            /// <summary>
            /// The value after all criteria have been applied, which may have a different format than Value.
            /// </summary>
            public string AdjustedValue { get; set; }

            public bool IsEndOfSentence { get; set; }
            public bool CanUpperCaseNextWord { get; set; }
            public bool CanLowerCaseNextWord { get; set; }

            public Text(string value)
            {
                Initialize(value);
            }

            /// <summary>
            /// Resetting clears IsEndOfSentence and restores AdjustedValue but leaves both
            /// CanUpperCaseNextWord and CanLowerCaseNextWord as they were.
            /// </summary>
            public void Initialize(string value)
            {
                Value = value;
                AdjustedValue = value;
                IsEndOfSentence = false;
            }
        }
    }
}

/*
 * Defines the abstract base for driving a text target through editing, selection, navigation,
 * field, formatting, clipboard and scrolling commands. Every public command follows the same path:
 * it wraps its work in a lambda and passes it to ExecuteMethod, the lambda takes the instance lock
 * _syncOps, and inside the lock it calls a matching protected virtual Do* hook. Most Do* hooks
 * throw NotSupportedException, so a subclass supports a command only by overriding its hook.
 * DoGetContext builds its result by calling four other hooks, DoCancelTransfer delegates to
 * EnsureDictationWindowHasFocus, and DoSendKeys and DoSendFdKeys do nothing. The public layout and
 * spacing properties are plain settings that this class stores but never reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CyveRia
{
    /// <summary>
    /// Public commands are thin and sealed in behaviour; all real work lives in the overridable Do*
    /// hooks, which run one at a time per instance because each public wrapper holds _syncOps while
    /// calling them.
    /// </summary>
    public abstract class ApplicationBase
    {
        /// <summary>
        /// Re-reads SettingKeys.FieldCommandsRemoveSelectedFieldBrackets on every access rather
        /// than caching it, so subclasses see the current setting each time they consult it; being
        /// static, it is the same for all instances.
        /// </summary>
        protected static bool FieldCommandsRemoveSelectedFieldBrackets
        {
            get
            {
                return SettingKeys.FieldCommandsRemoveSelectedFieldBrackets;
            }
        }

        /// <summary>
        /// These auto-properties are settings for subclasses and callers; nothing in this class
        /// reads them, so their effect comes entirely from the Do* overrides that consult them.
        /// </summary>
        public bool IsAutoSpacingEnabled { get; set; }
        public bool AutoCapExistingTextAfterPeriod { get; set; }
        public bool AutoLowercaseTextPreviouslyAtBeginOfSentence { get; set; }
        public string CaretPos { get; set; }
        public int NumNewLinesAfterParagraph { get; set; }
        public int NumSpacesAfterSentence { get; set; }
        public int NumSpacesAfterListItem { get; set; }
        public bool IsAutoCapitalizationEnabled { get; set; }
        public bool ExplicitAutoCapitalizationEnabled { get; set; }

        /// <summary>
        /// Single per-instance lock shared by every public command, so two commands on the same
        /// instance never run their Do* hooks at the same time. Monitor locks are reentrant, so a
        /// hook that calls another public command on the same thread nests instead of deadlocking.
        /// </summary>
        readonly object _syncOps = new object();

        /// <summary>
        /// Defaults are two spaces after a sentence, two new lines after a paragraph and one space
        /// after a list item, with auto-capitalization and auto-spacing on. All other bools start
        /// false and CaretPos starts null.
        /// </summary>
        protected ApplicationBase()
        {
            NumSpacesAfterSentence = 2;
            NumNewLinesAfterParagraph = 2;
            NumSpacesAfterListItem = 1;
            IsAutoCapitalizationEnabled = true;
            IsAutoSpacingEnabled = true;
        }

        /// <summary>
        /// Adapts a void action to the Func&lt;bool&gt; overload, so the single virtual
        /// ExecuteMethod&lt;T&gt; is the only place a subclass must override to affect every
        /// command; the true it returns is discarded.
        /// </summary>
        void ExecuteMethod(Action method)
        {
            ExecuteMethod(() => { method(); return true; });
        }
        /// <summary>
        /// The base version just runs the delegate on the calling thread and lets any exception,
        /// including NotSupportedException from an unoverridden hook, reach the caller. Because
        /// every public command passes through here, an override can add behaviour around all
        /// commands at once, and the _syncOps lock is taken inside the delegate on whatever thread
        /// the override runs it.
        /// </summary>
        protected virtual T ExecuteMethod<T>(Func<T> method)
        {
            return method();
        }

        /// <summary>
        /// Returns the surrounding text as a Context built by DoGetContext under the lock; the word
        /// counts are passed through unchecked, so zero or negative values are handled however the
        /// context hooks decide.
        /// </summary>
        public Context GetContext(int leftWordCount, int rightWordCount)
        {
            return ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    return DoGetContext(leftWordCount, rightWordCount);
                }
            });
        }

        /// <summary>
        /// Inserts text with empty left and right context and with the same string as both original
        /// and adjusted text. It goes through InsertText, so it gets the 4 and 1 word counts and
        /// the bullet replacement, and it discards the Context that comes back.
        /// </summary>
        public void InsertSimpleText(string text)
        {
            InsertText(string.Empty, string.Empty, text, text, string.Empty, string.Empty);
        }

        /// <summary>
        /// Uses fixed counts of 4 words to the left and 1 to the right for the Context returned
        /// after the insert; callers that need other counts use InsertText2 directly.
        /// </summary>
        public Context InsertText(string leftContext, string adjustedLeftContext, string text, string adjustedText, string rightContext, string adjustedRightContext)
        {
            return InsertText2(leftContext, adjustedLeftContext, text, adjustedText,
                               rightContext, adjustedRightContext,
                               leftWordCount: 4, rightWordCount: 1);
        }

        /// <summary>
        /// The one insert path that normalizes its input before reaching the hook: nulls become
        /// empty strings and bullets are replaced in the text, then DoInsertText2 runs under the
        /// lock and its Context is returned.
        /// </summary>
        public Context InsertText2(string leftContext, string adjustedLeftContext, string originalText, string adjustedText, string rightContext, string adjustedRightContext, int leftWordCount, int rightWordCount)
        {
            return ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    // Turning every null into an empty string means the Replace calls below cannot
                    // throw and DoInsertText2 overrides never receive null for any of the six
                    // strings.
                    leftContext = leftContext ?? "";
                    adjustedLeftContext = adjustedLeftContext ?? "";
                    originalText = originalText ?? "";
                    adjustedText = adjustedText ?? "";
                    rightContext = rightContext ?? "";
                    adjustedRightContext = adjustedRightContext ?? "";

                    // The setting is read fresh on each insert. When it is null or empty the
                    // bullet character is left as is; otherwise every bullet in both text strings
                    // is swapped, for example with "-" the text "• item" becomes "- item". The
                    // four context strings are not changed.
                    var replacementCharacter = SettingKeys.ReplaceBulletChar;
                    if (!string.IsNullOrEmpty(replacementCharacter))
                    {
                        originalText = originalText.Replace("•", replacementCharacter);
                        adjustedText = adjustedText.Replace("•", replacementCharacter);
                    }

                    // The base DoInsertText2 throws NotSupportedException, so this returns only
                    // when a subclass overrides it.
                    return DoInsertText2(leftContext, adjustedLeftContext, originalText, adjustedText,
                                         rightContext, adjustedRightContext,
                                         leftWordCount, rightWordCount);
                }
            });
        }

        /// <summary>
        /// Unlike most commands, its base hook is not a plain throw: DoCancelTransfer asks
        /// EnsureDictationWindowHasFocus to refocus, which itself throws unless overridden.
        /// </summary>
        public void CancelTransfer()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoCancelTransfer();
                }
            });
        }

        /// <summary>
        /// Returns whatever DoGetAllText produces; this is also the value DoGetContext stores as
        /// Selectable.
        /// </summary>
        public string GetAllText()
        {
            return ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    return DoGetAllText();
                }
            });
        }

        /// <summary>
        /// Goes to its own hook, DoGetSelectableText, which DoGetContext does not use, so the two
        /// can return different text when a subclass overrides them differently.
        /// </summary>
        public string GetSelectableText()
        {
            return ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    return DoGetSelectableText();
                }
            });
        }

        /// <summary>
        /// Passes only the text, so DoSelectText always receives its default ignoreCase value of
        /// true from this path.
        /// </summary>
        public void SelectText(string text)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectText(text);
                }
            });
        }

        /// <summary>
        /// SelectNext and SelectPrevious take no argument; what counts as next or previous is
        /// entirely up to the overriding hook.
        /// </summary>
        public void SelectNext()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectNext();
                }
            });
        }

        public void SelectPrevious()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectPrevious();
                }
            });
        }

        /// <summary>
        /// The word count is forwarded without range checks, so behaviour for zero or negative
        /// counts depends on the override; the same holds for every word-count command below.
        /// </summary>
        public void SelectNextWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectNextWord(wordCount);
                }
            });
        }

        public void SelectPreviousWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectPreviousWord(wordCount);
                }
            });
        }

        /// <summary>
        /// The sentence and paragraph selection commands all follow the same wrapper pattern, each
        /// with its own hook, so a subclass can support some granularities and leave the others
        /// throwing.
        /// </summary>
        public void SelectCurrentSentence()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectCurrentSentence();
                }
            });
        }

        public void SelectNextSentence()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectNextSentence();
                }
            });
        }

        public void SelectPreviousSentence()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectPreviousSentence();
                }
            });
        }

        public void SelectCurrentParagraph()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectCurrentParagraph();
                }
            });
        }

        public void SelectNextParagraph()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectNextParagraph();
                }
            });
        }

        public void SelectPreviousParagraph()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectPreviousParagraph();
                }
            });
        }

        /// <summary>
        /// Both words are forwarded as given, including null; matching them and choosing which
        /// occurrences to use is left to DoSelectWordThroughWord.
        /// </summary>
        public void SelectWordThroughWord(string startWord, string endWord)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectWordThroughWord(startWord, endWord);
                }
            });
        }

        /// <summary>
        /// SelectAll and UnselectText bracket the selection state; neither returns anything, so
        /// callers read the result through GetSelectedText or GetContext.
        /// </summary>
        public void SelectAll()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoSelectAll();
                }
            });
        }

        public void UnselectText()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoUnselectText();
                }
            });
        }

        /// <summary>
        /// Reads the current selection under the lock through the same hook DoGetContext uses for
        /// its Selected value.
        /// </summary>
        public string GetSelectedText()
        {
            return ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    return DoGetSelectedText();
                }
            });
        }

        /// <summary>
        /// Hands both a plain-text and an HTML form of the content to DoTransferText; which one is
        /// used is the override's choice.
        /// </summary>
        public void TransferText(string text, string html)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoTransferText(text, html);
                }
            });
        }

        /// <summary>
        /// Unlike InsertText2, this path does not replace nulls with empty strings or swap bullet
        /// characters, so DoInsertCorrection overrides must cope with raw input; the three
        /// formatting flags default to false.
        /// </summary>
        public void InsertCorrection(string leftContext, string adjustedLeftContext,
                                     string text, string adjustedText,
                                     string rightContext, string adjustedRightContext,
                                     bool bold = false, bool italics = false, bool underline = false)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoInsertCorrection(leftContext, adjustedLeftContext,
                                       text, adjustedText,
                                       rightContext, adjustedRightContext,
                                       bold, italics, underline);
                }
            });
        }

        /// <summary>
        /// Base DoCancelCorrection throws, so calling this without an override fails even when no
        /// correction is in progress.
        /// </summary>
        public void CancelCorrection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoCancelCorrection();
                }
            });
        }

        /// <summary>
        /// Inserts relative to the current position or selection as the override defines; the text
        /// is passed unchanged, including null.
        /// </summary>
        public void InsertBefore(string text)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoInsertBefore(text);
                }
            });
        }

        public void InsertAfter(string text)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoInsertAfter(text);
                }
            });
        }

        /// <summary>
        /// The field navigation commands (next, previous, first, last, and their empty-field
        /// variants) each map one-to-one onto a hook of the same name and share no state in this
        /// class.
        /// </summary>
        public void MoveToNextField()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToNextField();
                }
            });
        }

        public void MoveToPreviousField()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToPreviousField();
                }
            });
        }

        public void MoveToFirstField()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToFirstField();
                }
            });
        }

        public void MoveToLastField()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToLastField();
                }
            });
        }

        public void MoveToNextEmptyField()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToNextEmptyField();
                }
            });
        }

        public void MoveToPreviousEmptyField()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToPreviousEmptyField();
                }
            });
        }

        public void MoveToFirstEmptyField()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToFirstEmptyField();
                }
            });
        }

        public void MoveToLastEmptyField()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToLastEmptyField();
                }
            });
        }

        /// <summary>
        /// Removes fields through DoRemoveAllFields; whether field brackets are also removed can
        /// depend on FieldCommandsRemoveSelectedFieldBrackets as read by the override.
        /// </summary>
        public void RemoveAllFields()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoRemoveAllFields();
                }
            });
        }

        /// <summary>
        /// Caret movement by sentence, paragraph and document runs under the lock like every other
        /// command, so it cannot interleave with an insert on the same instance.
        /// </summary>
        public void MoveToBeginningOfSentence()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToBeginningOfSentence();
                }
            });
        }

        public void MoveToEndOfSentence()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToEndOfSentence();
                }
            });
        }

        public void MoveToBeginningOfParagraph()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToBeginningOfParagraph();
                }
            });
        }

        public void MoveToEndOfParagraph()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToEndOfParagraph();
                }
            });
        }

        public void MoveToBeginningOfDocument()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToBeginningOfDocument();
                }
            });
        }

        public void MoveToEndOfDocument()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoMoveToEndOfDocument();
                }
            });
        }

        /// <summary>
        /// The selection case commands call the *Selection hooks; the string-taking DoUppercase,
        /// DoLowercase and DoPropercase hooks are not reached from any public method here.
        /// </summary>
        public void UppercaseSelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoUppercaseSelection();
                }
            });
        }

        public void LowercaseSelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoLowercaseSelection();
                }
            });
        }

        public void PropercaseSelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoPropercaseSelection();
                }
            });
        }

        /// <summary>
        /// Toggle commands map to the *OnSelection hooks; the string-taking DoToggleBold,
        /// DoToggleItalic and DoToggleUnderline are likewise reached only if a subclass calls them.
        /// </summary>
        public void ToggleBoldOnSelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoToggleBoldOnSelection();
                }
            });
        }

        public void ToggleItalicOnSelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoToggleItalicOnSelection();
                }
            });
        }

        public void ToggleUnderlineOnSelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoToggleUnderlineOnSelection();
                }
            });
        }

        /// <summary>
        /// Cut, copy and paste run under the same lock as text edits, so a paste cannot overlap an
        /// insert on this instance.
        /// </summary>
        public void CutSelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoCutSelection();
                }
            });
        }

        public void CopySelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoCopySelection();
                }
            });
        }

        public void PasteSelection()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoPasteSelection();
                }
            });
        }

        /// <summary>
        /// Takes no arguments; any content it inserts comes from the override.
        /// </summary>
        public void InsertPatient()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoInsertPatient();
                }
            });
        }

        /// <summary>
        /// The adjustText flag is forwarded unchanged to DoDeleteSelection, whose override decides
        /// what adjusting means.
        /// </summary>
        public void DeleteSelection(bool adjustText)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeleteSelection(adjustText);
                }
            });
        }

        /// <summary>
        /// Word deletions forward the count unchecked, as with the word selection commands.
        /// </summary>
        public void DeleteNextWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeleteNextWord(wordCount);
                }
            });
        }

        public void DeletePreviousWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeletePreviousWord(wordCount);
                }
            });
        }

        /// <summary>
        /// Sentence and paragraph deletions mirror the selection commands above, one hook per
        /// granularity and direction.
        /// </summary>
        public void DeleteCurrentSentence()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeleteCurrentSentence();
                }
            });
        }

        public void DeleteNextSentence()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeleteNextSentence();
                }
            });
        }

        public void DeletePreviousSentence()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeletePreviousSentence();
                }
            });
        }

        public void DeleteCurrentParagraph()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeleteCurrentParagraph();
                }
            });
        }

        public void DeleteNextParagraph()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeleteNextParagraph();
                }
            });
        }

        public void DeletePreviousParagraph()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoDeletePreviousParagraph();
                }
            });
        }

        /// <summary>
        /// Scrolling hooks take no amount; ScrollCaret is separate from the two directional scrolls
        /// and has its own hook.
        /// </summary>
        public void ScrollUp()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoScrollUp();
                }
            });
        }

        public void ScrollDown()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoScrollDown();
                }
            });
        }

        public void ScrollCaret()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoScrollCaret();
                }
            });
        }

        /// <summary>
        /// Undo and Redo go straight to their hooks; this class keeps no history of its own.
        /// </summary>
        public void Undo()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoUndo();
                }
            });
        }

        public void Redo()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoRedo();
                }
            });
        }

        /// <summary>
        /// Word formatting commands (bold, italic, underline, case) each take a word count and call
        /// one direction-specific hook; none of them goes through the toggle or selection hooks in
        /// this class.
        /// </summary>
        public void BoldNextWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoBoldNextWord(wordCount);
                }
            });
        }

        public void BoldPreviousWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoBoldPreviousWord(wordCount);
                }
            });
        }

        public void ItalicizeNextWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoItalicizeNextWord(wordCount);
                }
            });
        }

        public void ItalicizePreviousWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoItalicizePreviousWord(wordCount);
                }
            });
        }

        public void UnderlineNextWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoUnderlineNextWord(wordCount);
                }
            });
        }

        public void UnderlinePreviousWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoUnderlinePreviousWord(wordCount);
                }
            });
        }

        public void LowercaseNextWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoLowercaseNextWord(wordCount);
                }
            });
        }

        public void LowercasePreviousWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoLowercasePreviousWord(wordCount);
                }
            });
        }

        public void UppercaseNextWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoUppercaseNextWord(wordCount);
                }
            });
        }

        public void UppercasePreviousWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoUppercasePreviousWord(wordCount);
                }
            });
        }

        public void PropercaseNextWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoPropercaseNextWord(wordCount);
                }
            });
        }

        public void PropercasePreviousWord(int wordCount)
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoPropercasePreviousWord(wordCount);
                }
            });
        }

        /// <summary>
        /// Calls DoToggleCase, which has no parameter, so what it toggles is defined by the
        /// override.
        /// </summary>
        public void ToggleCase()
        {
            ExecuteMethod(() =>
            {
                lock (_syncOps)
                {
                    DoToggleCase();
                }
            });
        }

        /// <summary>
        /// Reached only from InsertText2, so overrides get non-null strings with bullets already
        /// replaced, and run while _syncOps is held.
        /// </summary>
        protected virtual Context DoInsertText2(string leftContext, string adjustedLeftContext, string originalText, string adjustedText, string rightContext, string adjustedRightContext, int leftWordCount, int rightWordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoTransferText(string text, string html)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Calls the one-argument focus overload with refocus true; since that overload throws in
        /// the base class, a subclass must override at least one of the two methods for
        /// CancelTransfer to succeed.
        /// </summary>
        protected virtual void DoCancelTransfer()
        {
            EnsureDictationWindowHasFocus(refocus: true);
        }

        protected virtual string DoGetAllText()
        {
            throw new NotSupportedException();
        }

        protected virtual string DoGetSelectableText()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// In this class the left and right context hooks are called only from DoGetContext, with
        /// the word counts from GetContext or InsertText2's caller.
        /// </summary>
        protected virtual string DoGetLeftContext(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual string DoGetRightContext(int wordCount)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a Context by calling four hooks in order: left context, right context, selected
        /// text, then all text as Selectable. If any of these throws, the exception propagates and
        /// no partial Context is returned, so a subclass must override all four or replace this
        /// method. It runs under _syncOps when called from GetContext.
        /// </summary>
        protected virtual Context DoGetContext(int leftWordCount, int rightWordCount)
        {
            var context = new Context();
            context.Left = DoGetLeftContext(leftWordCount);
            context.Right = DoGetRightContext(rightWordCount);
            context.Selected = DoGetSelectedText();
            context.Selectable = DoGetAllText();
            return context;
        }

        /// <summary>
        /// The ignoreCase default of true is what SelectText always uses; only callers inside
        /// subclasses can pass false.
        /// </summary>
        protected virtual void DoSelectText(string text, bool ignoreCase = true)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectNext()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectPrevious()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectNextWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectPreviousWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectCurrentSentence()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectNextSentence()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectPreviousSentence()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectCurrentParagraph()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectNextParagraph()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectPreviousParagraph()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectWordThroughWord(string startWord, string endWord)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoSelectAll()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoUnselectText()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Used both by GetSelectedText and by DoGetContext for the Selected value, so one override
        /// serves both.
        /// </summary>
        protected virtual string DoGetSelectedText()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoInsertCorrection(string leftContext, string adjustedLeftContext,
                                                  string text, string adjustedText,
                                                  string rightContext, string adjustedRightContext,
                                                  bool bold = false, bool italics = false, bool underline = false)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoCancelCorrection()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No public command in this class calls it, so subclass callers invoke it directly and
        /// outside _syncOps unless they are already inside a command.
        /// </summary>
        protected virtual Rectangle DoGetClientCaretRectangle()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoInsertBefore(string text)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoInsertAfter(string text)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoMoveToNextField()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoMoveToPreviousField()
        {
            throw new NotSupportedException();
        }
        protected virtual void DoMoveToFirstField()
        {
            throw new NotSupportedException();
        }
        protected virtual void DoMoveToLastField()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoMoveToNextEmptyField()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoMoveToPreviousEmptyField()
        {
            throw new NotSupportedException();
        }
        protected virtual void DoMoveToFirstEmptyField()
        {
            throw new NotSupportedException();
        }
        protected virtual void DoMoveToLastEmptyField()
        {
            throw new NotSupportedException();
        }
        protected virtual void DoRemoveAllFields()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoMoveToBeginningOfSentence()
        {
            throw new NotSupportedException();
        }
        protected virtual void DoMoveToEndOfSentence()
        {
            throw new NotSupportedException();
        }
        protected virtual void DoMoveToBeginningOfParagraph()
        {
            throw new NotSupportedException();
        }
        protected virtual void DoMoveToEndOfParagraph()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoMoveToBeginningOfDocument()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoMoveToEndOfDocument()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The string-taking case and formatting hooks like this one are never called by this
        /// class's public methods.
        /// </summary>
        protected virtual void DoUppercase(string text)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoLowercase(string text)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoPropercase(string text)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoUppercaseSelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoLowercaseSelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoPropercaseSelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoToggleBoldOnSelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoToggleBold(string text)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoToggleItalicOnSelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoToggleItalic(string text)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoToggleUnderlineOnSelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoToggleUnderline(string text)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoCutSelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoCopySelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoPasteSelection()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoInsertPatient()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeleteSelection(bool adjustText)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeleteNextWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeletePreviousWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeleteCurrentSentence()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeleteNextSentence()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeletePreviousSentence()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeleteCurrentParagraph()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeleteNextParagraph()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoDeletePreviousParagraph()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoScrollUp()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoScrollDown()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoScrollCaret()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike most hooks, the base version does nothing rather than throwing, so calling it on
        /// a subclass that does not override it is silently a no-op.
        /// </summary>
        protected virtual void DoSendKeys(string keys, int delay)
        {
        }

        /// <summary>
        /// Same silent no-op default as DoSendKeys; the keys list and delay are ignored unless
        /// overridden.
        /// </summary>
        protected virtual void DoSendFdKeys(List<int> keys, int delay)
        {
        }

        /// <summary>
        /// No public command in this class reaches DoSendKeys or DoSendFdKeys; only subclass code
        /// calls them.
        /// </summary>
        protected virtual void DoUndo()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoRedo()
        {
            throw new NotSupportedException();
        }

        protected virtual void DoBoldNextWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoBoldPreviousWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoItalicizeNextWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoItalicizePreviousWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoUnderlineNextWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoUnderlinePreviousWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoLowercaseNextWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoLowercasePreviousWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoUppercaseNextWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoUppercasePreviousWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoPropercaseNextWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoPropercasePreviousWord(int wordCount)
        {
            throw new NotSupportedException();
        }

        protected virtual void DoToggleCase()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Non-virtual shortcut that passes refocus false, so overriding the bool overload changes
        /// the behaviour of both entry points.
        /// </summary>
        protected bool EnsureDictationWindowHasFocus()
        {
            return EnsureDictationWindowHasFocus(refocus: false);
        }

        /// <summary>
        /// The base throws, which also makes the default DoCancelTransfer fail until a subclass
        /// overrides this.
        /// </summary>
        protected virtual bool EnsureDictationWindowHasFocus(bool refocus)
        {
            throw new NotSupportedException();
        }
    }
}

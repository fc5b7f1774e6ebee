/*
 * Provides a reference list of formula operators, functions and image variables bound to
 * InfoControl, and validates formulas. When the dialog was opened through ShowInfo,
 * double-clicking a list entry writes its name into the caller's TextBox and closes the dialog.
 * CheckFormula compiles a formula with the application's ExpressionParser and reports any compile
 * error. Otherwise it evaluates the formula and shows the result. It evaluates against the
 * selected image's DICOM file when one is available. If no file is available, it evaluates without
 * one and uses AnalizeFormula to find out whether the formula reads any tags.
 */
using DraneRia.Layout;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraneRia.Images;

namespace DraneRia.Forms
{
    /// <summary>
    /// Interaction logic for FormulaDialog.xaml
    /// </summary>
    public partial class FormulaDialog : Zalvovel.Theme.Controls.ZalvovelWindow
    {
        /// <summary>
        /// Target for inserted names; it is set only by ShowInfo. If the dialog is constructed any
        /// other way, the field stays null and double-clicks insert nothing.
        /// </summary>
        private TextBox _textBox;

        public FormulaDialog()
        {
            InitializeComponent();

            // The list shows entries in array order. Entries with IsInfo set are explanatory text
            // or empty rows, and ItemMouseDown refuses to insert them. Only entries with IsInfo
            // unset can be inserted.
            InfoControl.ItemsSource = new FormulaInfo[]
            {
                new FormulaInfo() { Name = "'", Description = "String separator" },
                new FormulaInfo() { Name = "(", Description = "Left bracket" },
                new FormulaInfo() { Name = ")", Description = "Right bracket" },
                new FormulaInfo() { Name = "*", Description = "Multiply" },
                new FormulaInfo() { Name = "+", Description = "Add (if at least one parameter is a string then concatenate, also you can add TIME to DATE)" },
                new FormulaInfo() { Name = "-", Description = "Subtruct" },
                new FormulaInfo() { Name = "/", Description = "Divide" },

                new FormulaInfo() { Name = "<", Description = "Boolean logical operators LESS" },
                new FormulaInfo() { Name = "<=", Description = "Boolean logical operators LESS or EQUAL" },
                new FormulaInfo() { Name = "!=", Description = "Boolean logical operators NOT EQUAL" },
                new FormulaInfo() { Name = "==", Description = "Boolean logical operators EQUAL" },
                new FormulaInfo() { Name = ">", Description = "Boolean logical operators GREATER" },
                new FormulaInfo() { Name = ">=", Description = "Boolean logical operators GREATER or EQUAL" },
                new FormulaInfo() { Name = "&&", Description = "Boolean logical operators AND" },
                new FormulaInfo() { Name = "||", Description = "Boolean logical operators OR" },
                new FormulaInfo() { Name = "!", Description = "Boolean logical operators NOT" },

                new FormulaInfo() { Name = "IF", Description = "If parameter 1 is TRUE returns parameter 2 otherwise parameter 3\r\nIf parameter 3 is not present returns <NULL>\r\nIF(1 > 2, 'A', 'B') returns 'B'" },
                new FormulaInfo() { Name = "LOWER", Description = "Convert all letters in a text string to lowercase\r\nLOWER('ABC') returns 'abc'" },
                new FormulaInfo() { Name = "UPPER", Description = "Convert all letters in a text string to upperercase\r\nUPPER('abc') returns 'ABC'" },
                new FormulaInfo() { Name = "JOIN", Description = "Joins with separator (first parameter) not empty elements (second, third ... parameters)\r\nJOIN(';', 1, 'A', 'BC') returns '1;A;BC'" },
                new FormulaInfo() { Name = "DATE", Description = "Convert string to date\r\nDATE('20230101') or DATE('1/1/2023') returns 1/1/2023 12:00:00 AM" },
                new FormulaInfo() { Name = "TIME", Description = "Convert string to time\r\nTIME('0812') or TIME('08:12') returns 08:12:00\r\nTIME('081255') or TIME('08:12:55') returns 08:12:55" },
                new FormulaInfo() { Name = "TAG", Description = "Get Tag Value of DICOM file by GroupNumber (parameter 1) and ElementNumber (parameter 2)\r\nParameters should be escaped by string separator (char ')\r\nTAG('0010','0010') returns Patient's name (or <NULL> if not exists)" },
                new FormulaInfo() { Name = "NUMBER", Description = "Convert string to number\r\nNUMBER('+5') returns 5" },
                new FormulaInfo() { Name = "FORMAT", Description = "Returns value (parameter 1) represented by format (parameter 2)" },
                new FormulaInfo() { Name = "Formatting Numbers:", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  FORMAT(7123.45, 'C') returns $7,123.45", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  FORMAT(7123.45, 'E04') returns 7.123E003", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  FORMAT(7123.45, 'N') returns 7,123.45", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  FORMAT(7123.45, 'P') returns 712,345.00 %", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "Formatting Date/Time: ", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  'd', 'dd' - Day number", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  'MMMM' - full Month name", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  'MMM' - short Month name", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  'MM', 'M' - Month number", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  'yyyy', 'yy' - Year", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  'HH', 'H' - hour using 12 - hour clock 0..12", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  'hh', 'h' - hour using 24 - hour clock 0..23", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  'mm', 'm' - minutes 0..59", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "  't', 'tt' - The AM/PM designator (one or two letters)", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "SEARCH", Description = "Return position of substring (parameter 1) in string(parameter 2)\r\nSEARCH('A', '1A2') returns 2" },
                new FormulaInfo() { IsInfo = true },
                new FormulaInfo() { Name = "Acquisition", Description = "Acquisition Date of an Image" },
                new FormulaInfo() { Name = "ImageIndex", Description = "Index of an Image in a Series" },
                new FormulaInfo() { Name = "ImageCount", Description = "Count of images in a Series" },
                new FormulaInfo() { Name = "Laterality", Description = "Laterality of (paired) body part examined" },
                new FormulaInfo() { Name = "ViewPosition", Description = "Radiographic view of the image relative to the imaging subject's orientation" },
                new FormulaInfo() { Name = "WindowLevel", Description = "Window Level of DICOM Image (mutable value, used for overlays)" },
                new FormulaInfo() { Name = "Zoom", Description = "Scale factor of an Image (mutable value, used for overlays)" },
                new FormulaInfo() { IsInfo = true },
                new FormulaInfo() { Name = "EXAMPLES for matching DICOM images:", IsInfo = true, IsSpan = true },
                new FormulaInfo() { Name = "SEARCH('LEG',UPPER(TAG('0008','1030')))>0", IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "Value of Tag (0008,1030) (Study Description) contains 'leg'", IsInfo = true, IsSpan = true, Shift = true },
                new FormulaInfo() { IsInfo = true },
                new FormulaInfo() { Name = "UPPER(TAG('0055','1001'))=='R-CCID'", IsSpan = true, Shift = true },
                new FormulaInfo() { Name = "Value of Tag (0055,1001) is equal 'R-CCid'", IsInfo = true, IsSpan = true, Shift = true },
            };
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        public static void ShowInfo(TextBox textBox, Window parent)
        {
            // When parent is null, the owner falls back to the application's last active
            // workspace. The private _textBox field can be set here because this static method is
            // inside the class.
            var dialog = new FormulaDialog() { Owner = parent ?? AppManager.Instance.LastActiveWorkspace, _textBox = textBox };
            // The ShowDialog result is discarded, so the caller sees the outcome only as the
            // changed text of textBox.
            dialog.ShowDialog();
        }

        public static void CheckFormula(string formula, Window owner)
        {
            // A null or empty formula is ignored with no message.
            if (string.IsNullOrEmpty(formula))
            {
                return;
            }
            string errorMessage;
            // Failure is detected only through errorMessage: any non-empty message is shown as an
            // error and stops the check, whatever record holds.
            var record = AppManager.Instance.ExpressionParser.CompileExpression(formula, out errorMessage);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                MessageDialogs.Show(owner, errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            var resText = string.Empty;
            var selectedItem = AppManager.Instance.SelectedItem;
            // Evaluation can use TAG values only when the selected item's image source is a
            // ViewerDatasetSource, because its File is what gets passed to CalcExpression.
            if (selectedItem != null && selectedItem.Image != null && selectedItem.Image.ImageSource is ViewerDatasetSource)
            {
                var imgSource = selectedItem.Image.ImageSource as ViewerDatasetSource;
                // A null result is displayed as the text "<NULL>".
                resText = "Result of execution:\r\n" + (AppManager.Instance.ExpressionParser.CalcExpression(record, imgSource.File) ?? "<NULL>");
            }
            else
            {
                // Without a file, TAG calls cannot return real values. Collecting the tag keys the
                // formula uses decides whether to ask the user to select an image.
                var usedTags = new HashSet<uint>();
                AnalizeFormula(record, usedTags);

                // For example, a formula that contains TAG('0010','0010') adds one key to
                // usedTags, so the message ends with the hint to select a DICOM image. A formula
                // with no TAG call ends with ".".
                resText = "Formula is correct.\r\n" +
                    "Result of execution:\r\n" + (AppManager.Instance.ExpressionParser.CalcExpression(record) ?? "<NULL>") +
                    (usedTags.Any() ? "\r\n\r\nPlease select a DICOM image to see formula result with DICOM Tags values (if using)." : ".");
            }
            MessageDialogs.Show(owner, resText, "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Depth-first walk over the compiled expression tree that adds each TAG call's tag key to
        /// usedTags. A TAG node is not descended into, so tags nested inside its arguments are not
        /// collected. Duplicate keys collapse in the set, and a null record ends the branch.
        /// </summary>
        public static void AnalizeFormula(ExpressionRecord record, HashSet<uint> usedTags)
        {
            if (record != null)
            {
                if (record.ExprWord.Name == "TAG")
                {
                    // A TAG call with fewer than two arguments contributes no key.
                    if (record.Arguments != null && record.Arguments.Count > 1)
                    {
                        uint tagId = 0;
                        // Each argument is evaluated by calling its Operation with the argument
                        // record itself. GetTagKey combines the group and element values into one
                        // key, and when it returns false nothing is added.
                        if (AppManager.Instance.ExpressionParser.GetTagKey(record.Arguments[0].Operation(record.Arguments[0]), record.Arguments[1].Operation(record.Arguments[1]), out tagId))
                        {
                            usedTags.Add(tagId);
                        }
                    }
                }
                else if (record.Arguments != null)
                {
                    foreach (var item in record.Arguments)
                    {
                        AnalizeFormula(item, usedTags);
                    }
                }
            }
        }

        /// <summary>
        /// Reacts only to a left-button double-click, and only when a target TextBox was supplied.
        /// </summary>
        private void ItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2 && _textBox != null)
            {
                // The clicked element's DataContext is the FormulaInfo it displays. Entries that
                // are not FormulaInfo, or that have IsInfo set, are ignored.
                var info = (sender as FrameworkElement).DataContext as FormulaInfo;
                if (info != null && !info.IsInfo)
                {
                    // The inserted name replaces the current selection, or is inserted at the
                    // caret when nothing is selected. For example, with Text "1+2", SelectionStart
                    // 2, SelectionLength 1 and Name "UPPER", the text becomes "1+" + "UPPER" + ""
                    // = "1+UPPER".
                    var start = _textBox.SelectionStart;
                    var text = _textBox.Text;
                    _textBox.Text = text.Substring(0, start) + info.Name + text.Substring(start + _textBox.SelectionLength);
                    // Selects the inserted name; in the example above, Select(2, 5) highlights
                    // "UPPER".
                    _textBox.Select(start, info.Name.Length);
                    // Closes the dialog as soon as one name has been inserted.
                    DialogResult = true;
                }
            }
        }
    }
}

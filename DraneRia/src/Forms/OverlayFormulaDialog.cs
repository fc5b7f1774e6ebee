/*
 * Edits an overlay formula in a text box. OK compiles the text with the shared expression parser
 * and closes with a true result only when compiling reports no error. Otherwise the error is shown
 * and the text is selected and focused so it can be retyped. Help and Check pass the text box or
 * its text to FormulaDialog.
 */
namespace DraneRia.Forms
{
    using System.Windows;
    using System.Windows.Controls;
    using DraneRia.Layout;
    using DraneRia.Utils;
    using DraneRia.ViewModels;
    using Zalvovel.Theme.Controls;
    using System.Numerics;

    /// <summary>
    /// Interaction logic for OverlayFormulaDialog.xaml
    /// </summary>
    public partial class OverlayFormulaDialog : ZalvovelWindow
    {
        public OverlayFormulaDialog()
        {
            InitializeComponent();
        }

        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            // Only the error string decides here; the compiled result is not kept.
            AppManager.Instance.ExpressionParser.CompileExpression(FormulaText.Text, out string error);
            if (string.IsNullOrEmpty(error))
                DialogResult = true;
            else
            {
                ErrorPanel.Visibility = Visibility.Visible;
                ErrorText.Text = error;
                FormulaText.SelectAll();
                FormulaText.Focus();
            }
        }

        private void FormulaHelpClick(object sender, RoutedEventArgs e)
        {
            FormulaDialog.ShowInfo(this.FormulaText, this);
        }

        private void FormulaCheckClick(object sender, RoutedEventArgs e)
        {
            FormulaDialog.CheckFormula(this.FormulaText.Text, this);
        }
    }
}
